using System.Text.Json.Serialization;

namespace MelsaLix.Core.Account;

/// <summary>What the site says of the account: who, its links and its subscriptions. Saved with the App's state.</summary>
public sealed class AccountSnapshot
{
    public AccountProfile Account { get; set; } = new();

    public AccountLinks Links { get; set; } = new();

    public List<AccountSubscription> Subscriptions { get; set; } = new();

    public AccountSubscription? Find(string? id) => id is null ? null : Subscriptions.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// The subscription the main screen shows: the chosen one, else the first usable, else the
    /// first at all; null only without subscriptions.
    /// </summary>
    public AccountSubscription? Shown(string? id) =>
        Find(id) ?? Subscriptions.FirstOrDefault(s => s.IsUsable) ?? Subscriptions.FirstOrDefault();
}

public sealed class AccountProfile
{
    public int Id { get; set; }

    public string Login { get; set; } = "";

    public string? Telegram { get; set; }
}

/// <summary>Pages of the site: the account, buying or renewing, support.</summary>
public sealed class AccountLinks
{
    public string? Account { get; set; }

    public string? Buy { get; set; }

    public string? Support { get; set; }
}

public sealed class AccountSubscription
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>The subscription page with its servers.</summary>
    public string Url { get; set; } = "";

    /// <summary>Null for a subscription without an end.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; set; }

    public int DaysLeft { get; set; }

    public bool Expired { get; set; }

    /// <summary>False when the site turned the subscription off.</summary>
    public bool Active { get; set; }

    /// <summary>How many devices may use it; 0 for no limit, null when the site does not say.</summary>
    public int? DeviceLimit { get; set; }

    /// <summary>The places taken, when the site says.</summary>
    public AccountDevices? Devices { get; set; }

    /// <summary>The site's page for the subscription's devices.</summary>
    public string? DevicesUrl { get; set; }

    [JsonIgnore]
    public bool IsUsable => Active && !Expired;

    [JsonIgnore]
    public bool IsLimited => DeviceLimit > 0;

    /// <summary>Every place is taken, and none by this device.</summary>
    [JsonIgnore]
    public bool IsFull => IsLimited && Devices is { ThisDevice: false } devices && devices.Used >= DeviceLimit;

    [JsonIgnore]
    public bool CanChoose => IsUsable && !IsFull;
}

public sealed class AccountDevices
{
    /// <summary>Places taken, this device's included.</summary>
    public int Used { get; set; }

    /// <summary>This device holds one of them.</summary>
    public bool ThisDevice { get; set; }
}
