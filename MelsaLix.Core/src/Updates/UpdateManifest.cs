using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelsaLix.Core.Links;

namespace MelsaLix.Core.Updates;

/// <summary>
/// The signed description of a release, as published at <see cref="UpdateClient.ManifestPath"/>:
/// <code>
/// { "version": "0.2.0", "file": "MELSALIX-0.2.0.zip", "size": 12345678,
///   "sha256": "&lt;64 hex&gt;", "key": 1, "signature": "&lt;base64&gt;" }
/// </code>
/// "signature" is the ECDSA P-256 / SHA-256 signature (64 bytes r||s, base64) made with the key
/// numbered "key" over the UTF-8 text of these lines joined by "\n", with no final newline:
/// <c>melsalix-update</c>, version, file, size (decimal), sha256 — each exactly as published.
/// </summary>
public sealed class UpdateManifest
{
    private UpdateManifest(string json, string version, string file, long size, string sha256, int keyId, string signature)
    {
        Json = json;
        Version = version;
        File = file;
        Size = size;
        Sha256 = sha256;
        KeyId = keyId;
        Signature = signature;
    }

    /// <summary>The manifest text as it came, kept so the update folder can save and re-verify it.</summary>
    public string Json { get; }

    /// <summary>The version as published, e.g. "0.2.0".</summary>
    public string Version { get; }

    /// <summary>Null when <see cref="Version"/> is not a version number.</summary>
    public System.Version? ParsedVersion => System.Version.TryParse(Version, out var version) ? version : null;

    /// <summary>The archive's file name, beside the manifest on the site.</summary>
    public string File { get; }

    public long Size { get; }

    /// <summary>SHA-256 of the archive, hex.</summary>
    public string Sha256 { get; }

    public int KeyId { get; }

    public string Signature { get; }

    /// <summary>The text the signature covers (see the class summary).</summary>
    internal string SignedText => string.Join("\n", "melsalix-update", Version, File, Size.ToString(CultureInfo.InvariantCulture), Sha256);

    /// <summary>Reads a manifest; text that is not a JSON object throws <see cref="UpdateException"/>. Nothing is verified here.</summary>
    public static UpdateManifest Parse(string json)
    {
        JsonObject root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("not an object");
        }
        catch (JsonException ex)
        {
            throw new UpdateException("Описание обновления не читается.", ex);
        }
        long.TryParse(root["size"].Text(), NumberStyles.None, CultureInfo.InvariantCulture, out var size);
        return new UpdateManifest(json, root["version"].Text(), root["file"].Text(), size,
            root["sha256"].Text(), root["key"].Int(), root["signature"].Text());
    }

    /// <summary>True when the key the manifest names is among <paramref name="keys"/> and its signature holds.</summary>
    public bool IsSignedBy(IReadOnlyDictionary<int, byte[]> keys) =>
        keys.TryGetValue(KeyId, out var key) && UpdateSignature.Verify(SignedText, Signature, key);
}
