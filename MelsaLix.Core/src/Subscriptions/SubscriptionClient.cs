using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelsaLix.Core.Links;
using MelsaLix.Core.Models;

namespace MelsaLix.Core.Subscriptions;

/// <summary>
/// Fetches a subscription page as this device and reads its servers: share links (plain lines, or
/// the whole page in base64) or ready Xray JSON (one config or an array of them). The page's
/// headers give its title, end date and support address.
/// </summary>
public sealed class SubscriptionClient : IDisposable
{
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;

    public SubscriptionClient(ClientIdentity identity)
        : this(identity, new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseCookies = false,
        })
    {
    }

    internal SubscriptionClient(ClientIdentity identity, HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { Timeout = FetchTimeout };
        // The panel counts this device's place by these headers.
        identity.Apply(_http.DefaultRequestHeaders);
    }

    /// <summary>
    /// Every failure is a <see cref="CoreException"/> whose message the user can act on; a device
    /// past the subscription's limit is a <see cref="DeviceLimitException"/>.
    /// </summary>
    public async Task<ParsedSubscription> FetchAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new CoreException("Адрес подписки некорректен. Обновите список подписок или напишите в поддержку.");
        string body;
        HttpResponseHeaders headers;
        try
        {
            using var response = await _http.GetAsync(uri).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Forbidden && response.Headers.TryGetValues("x-hwid-limit", out var limit)
                && limit.Any(value => value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)))
                throw new DeviceLimitException();
            if (!response.IsSuccessStatusCode)
                throw new CoreException($"Сервер подписки ответил ошибкой {(int)response.StatusCode}. Попробуйте обновить позже; если не пройдёт — напишите в поддержку.");
            headers = response.Headers;
            body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new CoreException("Сервер подписки недоступен. Проверьте подключение к интернету и попробуйте ещё раз.", ex);
        }
        catch (OperationCanceledException ex)
        {
            // No token of the caller's: a cancellation is the client's own timeout.
            throw new CoreException("Сервер подписки не ответил вовремя. Проверьте подключение к интернету и попробуйте ещё раз.", ex);
        }
        return new ParsedSubscription(InfoOf(headers), ServersOf(body));
    }

    /// <summary>
    /// The de-facto subscription headers: <c>profile-title</c> (plain or "base64:"),
    /// <c>subscription-userinfo</c> (its <c>expire</c> in Unix seconds, 0 or absent for no end) and
    /// <c>support-url</c> (http or https only, as it is opened outside).
    /// </summary>
    internal static SubscriptionInfo InfoOf(HttpResponseHeaders headers)
    {
        string Header(string name) => headers.TryGetValues(name, out var values) ? string.Join(",", values).Trim() : "";

        var title = Header("profile-title");
        if (title.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
            title = Base64Text.TryDecode(title["base64:".Length..], out var decoded) ? decoded.Trim() : "";

        DateTimeOffset? expires = null;
        foreach (var part in Header("subscription-userinfo").Split(';'))
        {
            var pair = part.Split(new[] { '=' }, 2);
            if (pair.Length == 2 && pair[0].Trim().Equals("expire", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                && seconds > 0 && seconds <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
                expires = DateTimeOffset.FromUnixTimeSeconds(seconds);
        }

        var support = Header("support-url");
        return new SubscriptionInfo
        {
            Title = title.Length > 0 ? title : null,
            ExpiresAt = expires,
            SupportUrl = SiteUrl(support),
        };
    }

    /// <summary>
    /// Servers the links or JSON give; those that fail are skipped and logged. A page with no usable
    /// server is a <see cref="CoreException"/>.
    /// </summary>
    internal static List<ServerProfile> ServersOf(string body)
    {
        var text = body.Trim().TrimStart('\uFEFF');
        if (Base64Text.TryDecode(text, out var decoded))
            text = decoded.Trim();

        var errors = new List<string>();
        List<ServerProfile> servers = new();
        if (text.Length > 0 && text[0] is '{' or '[')
        {
            try
            {
                servers = XrayJsonImporter.Import(JsonNode.Parse(text), errors);
            }
            catch (JsonException ex)
            {
                errors.Add("JSON подписки повреждён: " + ex.Message);
            }
        }
        else
        {
            var lines = text.Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                var line = lines[index].Trim();
                if (!ShareLinkParser.LooksLikeLink(line)) continue;
                try
                {
                    servers.Add(ShareLinkParser.Parse(line));
                }
                catch (FormatException ex)
                {
                    errors.Add($"строка {index + 1}: {ex.Message}");
                }
            }
        }

        if (errors.Count > 0)
            ErrorLog.Write($"Подписка: пропущено серверов, которые не удалось прочитать: {errors.Count}", null, errors);
        if (servers.Count > 0)
            return servers;
        throw new CoreException(errors.Count > 0
            ? $"Ни один сервер подписки не удалось прочитать ({errors[0]}). Обновите программу или напишите в поддержку."
            : "В подписке нет серверов. Проверьте в личном кабинете, что подписка активна, или напишите в поддержку.");
    }

    private static string? SiteUrl(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" ? uri.AbsoluteUri : null;

    public void Dispose()
    {
        _http.Dispose();
    }
}
