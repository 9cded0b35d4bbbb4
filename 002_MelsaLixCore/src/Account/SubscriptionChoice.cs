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
    /// <summary>The panel refused this device: every place was taken.</summary>
    FreedSlot,
    Expired,
    Inactive,
    Gone,
}
