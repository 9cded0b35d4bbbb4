namespace MelsaLix.Core.Account;

public enum ChoiceKind
{
    /// <summary>The chosen subscription stands.</summary>
    Keep,
    /// <summary>The rules choose one subscription by themselves.</summary>
    Auto,
    /// <summary>The user must choose.</summary>
    NeedsPicker,
}

/// <summary>Why the user is asked to choose again.</summary>
public enum ChoiceReason
{
    None,
    /// <summary>This device was taken off its subscription and another device used the place.</summary>
    OutOfSlots,
    /// <summary>Every place on the chosen subscription is taken by other devices: the panel refused this device.</summary>
    FreedSlot,
    Expired,
    Inactive,
    Gone,
}

/// <summary>Which subscription this device works by, and why the user is asked when the rules cannot say.</summary>
/// <param name="Subscription">Keep and Auto: the one to use (null on an account with nothing to use).
/// NeedsPicker: the chosen one the reason speaks of, when the account still has it.</param>
public sealed record SubscriptionChoice(ChoiceKind Kind, AccountSubscription? Subscription, ChoiceReason Reason)
{
    /// <summary>
    /// A pending reason, or a chosen subscription that is gone, off, over or full without this
    /// device, opens the picker while the account has a usable subscription; without one the main
    /// screen shows what is wrong. Nothing chosen yet: the only subscription that can be chosen is
    /// taken by itself, several (or only full ones) go to the picker.
    /// </summary>
    public static SubscriptionChoice Decide(AccountSnapshot snapshot, string? chosenId, ChoiceReason pendingReason)
    {
        var chosen = snapshot.Find(chosenId);
        var reason = pendingReason;
        if (reason == ChoiceReason.None && chosenId is null)
        {
            var choosable = snapshot.Subscriptions.Where(s => s.CanChoose).Take(2).ToList();
            if (choosable.Count == 1)
                return new(ChoiceKind.Auto, choosable[0], ChoiceReason.None);
        }
        else if (reason == ChoiceReason.None)
        {
            reason = chosen switch
            {
                null => ChoiceReason.Gone,
                { Active: false } => ChoiceReason.Inactive,
                { Expired: true } => ChoiceReason.Expired,
                { IsFull: true } => ChoiceReason.FreedSlot,
                _ => ChoiceReason.None,
            };
            if (reason == ChoiceReason.None)
                return new(ChoiceKind.Keep, chosen, reason);
        }

        return snapshot.Subscriptions.Any(s => s.IsUsable)
            ? new(ChoiceKind.NeedsPicker, chosen, reason)
            : new(ChoiceKind.Keep, chosen, ChoiceReason.None);
    }

    /// <summary>
    /// This device's place on the chosen subscription as the site lists it. Listed: the site counts
    /// this device there (where it gives no device list, what was known stands). Dropped: the
    /// device was counted before and the live subscription's list no longer has it.
    /// </summary>
    public static (bool Listed, bool Dropped) Seat(AccountSubscription? subscription, bool deviceConfirmed) => subscription switch
    {
        null => (false, false),
        { Devices: null } => (deviceConfirmed, false),
        { Devices.ThisDevice: true } => (true, false),
        _ => (false, deviceConfirmed && subscription.IsUsable),
    };
}
