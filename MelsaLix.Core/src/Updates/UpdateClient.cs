/*
 * Checks update mirrors for a signed manifest and downloads the archive it describes. The
 * constructor gives every mirror URI a trailing slash, drops duplicates and moves the preferred
 * mirror to the front. CheckAsync tries the mirrors in that order, skips any that fail or do not
 * answer with JSON, and returns an UpdateOffer only for a newer version whose signature checks
 * out. DownloadAsync streams that offer's archive into a ".part" file, enforces the manifest's
 * size and SHA-256, and only then moves the file to the target path. Both calls share one
 * HttpClient whose own timeout is off; each call sets its own limit through a linked cancellation
 * source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelsaLix.Core.Subscriptions;

namespace MelsaLix.Core.Updates
{
    public sealed class UpdateClient : IDisposable
    {
        /// <summary>
        /// Relative path resolved against each mirror URI, which is why mirrors get a trailing
        /// slash: a mirror path ending in ".../mirror" with no slash would lose its last segment
        /// when resolved.
        /// </summary>
        public const string ManifestPath = "download/windows.json";

        /// <summary>
        /// Limit for a single mirror attempt; when it runs out, the next mirror is tried.
        /// </summary>
        private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Budget for one whole archive download, headers and body together.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(15);

        private readonly HttpClient _http;
        private readonly List<Uri> _hosts;
        /// <summary>
        /// Handed unchanged to manifest.IsSignedBy.
        /// </summary>
        private readonly IReadOnlyDictionary<int, byte[]> _keys;

        /// <summary>
        /// Builds a handler that accepts gzip and deflate and keeps no cookies; the internal
        /// overload lets code in this assembly supply its own handler instead.
        /// </summary>
        public UpdateClient(ClientIdentity identity, IEnumerable<Uri> hosts, Uri preferred, IReadOnlyDictionary<int, byte[]> keys)
            : this(identity, hosts, preferred, keys, new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false,
            })
        {
        }

        internal UpdateClient(ClientIdentity identity, IEnumerable<Uri> hosts, Uri preferred, IReadOnlyDictionary<int, byte[]> keys, HttpMessageHandler handler)
        {
            // An infinite client timeout leaves the per-call CancelAfter limits in charge, so
            // HttpClient's default 100-second limit cannot cut a 15-minute download short.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            // TryAddWithoutValidation stops the header parser from rejecting an identity string it
            // does not recognise.
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", identity.UserAgent);
            _keys = keys;
            // Slashes are added before Distinct, so "x" and "x/" collapse into one entry.
            _hosts = hosts.Select(WithSlash).Distinct().ToList();
            // Предпочтительное зеркало проверяется первым
            if (preferred != null && _hosts.Remove(WithSlash(preferred)))
                _hosts.Insert(0, WithSlash(preferred));
        }

        /// <summary>
        /// Returns null when no update applies (a 404, or a version not newer than current). A bad
        /// signature or an incomplete manifest throws at once, with no further mirrors tried. An
        /// UpdateException is thrown only when every mirror fails.
        /// </summary>
        public async Task<UpdateOffer> CheckAsync(System.Version current, CancellationToken ct = default)
        {
            Exception lastError = null;
            foreach (var host in _hosts)
            {
                // The current Unix time in seconds changes the query each second, so a cache keyed
                // on the URL cannot hand back an older manifest.
                var uri = new Uri(host, string.Format("{0}?t={1}", ManifestPath, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                HttpResponseMessage response;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(ManifestTimeout);
                    try
                    {
                        response = await _http.GetAsync(uri, timeout.Token).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !ct.IsCancellationRequested))
                    {
                        // Only network errors and the 20-second timeout end up here; the filter
                        // lets a cancellation from the caller propagate rather than move on to the
                        // next mirror.
                        lastError = exception;
                        continue;
                    }

                    using (response)
                    {
                        // A 404 means no update is published, and the check stops there without
                        // asking other mirrors.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            return null;

                        // A missing Content-Type becomes "" and fails the json test, so a 200 HTML
                        // page from a proxy sends the loop to the next mirror.
                        var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
                        if (!response.IsSuccessStatusCode || !mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase))
                        {
                            lastError = new HttpRequestException(string.Format("{0}: {1} {2}", host.Host, (int)response.StatusCode, mediaType));
                            continue;
                        }

                        var manifest = UpdateManifest.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        if (!manifest.IsSignedBy(_keys))
                            throw new UpdateException("Подпись обновления " + manifest.Version + " не сходится с ключами приложения — не ставим.", null);

                        var version = manifest.ParsedVersion;
                        // These checks run only after the signature passes; the file must be a
                        // bare ".zip" name so that resolving it stays in the manifest's own
                        // directory.
                        if (version == null || !IsPlainFileName(manifest.File) || manifest.Size <= 0)
                            throw new UpdateException("Описание обновления неполное.", null);

                        if (version <= current)
                            return null;

                        var sha256 = manifest.Sha256.Trim();
                        // Resolved against the manifest URI, so the archive sits next to
                        // windows.json; the h parameter holds at most the first 12 hex characters,
                        // lowercased, e.g. "ABCDEF0123456789…" gives "?h=abcdef012345".
                        var archiveUri = new Uri(uri, manifest.File + "?h=" + sha256.ToLowerInvariant().Substring(0, Math.Min(12, sha256.Length)));
                        return new UpdateOffer(manifest, archiveUri);
                    }
                }
            }

            // Reached only when every mirror failed; lastError holds the last failure, and is null
            // if the host list is empty.
            throw new UpdateException("Не удалось проверить обновления: сайт не отвечает.", lastError);
        }

        public async Task DownloadAsync(UpdateOffer offer, string path, IProgress<double> progress = null, CancellationToken ct = default)
        {
            var part = path + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(DownloadTimeout);
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk rather than held in memory.
                    using (var response = await _http.GetAsync(offer.ArchiveUri, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new UpdateException(string.Format("Архив обновления не скачался: {0}.", (int)response.StatusCode), null);

                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[81920];
                            long total = 0;
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                            {
                                total += read;
                                // Checked before writing, so no more than Size bytes reach disk:
                                // with Size 1000 and chunks of 800 then 300, the total of 1100
                                // throws before the second chunk is written.
                                if (total > offer.Manifest.Size)
                                    throw new UpdateException("Архив обновления больше, чем сказано в его описании.", null);
                                await file.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
                                // Reports a fraction from 0 to 1; an offer from CheckAsync always
                                // has Size above zero.
                                progress?.Report((double)total / offer.Manifest.Size);
                            }

                            if (total != offer.Manifest.Size)
                                throw new UpdateException("Архив обновления скачался не целиком.", null);
                        }
                    }

                    string hash;
                    // The hash is read back from disk after the write stream has closed.
                    using (var stream = File.OpenRead(part))
                    {
                        hash = UpdateSignature.Sha256Hex(stream);
                    }

                    if (!hash.Equals(offer.Manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new UpdateException("Архив обновления не совпадает с подписанным описанием — не ставим.", null);

                    // The old file is deleted first because File.Move fails when the destination
                    // exists; deleting a missing file does not throw.
                    File.Delete(path);
                    File.Move(part, path);
                }
                catch (Exception exception) when (exception is HttpRequestException || exception is IOException || (exception is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    TryDelete(part);
                    throw new UpdateException("Архив обновления не скачался: " + exception.Message, exception);
                }
                catch
                {
                    TryDelete(part);
                    throw;
                }
            }
        }

        /// <summary>
        /// Rejects separators, query and fragment marks, drive colons and the dot names, and
        /// requires ".zip": "core.zip" passes, "../core.zip" fails on '/'.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return name.Length > 0
                && name.IndexOfAny(new[] { '/', '\\', '?', '#', ':' }) < 0
                && name != "."
                && name != ".."
                && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Swallows disk and access errors so that a failed cleanup cannot hide the exception that
        /// triggered it.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
            }
        }

        private static Uri WithSlash(Uri uri)
        {
            return uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? uri : new Uri(uri.AbsoluteUri + "/");
        }

        /// <summary>
        /// Disposing the client also disposes the handler it was built with.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
