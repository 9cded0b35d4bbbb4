/*
 * Tests UpdateClient and UpdateFolder with a P-256 key generated per run and registered as key 7,
 * using a fixed byte array as the archive. Manifest builds signed JSON whose signer, size and hash
 * can be overridden. Site fails every request to dead.test and answers all others, and Client
 * lists site.test before dead.test as mirrors. The tests cover the version check, refusal of
 * wrongly signed manifests, download checks that leave no .part file behind, and Ready, which
 * keeps only a verified newer update.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MelsaLix.Core.Subscriptions;
using MelsaLix.Core.Updates;

namespace MelsaLix.Core.Tests;

public class UpdateTests
{
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Maps key id to the raw public point built by PublicKey; manifests name id 7, so verification
    /// finds the key here.
    /// </summary>
    private static readonly Dictionary<int, byte[]> Keys = new() { [7] = PublicKey(Signer) };
    private static readonly byte[] Archive = Encoding.UTF8.GetBytes("PK archive of 0.2.0");
    private static readonly Version Current = new(0, 1, 0);

    private static byte[] PublicKey(ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        // X followed by Y with no prefix byte; each coordinate is 32 bytes on P-256, giving 64
        // bytes.
        return [.. q.X!, .. q.Y!];
    }

    /// <summary>
    /// Lowercase hex SHA-256: the form written into manifests and cut for the download URL.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>A manifest signed over "melsalix-update\nversion\nfile\nsize\nsha256".</summary>
    private static string Manifest(string version, ECDsa? signer = null, long? size = null, string? sha = null)
    {
        var (file, length, hash) = ($"MELSALIX-{version}.zip", size ?? Archive.Length, sha ?? Sha(Archive));
        // The fixed prefix and the fields, joined by \n, are the signed text, which SignData
        // hashes with SHA-256. Overridden size and sha are signed as well, so such a manifest
        // still verifies and the mismatch shows up only against the downloaded bytes.
        var signature = (signer ?? Signer).SignData(Encoding.UTF8.GetBytes($"melsalix-update\n{version}\n{file}\n{length}\n{hash}"), HashAlgorithmName.SHA256);
        return new JsonObject
        {
            ["version"] = version, ["file"] = file, ["size"] = length, ["sha256"] = hash,
            ["key"] = 7, ["signature"] = Convert.ToBase64String(signature),
        }.ToJsonString();
    }

    private sealed class Site(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            request.RequestUri!.Host == "dead.test"
                ? Task.FromException<HttpResponseMessage>(new HttpRequestException("no route"))
                : Task.FromResult(answer(request));
    }

    private static UpdateClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new ClientIdentity("0123456789abcdef0123456789abcdef"), [new("http://site.test"), new("http://dead.test")],
            new Uri("http://dead.test"), Keys, new Site(answer));

    private static HttpResponseMessage Json(string json) => new() { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Theory]
    [InlineData("0.2.0", true)]
    [InlineData("0.1.0", false)]
    [InlineData(null, false)]
    public async Task CheckOffersOnlyANewerPublishedVersionFromTheFirstLiveMirror(string? published, bool offered)
    {
        // With no published version every mirror answers 404, which must give no offer rather than
        // an error.
        using var client = Client(request => published is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : Json(Manifest(published)));

        var offer = await client.CheckAsync(Current);

        Assert.Equal(offered, offer is not null);
        if (offer is not null)
            Assert.Equal($"http://site.test/download/MELSALIX-0.2.0.zip?h={Sha(Archive)[..12]}", offer.ArchiveUri.AbsoluteUri);
    }

    [Theory]
    [InlineData("unknown key")]
    [InlineData("tampered")]
    [InlineData("broken")]
    public async Task CheckRefusesAManifestNotSignedByAKnownKey(string fault)
    {
        var manifest = fault switch
        {
            "unknown key" => Manifest("0.2.0", ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            "tampered" => Manifest("0.2.0").Replace("0.2.0", "0.3.0"),
            _ => "<html>",
        };
        using var client = Client(_ => Json(manifest));

        await Assert.ThrowsAsync<UpdateException>(() => client.CheckAsync(Current));
    }

    [Theory]
    [InlineData(0, null, true)]
    [InlineData(1, null, false)]
    [InlineData(0, "00", false)]
    public async Task DownloadKeepsOnlyAnArchiveMatchingTheManifest(int extraSize, string? sha, bool kept)
    {
        var folder = new UpdateFolder(Path.Combine(Path.GetTempPath(), "melsalix-" + Guid.NewGuid().ToString("N")));
        var manifest = UpdateManifest.Parse(Manifest("0.2.0", size: Archive.Length + extraSize, sha: sha));
        var path = folder.ArchivePath(manifest);
        using var client = Client(_ => new HttpResponseMessage { Content = new ByteArrayContent(Archive) });
        try
        {
            var download = client.DownloadAsync(new UpdateOffer(manifest, new Uri("http://site.test/download/a.zip")), path);
            if (kept) await download;
            else await Assert.ThrowsAsync<UpdateException>(() => download);

            Assert.Equal(kept, File.Exists(path));
            // Kept or refused, no .part file may remain beside the target.
            Assert.False(File.Exists(path + ".part"));
        }
        finally
        {
            Directory.Delete(folder.Directory, recursive: true);
        }
    }

    [Theory]
    [InlineData(true, false, true)]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    public void ReadyGivesOnlyAVerifiedWholeNewerUpdateAndDropsTheRest(bool knownKey, bool damaged, bool ready)
    {
        var folder = new UpdateFolder(Path.Combine(Path.GetTempPath(), "melsalix-" + Guid.NewGuid().ToString("N")));
        var manifest = UpdateManifest.Parse(Manifest("0.2.0", knownKey ? Signer : ECDsa.Create(ECCurve.NamedCurves.nistP256)));
        // Besides the saved manifest and the archive, the folder gets a .part of an older version.
        // A ready update leaves two files with that .part gone, and every other row must leave the
        // folder empty.
        folder.Save(manifest);
        File.WriteAllBytes(folder.ArchivePath(manifest), damaged ? Encoding.UTF8.GetBytes("PK archive of 0.2.1") : Archive);
        File.WriteAllText(Path.Combine(folder.Directory, "MELSALIX-0.1.5.zip.part"), "old");
        try
        {
            Assert.Equal(ready ? "0.2.0" : null, folder.Ready(Current, Keys)?.Version);
            Assert.Equal(ready ? 2 : 0, Directory.GetFiles(folder.Directory).Length);
            // With current version 0.2.0 the saved update is no longer newer, so Ready returns
            // null.
            Assert.Null(folder.Ready(new Version(0, 2, 0), Keys));
        }
        finally
        {
            Directory.Delete(folder.Directory, recursive: true);
        }
    }
}
