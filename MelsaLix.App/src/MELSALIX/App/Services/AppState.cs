using System;
using System.Collections.Generic;
using System.Linq;
using MelsaLix.Core.Account;
using MelsaLix.Core.Models;

namespace MelsaLix.App.Services;

/// <summary>The whole program between launches: what the account said, and what the server said.</summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class AppState
{
    public AccountState Account { get; set; }

    /// <summary>The login typed last.</summary>
    public string? LastLogin { get; set; }

    public SubscriptionState? Subscription { get; set; }

    /// <summary>
    /// Clears both together, so a stale name is never kept without its id.
    /// </summary>
    public void ForgetServerChoice() => SelectedServerId = SelectedServerName = null;

    /// <summary>A server picked by hand: its tag and its name, so it can be found again and noticed when it goes.</summary>
    public string? SelectedServerId { get; set; }

    public string? SelectedServerName { get; set; }

    /// <summary>Settings for the core, kept with the state.</summary>
    public CoreOptions Options { get; set; } = new();

    /// <summary>Whether the tray hint was already shown, so it is shown only once.</summary>
    public bool TrayHintShown { get; set; }
}

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class AccountState
{
    public string Login { get; set; } = "";

    public string Token { get; set; } = "";

    /// <summary>The site the account signed in at.</summary>
    public string? Site { get; set; }

    public string? SubscriptionId { get; set; }

    /// <summary>The last account snapshot, for starting without the network.</summary>
    public AccountSnapshot? Snapshot { get; set; }

    public DateTimeOffset? CheckedAt { get; set; }

    /// <summary>This device is known to be counted for the chosen subscription.</summary>
    public bool DeviceConfirmed { get; set; }

    /// <summary>Subscriptions this device has left, still to be released at the server.</summary>
    public List<string> PendingReleases { get; set; } = new();

    /// <summary>Why a subscription is to be chosen.</summary>
    public ChoiceReason PendingChoice { get; set; } = ChoiceReason.None;

    /// <summary>Makes this subscription the device's one; the one chosen before is queued for release.</summary>
    public void Choose(string id)
    {
        string? earlier = SubscriptionId;
        // Choosing "b2" over "a1" queues "a1"; picking the same one again queues nothing, and the
        // list never holds a duplicate.
        if(earlier is not null && earlier != id && !PendingReleases.Contains(earlier))
            PendingReleases.Add(earlier);
        // Choosing one that is waiting for release takes it back off the queue.
        PendingReleases.Remove(id);
        SubscriptionId = id;
        DeviceConfirmed = false;   // The copy is counted for the new one only once this device has read it.
        PendingChoice = ChoiceReason.None;
    }
}

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class SubscriptionState
{
    /// <summary>Version of the stored form.</summary>
    public const int CurrentFormat = 2;

    public int Format { get; set; }

    public string Url { get; set; } = "";

    public string? SubscriptionId { get; set; }

    public SubscriptionInfo Info { get; set; } = new();

    public List<ServerProfile> Servers { get; set; } = new();

    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Servers is copied into a new list; Info is used as given.
    /// </summary>
    public static SubscriptionState From(string subscriptionId, string url, ParsedSubscription parsed) => new()
    {
        SubscriptionId = subscriptionId, Url = url, Info = parsed.Info,
        Servers = parsed.Servers.ToList(), UpdatedAt = DateTimeOffset.Now,
        Format = CurrentFormat,
    };
}
