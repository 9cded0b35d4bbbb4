namespace MelsaLix.Core.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Failed,
}

/// <summary>Where the tunnel is, to which server, since when, and why it failed.</summary>
public sealed record CoreStatus(
    ConnectionState State, string? ServerId, string? ServerName, DateTimeOffset? Since, string? Error = null)
{
    public static CoreStatus Disconnected { get; } = new(ConnectionState.Disconnected, null, null, null);
}
