using System.Text.Json;
using System.Text.Json.Nodes;
using MelsaLix.Core.Links;

namespace MelsaLix.Core.Xray;

/// <summary>
/// The only way a profile's outbounds reach the core: a JSON array of tagged outbounds of known
/// protocols, the main one tagged "proxy". Anything else is refused; fields that reach into this
/// computer are dropped.
/// </summary>
public static class OutboundSanitizer
{
    /// <summary>Protocols of outbounds that are servers.</summary>
    public static readonly HashSet<string> ServerProtocols =
        ["vless", "vmess", "trojan", "shadowsocks", "hysteria", "socks", "http", "wireguard"];

    /// <summary>Service outbounds a server may be reached through (a fragmenting freedom, say).</summary>
    private static readonly HashSet<string> ServiceProtocols = ["freedom", "blackhole"];

    /// <summary>The tags the config builder adds itself.</summary>
    private static readonly HashSet<string> ReservedTags = ["direct", "block", XrayConfigBuilder.DnsOutboundTag, "tun-in"];

    /// <summary>
    /// Local files read or written by the core, and local addresses or interfaces bound: a
    /// subscription has no business with either.
    /// </summary>
    private static readonly HashSet<string> ForbiddenFields =
        ["certificateFile", "keyFile", "masterKeyLog", "sendThrough", "interface"];

    public static JsonArray Sanitize(string outboundsJson)
    {
        JsonArray source;
        try
        {
            source = JsonNode.Parse(outboundsJson) as JsonArray ?? throw Broken();
        }
        catch (JsonException)
        {
            throw Broken();
        }

        var tags = new HashSet<string>();
        var result = new JsonArray();
        foreach (var node in source)
        {
            if (node is not JsonObject outbound) throw Broken();
            var tag = Json.Text(outbound["tag"]);
            var protocol = Json.Text(outbound["protocol"]);
            if (tag.Length == 0 || ReservedTags.Contains(tag) || !tags.Add(tag)
                || !(ServerProtocols.Contains(protocol) || ServiceProtocols.Contains(protocol)))
                throw Broken();
            var copy = (JsonObject)outbound.DeepClone();
            RemoveForbiddenFields(copy);
            result.Add(copy);
        }
        if (!result.OfType<JsonObject>().Any(o => Json.Text(o["tag"]) == "proxy" && ServerProtocols.Contains(Json.Text(o["protocol"]))))
            throw Broken();
        return result;
    }

    /// <summary>Drops the forbidden fields at any depth, in place.</summary>
    public static void RemoveForbiddenFields(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var key in obj.Select(pair => pair.Key).Where(ForbiddenFields.Contains).ToList())
                    obj.Remove(key);
                foreach (var pair in obj)
                    RemoveForbiddenFields(pair.Value);
                break;
            case JsonArray array:
                foreach (var item in array)
                    RemoveForbiddenFields(item);
                break;
        }
    }

    private static CoreException Broken() => new("Некорректная конфигурация сервера");
}
