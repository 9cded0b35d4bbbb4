using System.Net;

namespace MelsaLix.Core.Models;

/// <summary>
/// Settings of the tunnel, saved with the App's state.
/// </summary>
public sealed class CoreOptions
{
    /// <summary>
    /// Names the program's tunnel adapter may take, in order. A name Windows still holds from an
    /// earlier run is passed over for the next.
    /// </summary>
    public static IReadOnlyList<string> AdapterNames { get; } = ["MELSALIX", "MELSALIX 2", "MELSALIX 3", "MELSALIX 4"];

    public string AdapterName { get; set; } = AdapterNames[0];

    public bool EnableIpv6 { get; set; }

    public int Mtu { get; set; } = 1500;

    /// <summary>DNS servers the tunnel answers with; known public ones are asked over HTTPS.</summary>
    public List<string> DnsServers { get; set; } = ["1.1.1.1", "8.8.8.8"];

    /// <summary>Local and private networks stay outside the tunnel.</summary>
    public bool BypassPrivateNetworks { get; set; } = true;

    /// <summary>The name after the given one, round the list; an unknown name gives the first.</summary>
    public static string NextAdapterName(string name)
    {
        var index = AdapterNames.ToList().IndexOf(name);
        return AdapterNames[(index + 1) % AdapterNames.Count];
    }

    /// <summary>Refuses settings the core cannot start with.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(AdapterName))
            throw new CoreException("В настройках не задано имя адаптера туннеля");
        if (Mtu < (EnableIpv6 ? 1280 : 576) || Mtu > 9000)
            throw new CoreException($"Недопустимый MTU туннеля: {Mtu}");
        if (DnsServers.Count == 0 || DnsServers.Any(server => !IPAddress.TryParse(server, out _)))
            throw new CoreException("В настройках DNS должны быть IP-адреса серверов");
    }
}
