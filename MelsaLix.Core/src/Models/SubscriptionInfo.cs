namespace MelsaLix.Core.Models;

/// <summary>What a subscription page says of itself in its headers.</summary>
public sealed class SubscriptionInfo
{
    public string? Title { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public string? SupportUrl { get; set; }
}

/// <summary>A subscription page read: its info and its servers.</summary>
public sealed record ParsedSubscription(SubscriptionInfo Info, IReadOnlyList<ServerProfile> Servers);
