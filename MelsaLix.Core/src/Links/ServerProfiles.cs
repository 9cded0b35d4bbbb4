/*
 * Turns outbound JSON objects into a ServerProfile: the first object gets the main tag, the list
 * is serialized as one JSON array, and the ID hashes that array plus any routing JSON. The name
 * falls back to the host and port that Endpoint reads from the main outbound, and the description
 * is cleaned and shortened.
 */
using System.Text.Json.Nodes;
using MelsaLix.Core.Models;

namespace MelsaLix.Core.Links;

/// <summary>
/// Building a <see cref="ServerProfile"/> from outbound JSON objects.
/// </summary>
internal static class ServerProfiles
{
    public const string MainTag = "proxy";
    public const string BalancerTag = "auto";

    /// <summary>Tag prefixes of service outbound objects.</summary>
    public const string ExitPrefix = "exit-";
    public const string AuxPrefix = "aux-";

    /// <summary>Profile from a main outbound and its dependencies.</summary>
    public static ServerProfile Create(JsonObject main, string name, IReadOnlyList<JsonObject> dependencies,
        string? description = null)
        => Create([main, .. dependencies], name, null, 0, description);

    /// <summary>
    /// Finished profile from a set of outbounds: the first outbound is marked main,
    /// the rest are its dependencies.
    /// </summary>
    public static ServerProfile Create(IReadOnlyList<JsonObject> outbounds, string name,
        JsonObject? routing, int autoServers, string? description = null)
    {
        // An empty list throws here; the first object is the main outbound and is tagged in place,
        // so the caller's object itself changes.
        var main = outbounds[0];
        var protocol = Json.Text(main["protocol"]);
        var (host, port) = Endpoint(main);
        main["tag"] = MainTag;

        var array = new JsonArray();
        // Add parents each object to this array, so an object already inside another JSON
        // container makes it throw.
        foreach (var o in outbounds)
            array.Add(o);
        var json = array.ToJsonString();
        var routingJson = routing?.ToJsonString();
        // content address: same outbounds and routing → same ID
        var id = "s" + Compat.Sha256Hex(routingJson is null ? json : json + "\n" + routingJson)[..12];
        var title = string.IsNullOrWhiteSpace(name) ? $"{host}:{port}" : name.Trim();
        return new ServerProfile
        {
            Id = id,
            Name = title,
            Protocol = protocol,
            Address = host,
            Port = port,
            OutboundsJson = json,
            RoutingJson = routingJson,
            AutoServers = autoServers,
            Description = CleanDescription(description),
        };
    }

    private static string? CleanDescription(string? description)
    {
        // A 70-character text loses its control characters, is trimmed, then cut to 60 characters
        // with trailing spaces removed; empty or whitespace-only text gives null.
        var clean = new string((description ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length == 0 ? null :
            clean.Length <= 60 ? clean : clean[..60].TrimEnd();
    }

    /// <summary>Server address and port from the outbound.</summary>
    public static (string Host, int Port) Endpoint(JsonObject outbound)
    {
        if (outbound["settings"] is not JsonObject settings) return ("", 0);
        JsonObject server = settings;
        if (settings["vnext"] is JsonArray vnext && vnext.Count > 0 && vnext[0] is JsonObject first)
            server = first;
        else if (settings["servers"] is JsonArray servers && servers.Count > 0 && servers[0] is JsonObject firstServer)
            server = firstServer;
        else if (settings["peers"] is JsonArray peers && peers.Count > 0 && peers[0] is JsonObject peer)
        {
            var endpoint = Json.Text(peer["endpoint"]);
            // Peer endpoint "[::1]:51820" splits at the last colon into host "::1" and port 51820;
            // without a valid port after a colon beyond the start, the whole text is the host and
            // the port is 0.
            var colon = endpoint.LastIndexOf(':');
            return colon > 0 && int.TryParse(endpoint[(colon + 1)..], out var wgPort)
                ? (endpoint[..colon].Trim('[', ']'), wgPort)
                : (endpoint, 0);
        }
        return (Json.Text(server["address"]), Json.Int(server["port"]));
    }
}
