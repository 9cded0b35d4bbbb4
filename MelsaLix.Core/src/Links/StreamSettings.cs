/*
 * Builds Xray's streamSettings object from a share link's query parameters. The transport is
 * chosen by "type", with raw as the default, and transport-specific settings are filled in. An
 * optional finalmask JSON is then added, and ApplySecurity adds a tls or reality block.
 * Unsupported gRPC modes, transports Xray no longer has, unknown security values and bad JSON in
 * extra or fm all raise FormatException.
 */
using System;
using System.Text.Json.Nodes;
using MelsaLix.Core.Xray;

namespace MelsaLix.Core.Links;

/// <summary>
/// Потоковые параметры общие для всех парсеров: транспорт и защита соединения.
/// </summary>
internal static class StreamSettings
{
    /// <summary>
    /// Строит <c>streamSettings</c> по строке запроса ссылки.
    /// </summary>
    /// <param name="link">Разобранная ссылка.</param>
    /// <param name="defaultTls">Включить TLS, если протокол требует его сам по себе (trojan, ss+uot).</param>
    /// <returns>Потоковые параметры либо <c>null</c>, если их нет вовсе и TLS не обязателен.</returns>
    public static JsonObject? FromQuery(LinkUri link, bool defaultTls = false)
    {
        // null is returned only when the query is empty and TLS is not forced. A forced-TLS link
        // with no query still gets a raw stream with TLS.
        if (link.Query.Count == 0 && !defaultTls)
            return null;

        var network = link.Q("type");
        if (network.Length == 0)
            network = "raw";

        var host = link.Q("host");
        var path = link.Q("path");
        JsonObject stream = new() { ["network"] = network };

        // A network value that matches no case keeps only the "network" field before security is
        // applied.
        switch (network)
        {
            case "raw" or "tcp":
            {
                // headerType=http — классическая маскировка под HTTP/1.1 из v2ray.
                if (link.Q("headerType") == "http")
                {
                    JsonObject request = new();
                    if (path.Length > 0)
                        request["path"] = Json.Array(path.Split(','));
                    if (host.Length > 0)
                        request["headers"] = new JsonObject { ["Host"] = Json.Array(host.Split(',')) };
                    stream["rawSettings"] = new JsonObject
                    {
                        ["header"] = new JsonObject { ["type"] = "http", ["request"] = request }
                    };
                }
                break;
            }
            case "kcp" or "mkcp":
            {
                JsonObject kcp = [];
                // Values that do not parse as unsigned integers, such as negative or empty ones,
                // are silently left out.
                if (uint.TryParse(link.Q("mtu"), out var mtu)) kcp["mtu"] = mtu;
                if (uint.TryParse(link.Q("tti"), out var tti)) kcp["tti"] = tti;
                // kcpSettings is added only when at least one value parsed.
                if (kcp.Count > 0)
                    stream["kcpSettings"] = kcp;
                break;
            }
            case "ws" or "websocket":
                stream["wsSettings"] = Json.Object(("path", path), ("host", host));
                break;
            case "gun" or "grpc":
            {
                var mode = link.Q("mode");
                // An empty mode is accepted and means multiMode false.
                if (mode.Length > 0 && mode is not ("gun" or "multi"))
                    throw new FormatException($"Неизвестный режим gRPC «{mode}»");
                JsonObject grpc = Json.Object(
                    ("authority", link.Q("authority")),
                    ("serviceName", link.Q("serviceName")));
                grpc["multiMode"] = mode == "multi";
                stream["grpcSettings"] = grpc;
                break;
            }
            case "httpupgrade":
                stream["httpupgradeSettings"] = Json.Object(("host", host), ("path", path));
                break;
            case "splithttp" or "xhttp":
            {
                JsonObject xhttp = Json.Object(("host", host), ("path", path), ("mode", link.Q("mode")));
                var extra = link.Q("extra");
                // extra is embedded as parsed JSON, not as a string, and bad JSON throws through
                // ParseJson.
                if (extra is { Length: > 0 })
                    xhttp["extra"] = ParseJson(extra, "extra");
                stream["xhttpSettings"] = xhttp;
                break;
            }
            case "http" or "quic" or "h2" or "h3":
                throw new FormatException($"Транспорт «{network}» удалён из ядра Xray, сервер нужно перевести на XHTTP");
        }

        var fm = link.Q("fm");
        if (fm is { Length: > 0 })
            stream["finalmask"] = ParseJson(fm, "fm");

        ApplySecurity(link, stream, network, defaultTls);
        return stream;
    }

    /// <summary>
    /// Добавляет в <paramref name="stream"/> блок защиты: none, tls или reality.
    /// </summary>
    public static void ApplySecurity(LinkUri link, JsonObject stream, string network, bool defaultTls)
    {
        var security = link.Q("security");
        if (security.Length == 0)
            security = "none";
        // Only a missing or "none" security is upgraded to tls. An explicit reality stays as it
        // is.
        if (defaultTls && security == "none")
            security = "tls";

        stream["security"] = security;
        var serverName = link.Q("sni");
        // Only vless and vmess links fall back to the link host when sni is missing.
        if (serverName.Length == 0 && link.Scheme is "vless" or "vmess")
            serverName = link.Host;
        var fingerprint = link.Q("fp");

        switch (security)
        {
            case "tls":
                // For tls over WebSocket with still no server name, the "host" query parameter is
                // used.
                if (serverName.Length == 0 && network is "ws" or "websocket")
                    serverName = link.Q("host");
                JsonObject tls = Json.Object(
                    ("serverName", serverName),
                    ("fingerprint", fingerprint),
                    ("echConfigList", link.Q("ech")),
                    ("pinnedPeerCertSha256", link.Q("pcs")),
                    ("verifyPeerCertByName", link.Q("vcn")));
                var alpn = link.Q("alpn");
                if (alpn is { Length: > 0 })
                    tls["alpn"] = Json.Array(alpn.Split(','));
                stream["tlsSettings"] = tls;
                break;
            case "reality":
                stream["realitySettings"] = Json.Object(
                    ("serverName", serverName),
                    ("fingerprint", fingerprint),
                    ("publicKey", link.Q("pbk")),
                    ("shortId", link.Q("sid")),
                    ("mldsa65Verify", link.Q("pqv")),
                    ("spiderX", link.Q("spx")));
                break;
            case "none":
                break;
            default:
                throw new FormatException($"Неизвестный тип шифрования «{security}»");
        }
    }

    private static JsonNode ParseJson(string json, string parameter)
    {
        try
        {
            // JSON text that parses to null, such as the literal null, is rejected as an empty
            // parameter.
            return JsonNode.Parse(json) ?? throw new FormatException($"Пустой параметр «{parameter}»");
        }
        catch (System.Text.Json.JsonException e)
        {
            // Parser errors are rethrown as FormatException naming the parameter, so callers
            // handle a single exception type.
            throw new FormatException($"Параметр «{parameter}» содержит некорректный JSON: {e.Message}");
        }
    }
}
