using System.Security.Cryptography;
using System.Text;

namespace MelsaLix.Core.Updates;

/// <summary>
/// Hashes archives and checks manifest signatures: ECDSA P-256 over SHA-256, the signature as
/// 64 bytes r||s, the public key as 64 bytes X||Y. Both frameworks verify it with the base library.
/// </summary>
public static class UpdateSignature
{
    /// <summary>SHA-256 of the stream's content as lowercase hex.</summary>
    public static string Sha256Hex(Stream stream)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
    }

    /// <summary>True when <paramref name="signature"/> (base64) is the key's signature of the UTF-8 text.</summary>
    public static bool Verify(string text, string signature, byte[] publicKey)
    {
        if (publicKey.Length != 64) return false;
        try
        {
            using var ecdsa = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = { X = publicKey.Take(32).ToArray(), Y = publicKey.Skip(32).ToArray() },
            });
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
