namespace MelsaLix.Core.Updates;

/// <summary>The public keys that sign releases: key id → 64-byte P-256 public key (X||Y).</summary>
public static class UpdateKeys
{
    /// <summary>
    /// Empty: the public keys that sign releases are not in this source, so every update is
    /// refused. A key goes here only from the publisher; never one whose private half is at hand.
    /// </summary>
    public static IReadOnlyDictionary<int, byte[]> All { get; } = new Dictionary<int, byte[]>();
}
