/*
 * Checks MachineVault built from a 32-byte secret. A second instance with the same secret opens
 * what the first sealed, while a flipped byte, a reversed secret and data cut to 40 bytes all
 * throw CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using MelsaLix.Core.Security;

namespace MelsaLix.Core.Tests;

public class VaultTests
{
    private static readonly byte[] Secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    [Fact]
    public void OpensWhatItSealed()
    {
        var plain = Encoding.UTF8.GetBytes("{\"account\": \"состояние\"}");

        Assert.Equal(plain, new MachineVault(Secret).Open(new MachineVault(Secret).Seal(plain)));
    }

    [Fact]
    public void RefusesAChangedByteAnotherMachineAndACutFile()
    {
        var vault = new MachineVault(Secret);
        var sealedData = vault.Seal(Encoding.UTF8.GetBytes("state"));
        var changed = (byte[])sealedData.Clone();
        // XOR with 1 flips one bit at index 20 in a copy, leaving sealedData intact for the two
        // checks after it.
        changed[20] ^= 1;

        Assert.Throws<CryptographicException>(() => vault.Open(changed));
        Assert.Throws<CryptographicException>(() => new MachineVault(Secret.Reverse().ToArray()).Open(sealedData));
        Assert.Throws<CryptographicException>(() => vault.Open(sealedData[..40]));
    }
}
