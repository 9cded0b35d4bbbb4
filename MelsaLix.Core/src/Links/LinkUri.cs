namespace MelsaLix.Core.Links;

/// <summary>
/// A share link taken apart: <c>scheme://userinfo@host:port/path?query#fragment</c>. Parts are
/// kept as text; the parsers check what they need.
/// </summary>
public sealed class LinkUri
{
    /// <summary>Lowercase, without "://".</summary>
    public string Scheme { get; init; } = "";

    /// <summary>Address without IPv6 brackets.</summary>
    public string Host { get; init; } = "";

    /// <summary>The port as written; may be empty or a list such as "443,8443".</summary>
    public string RawPort { get; init; } = "";

    /// <summary>Unescaped user part before "@".</summary>
    public string UserInfo { get; init; } = "";

    public Dictionary<string, string> Query { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Unescaped name after "#".</summary>
    public string Fragment { get; init; } = "";

    /// <summary>Query value, or "" when absent.</summary>
    public string Q(string key) => Query.TryGetValue(key, out var value) ? value : "";

    /// <summary>The port as a number from 1 to 65535; anything else fails the link.</summary>
    public int RequirePort()
    {
        if (int.TryParse(RawPort, out var port) && port is > 0 and <= 65535) return port;
        throw new FormatException(RawPort.Length == 0 ? "В ссылке не указан порт" : $"Некорректный порт «{RawPort}»");
    }

    public static LinkUri Parse(string link)
    {
        var separator = link.IndexOf("://", StringComparison.Ordinal);
        if (separator <= 0) throw new FormatException("Некорректная ссылка");
        var rest = link[(separator + 3)..];
        var fragment = "";
        var hash = rest.IndexOf('#');
        if (hash >= 0) { fragment = Uri.UnescapeDataString(rest[(hash + 1)..]); rest = rest[..hash]; }
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        var question = rest.IndexOf('?');
        if (question >= 0) { query = ParseQuery(rest[(question + 1)..]); rest = rest[..question]; }
        var slash = rest.IndexOf('/');
        if (slash >= 0) rest = rest[..slash];
        var userInfo = "";
        var at = rest.LastIndexOf('@');
        if (at >= 0) { userInfo = Uri.UnescapeDataString(rest[..at]); rest = rest[(at + 1)..]; }
        var (host, port) = SplitHostPort(rest);
        if (host.Length == 0) throw new FormatException("В ссылке не указан адрес сервера");
        return new LinkUri
        {
            Scheme = link[..separator].ToLowerInvariant(),
            Host = host,
            RawPort = port,
            UserInfo = userInfo,
            Query = query,
            Fragment = fragment,
        };
    }

    /// <summary>"a=1&amp;b=x%20y" → {a: "1", b: "x y"}; a repeated key keeps its last value.</summary>
    public static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(equals < 0 ? pair : pair[..equals]);
            if (key.Length > 0)
                result[key] = equals < 0 ? "" : Uri.UnescapeDataString(pair[(equals + 1)..]);
        }
        return result;
    }

    /// <summary>"host:443" → ("host", "443"); "[::1]:443" → ("::1", "443"); no port → (host, "").</summary>
    public static (string Host, string RawPort) SplitHostPort(string endpoint)
    {
        if (endpoint.StartsWith("[", StringComparison.Ordinal))
        {
            var close = endpoint.IndexOf(']');
            if (close < 0) throw new FormatException("Некорректный адрес IPv6 в ссылке");
            var after = endpoint[(close + 1)..];
            return (endpoint[1..close], after.StartsWith(":", StringComparison.Ordinal) ? after[1..] : "");
        }
        var colon = endpoint.LastIndexOf(':');
        return colon < 0 ? (endpoint, "") : (endpoint[..colon], endpoint[(colon + 1)..]);
    }
}
