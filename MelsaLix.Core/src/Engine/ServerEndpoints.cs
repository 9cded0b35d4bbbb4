/*
 * Reads a server profile's saved outbounds JSON and returns the distinct host and port pairs of
 * its proxy outbounds, skipping any with an empty host; malformed JSON yields an empty list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelsaLix.Core.Links;
using MelsaLix.Core.Models;

namespace MelsaLix.Core.Engine;

/// <summary>
/// Адреса серверов из сохранённого конфига ядра.
/// </summary>
public static class ServerEndpoints
{
    public static IReadOnlyList<(string Host, int Port)> Of(ServerProfile server)
    {
        try
        {
            // A top-level value that is not an array counts as no outbounds.
            var outbounds = JsonNode.Parse(server.OutboundsJson) as JsonArray ?? new JsonArray();

            // Только outbound-ы серверов: direct, block и прочие служебные теги не считаются
            return outbounds.OfType<JsonObject>().Where(IsServer)
                .Select(ServerProfiles.Endpoint)
                .Where(endpoint => endpoint.Host.Length > 0)
                .Distinct()
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    internal static bool IsServer(JsonObject outbound)
    {
        var tag = Json.Text(outbound["tag"]);
        // The match is case-sensitive: "proxy-2" counts as a server, but "Proxy" and "proxyX" do
        // not.
        return tag == "proxy" || tag.StartsWith("proxy-", StringComparison.Ordinal);
    }
}
