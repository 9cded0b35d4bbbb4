/*
 * Parses a share link into a ServerProfile: a trailing serverDescription parameter is cut off
 * first, the lowercased text picks a protocol parser by scheme prefix, and that parser returns the
 * main outbound JSON and a display name. VLESS, Trojan and URI-form VMess links go through LinkUri
 * and StreamSettings.FromQuery; legacy base64 VMess JSON is rebuilt into a query dictionary and
 * sent through the same path. Shadowsocks is split by hand, and Hysteria2 builds its own stream
 * settings. Every rejection the parsers raise themselves is a FormatException.
 */
using System.Text.Json.Nodes;
using MelsaLix.Core.Models;

namespace MelsaLix.Core.Links;

/// <summary>
/// Parses share links into server profiles.
/// </summary>
public static class ShareLinkParser
{
    /// <summary>
    /// Used only by LooksLikeLink; Parse has its own prefix checks, so a new scheme must be added
    /// in both places.
    /// </summary>
    private static readonly string[] Schemes =
        ["vless://", "vmess://", "trojan://", "ss://", "hysteria2://", "hy2://"];

    /// <summary>Does the string look like a link: at least one scheme from the list.</summary>
    public static bool LooksLikeLink(string line)
        => Schemes.Any(scheme => line.StartsWith(scheme, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Link text → profile. A custom description is supported:
    /// <c>link?serverDescription=text</c> (also base64-encoded).
    /// The link type is recognized by the <b>scheme</b> (`vless://` and so on),
    /// see <see cref="Schemes"/>.
    /// </summary>
    public static ServerProfile Parse(string link)
    {
        (link, var description) = SplitDescription(link.Trim());
        var (main, name) = link.ToLowerInvariant() switch
        {
            var scheme when scheme.StartsWith("vmess://") => ParseVmess(link),
            var scheme when scheme.StartsWith("ss://") => ParseShadowsocks(link),
            var scheme when scheme.StartsWith("hysteria2://") || scheme.StartsWith("hy2://") => ParseHysteria2(link),
            var scheme when scheme.StartsWith("vless://") => ParseVless(LinkUri.Parse(link)),
            var scheme when scheme.StartsWith("trojan://") => ParseTrojan(LinkUri.Parse(link)),
            _ => throw new FormatException("Неподдерживаемый тип ссылки")
        };
        // The empty dependency list leaves the stored outbound array holding just this one object,
        // with no routing and zero auto servers.
        return ServerProfiles.Create(main, name, [], description);
    }

    /// Custom profile description on the link: `link?serverDescription=text`.
    /// If the text is base64-encoded, it is decoded.
    /// Without the parameter the description is empty.
    private static (string Link, string? Description) SplitDescription(string link)
    {
        // The last occurrence wins; everything after it, including any '#' fragment, becomes the
        // description, and the link keeps everything before it.
        var i = link.LastIndexOf("?serverDescription=", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return (link, null);
        var text = Uri.UnescapeDataString(link[(i + "?serverDescription=".Length)..]);
        // The unescaped text is base64-decoded when that succeeds and otherwise used as it is;
        // control characters and length are handled later by ServerProfiles.
        return (link[..i], Base64Text.TryDecode(text, out var decoded) ? decoded : text);
    }

    private static (JsonObject Main, string Name) ParseVless(LinkUri link)
    {
        var id = link.UserInfo;
        // An empty user ID is rejected before any outbound is built.
        if (id.Length == 0) throw new FormatException("В ссылке VLESS нет идентификатора пользователя");
        JsonObject vnext = new()
        {
            ["address"] = link.Host,
            ["port"] = link.RequirePort(),
            ["id"] = id,
        };
        // Encryption defaults to "none" when missing or empty; flow is written only when present,
        // so no empty flow key appears.
        vnext["encryption"] = link.Q("encryption") is {Length: > 0} e ? e : "none";
        if (link.Q("flow") is {Length: > 0} flow) vnext["flow"] = flow;
        return (Outbound("vless", vnext, StreamSettings.FromQuery(link)), link.Fragment);
    }

    private static (JsonObject Main, string Name) ParseTrojan(LinkUri link)
    {
        JsonObject server = new()
        {
            ["address"] = link.Host,
            ["port"] = link.RequirePort(),
            ["password"] = link.UserInfo,
        };
        return (Outbound("trojan", server, StreamSettings.FromQuery(link, defaultTls: true)), link.Fragment);
    }

    private static (JsonObject Main, string Name) ParseVmess(string text)
    {
        var payload = text["vmess://".Length..].Split(new[] { '#' }, 2)[0];
        // new format: vmess://id@server:port?...; old one: vmess://base64(json)
        if (payload.IndexOf('@') >= 0)
        {
            var link = LinkUri.Parse(text);
            JsonObject server = new()
            {
                ["address"] = link.Host,
                ["port"] = link.RequirePort(),
                ["id"] = link.UserInfo,
            };
            if (link.Q("encryption") is {Length: > 0} security)
                server["security"] = security; // VMess: the link's encryption goes into "security"
            return (Outbound("vmess", server, StreamSettings.FromQuery(link)), link.Fragment);
        }
        return ParseLegacyVmess(payload);
    }

    private static (JsonObject Main, string Name) ParseLegacyVmess(string payload)
    {
        if (!Base64Text.TryDecode(payload, out var jsonText))
            throw new FormatException("Ссылка VMess не в формате base64");
        JsonObject json;
        // JSON parse errors are turned into FormatException, like the base64 and non-object cases,
        // so callers of Parse handle one exception type.
        try
        {
            json = JsonNode.Parse(jsonText) as JsonObject
                   ?? throw new FormatException("Ссылка VMess не содержит JSON-объект");
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new FormatException("Ссылка VMess содержит некорректный JSON: " + e.Message);
        }

        string S(string key) => Json.Text(json[key]).Trim();
        // A missing "net" falls back to "raw", and a "type" of "none" counts as absent.
        string net = S("net") is {Length: > 0} value ? value : "raw";
        // the old format writes the type of header / service mode in the same place
        var headerOrMode = S("type") == "none" ? "" : S("type");
        var query = new Dictionary<string, string> {["type"] = net};
        // Set skips empty values, so the query holds only fields the JSON filled, plus the
        // always-present "type".
        void Set(string key, string value) { if (value.Length > 0) query[key] = value; }
        switch (net)
        {
            case "raw" or "tcp":
                Set("headerType", headerOrMode);
                Set("host", S("host"));
                Set("path", S("path"));
                break;
            // For gRPC the JSON "path" carries the service name and "host" the authority.
            case "grpc" or "gun":
                Set("serviceName", S("path"));
                Set("authority", S("host"));
                Set("mode", headerOrMode);
                break;
            case "xhttp" or "splithttp":
                Set("host", S("host"));
                Set("path", S("path"));
                Set("mode", headerOrMode);
                break;
            default:
                Set("host", S("host"));
                Set("path", S("path"));
                break;
        }
        // SNI falls back from "sni" to "host" to "add": with tls set, host "h1" and no sni, sni
        // becomes "h1".
        if (S("tls") == "tls")
        {
            query["security"] = "tls";
            Set("sni", S("sni") is {Length: > 0} s ? s : S("host").Length > 0 ? S("host") : S("add"));
            Set("alpn", S("alpn"));
            Set("fp", S("fp"));
        }

        // A LinkUri is built by hand so the legacy fields reuse RequirePort and
        // StreamSettings.FromQuery like URI links; the JSON "port" is passed as raw text.
        LinkUri link = new()
        {
            Scheme = "vmess",
            Host = S("add"),
            RawPort = S("port"),
            Query = query,
        };
        JsonObject server = new()
        {
            ["address"] = S("add"),
            ["port"] = link.RequirePort(),
            ["id"] = S("id"),
            ["security"] = S("scy") is {Length: > 0} scy ? scy : "auto",
        };
        return (Outbound("vmess", server, StreamSettings.FromQuery(link)), S("ps"));
    }

    private static (JsonObject Main, string Name) ParseShadowsocks(string text)
    {
        var rest = text[5..];
        var name = "";
        var hash = rest.IndexOf('#');
        // The fragment is removed before the query and '@' are searched, so a name containing '?'
        // or '@' cannot shift those splits.
        if (hash >= 0) { name = Uri.UnescapeDataString(rest[(hash + 1)..]); rest = rest[..hash]; }
        var query = new Dictionary<string, string>();
        var question = rest.IndexOf('?');
        if (question >= 0) { query = LinkUri.ParseQuery(rest[(question + 1)..]); rest = rest[..question]; }
        // Shadowsocks plugins (obfs, v2ray-plugin) are external; we do not support them
        if (query.TryGetValue("plugin", out var plugin) && plugin.Length > 0)
            throw new FormatException("Плагины Shadowsocks (obfs, v2ray-plugin) не поддерживаются");
        rest = rest.TrimEnd('/'); // some clients add the path: ss://...@host:port/
        string method, password, endpoint;
        // The last '@' separates the endpoint, so an unescaped '@' inside the password stays in
        // the user part.
        var at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            // SIP002: userinfo — base64(method:password) or method:password
            var rawUserInfo = rest[..at];
            var userInfo = Uri.UnescapeDataString(rawUserInfo);
            endpoint = rest[(at + 1)..];
            // Three forms are tried in order: a literal colon in the raw text means plain
            // method:password, each half unescaped on its own; otherwise base64 of the unescaped
            // text; otherwise the unescaped text if it holds a colon, such as one written as %3A.
            var colon = rawUserInfo.IndexOf(':');
            if (colon >= 0)
            {
                method = Uri.UnescapeDataString(rawUserInfo[..colon]);
                password = Uri.UnescapeDataString(rawUserInfo[(colon + 1)..]);
            }
            else if (Base64Text.TryDecode(userInfo, out var decoded) && decoded.IndexOf(':') >= 0)
            {
                (method, password) = SplitMethod(decoded);
            }
            else if (userInfo.IndexOf(':') >= 0)
            {
                (method, password) = SplitMethod(userInfo);
            }
            else throw new FormatException("Некорректные данные пользователя в ссылке Shadowsocks");
        }
        else
        {
            // legacy format: the whole part is base64(method:password@host:port)
            if (!Base64Text.TryDecode(rest, out var full))
                throw new FormatException("Некорректная ссылка Shadowsocks");
            // The last '@' of the decoded text splits the credentials from host and port.
            var legacyAt = full.LastIndexOf('@');
            if (legacyAt < 0) throw new FormatException("Некорректная ссылка Shadowsocks");
            (method, password) = SplitMethod(full[..legacyAt]);
            endpoint = full[(legacyAt + 1)..];
        }
        var (address, rawPort) = LinkUri.SplitHostPort(endpoint);
        // This LinkUri exists only to run RequirePort on the port text.
        LinkUri link = new() {Scheme = "ss", Host = address, RawPort = rawPort};
        JsonObject server = new()
        {
            ["address"] = address,
            ["port"] = link.RequirePort(),
            ["method"] = method,
            ["password"] = password,
        };
        // Shadowsocks passes no stream settings, so the outbound gets no streamSettings key.
        return (Outbound("shadowsocks", server, null), name);
    }

    private static (string Method, string Password) SplitMethod(string value)
    {
        // Only the first colon splits, so "method:a:b" gives password "a:b"; a missing colon or
        // one at position 0 means no method and throws.
        var colon = value.IndexOf(':');
        if (colon <= 0) throw new FormatException("В ссылке Shadowsocks не указан метод шифрования");
        return (value[..colon], value[(colon + 1)..]);
    }

    /// <summary>
    /// Hysteria2 link: <c>hysteria2://password@host:port/?sni=…&amp;obfs=salamander&amp;obfs-password=…</c>.
    /// Certificate verification is mandatory: <c>insecure=1</c> and <c>pinSHA256</c> are refused,
    /// as is port hopping. Only TLS security and salamander obfuscation are accepted.
    /// </summary>
    private static (JsonObject Main, string Name) ParseHysteria2(string text)
    {
        var link = LinkUri.Parse(text);
        // Port lists or ranges such as "443,8443" or "20000-30000", and the mport or ports
        // parameters, are all refused.
        if (link.RawPort.IndexOfAny([',', '-']) >= 0 || link.Query.ContainsKey("mport") || link.Query.ContainsKey("ports"))
            throw new FormatException("Hysteria2 с перескоком портов пока не поддерживается");
        foreach (var key in new[] { "insecure", "allowInsecure" })
            if (link.Q(key) is {Length: > 0} v && v is not ("0" or "false"))
                throw new FormatException("Hysteria2 без проверки сертификата (insecure) ядро не поддерживает");
        if (link.Q("pinSHA256").Length > 0)
            throw new FormatException("Параметр pinSHA256 не поддерживается");
        if (link.Q("security") is {Length: > 0} security && security != "tls")
            throw new FormatException("Hysteria2 работает только с TLS");
        var port = link.RawPort.Length == 0 ? 443 : link.RequirePort();
        JsonObject server = new()
        {
            ["version"] = 2,
            ["address"] = link.Host,
            ["port"] = port,
        };
        // The user part of the link becomes the Hysteria2 auth value, and version 2 is written
        // both in settings and in hysteriaSettings.
        JsonObject stream = new()
        {
            ["network"] = "hysteria",
            ["hysteriaSettings"] = new JsonObject { ["version"] = 2, ["auth"] = link.UserInfo },
        };
        StreamSettings.ApplySecurity(link, stream, "hysteria", true);
        if (link.Q("obfs") is {Length: > 0} obfsKind and not "none")
        {
            var obfsPassword = link.Q("obfs-password");
            // Only salamander with a password of at least four characters passes;
            // "obfs-password=abc" is rejected.
            if (obfsKind != "salamander" || obfsPassword.Length < 4)
                throw new FormatException($"Обфускация Hysteria2 «{obfsKind}» не поддерживается");
            stream["finalmask"] = new JsonObject
            {
                ["udp"] = new JsonArray { new JsonObject { ["type"] = "salamander", ["settings"] = new JsonObject { ["password"] = obfsPassword } } },
            };
        }
        return (Outbound("hysteria", server, stream), link.Fragment);
    }

    /// <summary>Outbound with protocol, settings and optional stream settings.</summary>
    private static JsonObject Outbound(string protocol, JsonObject settings, JsonObject? stream)
    {
        JsonObject outbound = new()
        {
            ["protocol"] = protocol,
            ["settings"] = settings,
        };
        if (stream is not null) outbound["streamSettings"] = stream;
        return outbound;
    }
}
