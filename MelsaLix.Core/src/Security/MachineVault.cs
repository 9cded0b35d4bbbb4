using System.Security.Cryptography;
using System.Text;

namespace MelsaLix.Core.Security;

/// <summary>
/// Seals the App's saved state with this machine's secret
/// (<see cref="Subscriptions.ClientIdentity.MachineSecret"/>), so the file opens on this Windows
/// installation only and a changed file is refused whole. Encrypt-then-MAC: AES-256-CBC, then
/// HMAC-SHA256 over the version byte, IV and cipher text; both keys are derived from the secret.
/// </summary>
public sealed class MachineVault
{
    private const byte Format = 1;
    private const int IvSize = 16;
    private const int MacSize = 32;

    private readonly byte[] _encryptionKey;
    private readonly byte[] _macKey;

    public MachineVault(byte[] machineSecret)
    {
        _encryptionKey = Derive(machineSecret, "encrypt");
        _macKey = Derive(machineSecret, "authenticate");
    }

    /// <summary>Version byte, IV, cipher text, MAC.</summary>
    public byte[] Seal(byte[] plain)
    {
        using var aes = NewAes();
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        var result = new byte[1 + IvSize + cipher.Length + MacSize];
        result[0] = Format;
        Buffer.BlockCopy(aes.IV, 0, result, 1, IvSize);
        Buffer.BlockCopy(cipher, 0, result, 1 + IvSize, cipher.Length);
        Buffer.BlockCopy(Mac(result, result.Length - MacSize), 0, result, result.Length - MacSize, MacSize);
        return result;
    }

    /// <summary>The bytes <see cref="Seal"/> was given.</summary>
    /// <exception cref="CryptographicException">
    /// The data was sealed on another machine, changed, cut short or is of another format; nothing of
    /// it is decrypted then.
    /// </exception>
    public byte[] Open(byte[] sealedData)
    {
        var macAt = sealedData.Length - MacSize;
        // Padding makes the cipher text at least one block long.
        if (macAt < 1 + IvSize + IvSize || sealedData[0] != Format || !SameBytes(Mac(sealedData, macAt), sealedData, macAt))
            throw new CryptographicException("Данные зашифрованы не на этом компьютере или изменены.");
        using var aes = NewAes();
        var iv = new byte[IvSize];
        Buffer.BlockCopy(sealedData, 1, iv, 0, IvSize);
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(sealedData, 1 + IvSize, macAt - 1 - IvSize);
    }

    private Aes NewAes()
    {
        var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = _encryptionKey;
        return aes;
    }

    private byte[] Mac(byte[] data, int count)
    {
        using var hmac = new HMACSHA256(_macKey);
        return hmac.ComputeHash(data, 0, count);
    }

    /// <summary>Compares the MAC with the one stored at <paramref name="offset"/> in time that does not depend on where they differ.</summary>
    private static bool SameBytes(byte[] expected, byte[] data, int offset)
    {
        var difference = 0;
        for (var index = 0; index < expected.Length; index++)
            difference |= expected[index] ^ data[offset + index];
        return difference == 0;
    }

    private static byte[] Derive(byte[] secret, string purpose)
    {
        using var hmac = new HMACSHA256(secret);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes("MELSALIX vault " + purpose));
    }
}
