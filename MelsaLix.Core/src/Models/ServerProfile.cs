namespace MelsaLix.Core.Models;

/// <summary>
/// One server of a subscription, as the core runs it: its outbounds (the main one tagged "proxy")
/// and, for an imported Xray config, its routing. Saved with the App's state.
/// </summary>
public sealed class ServerProfile
{
    /// <summary>Content address: the same outbounds and routing give the same id.</summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Protocol { get; set; } = "";

    public string Address { get; set; } = "";

    public int Port { get; set; }

    /// <summary>JSON array of outbounds.</summary>
    public string OutboundsJson { get; set; } = "[]";

    /// <summary>JSON object of routing, or null for a plain server.</summary>
    public string? RoutingJson { get; set; }

    /// <summary>How many servers a balancer chooses from; 0 for a single server.</summary>
    public int AutoServers { get; set; }

    public string? Description { get; set; }
}
