using System.Collections.Generic;
using System.Text;

namespace MelsaLix.App.Services;

/// <summary>
/// Emoji in server and subscription names: the leading one, flags and their country codes, and
/// text cut into plain and emoji parts. A sequence holds its modifiers, variation selectors,
/// keycaps, tags and zero-width-joined parts, and two regional indicators make one flag.
/// </summary>
public static class Emoji
{
    private const int RegionalA = 0x1F1E6, RegionalZ = 0x1F1FF, BlackFlag = 0x1F3F4;

    /// <summary>The emoji a name starts with, if any, and the rest trimmed: "🇩🇪 Германия" gives ("🇩🇪", "Германия").</summary>
    public static (string? Emoji, string Remainder) TakeLeading(string name)
    {
        var text = name.TrimStart();
        int length = SequenceAt(text, 0);
        return length == 0 ? (null, name.Trim()) : (text.Substring(0, length), text.Substring(length).Trim());
    }

    /// <summary>A country flag: two regional indicators, or a black flag with tags (England, Scotland).</summary>
    public static bool IsFlag(string emoji)
    {
        int first = CodePointAt(emoji, 0);
        return IsRegional(first) ? IsRegionalPair(emoji) : first == BlackFlag && emoji.Length > 2;
    }

    /// <summary>The two letters a regional-indicator flag spells ("🇩🇪" gives "DE"); null for anything else.</summary>
    public static string? CountryCode(string emoji)
    {
        if (!IsRegionalPair(emoji)) return null;
        return new string(new[] { (char)('A' + CodePointAt(emoji, 0) - RegionalA), (char)('A' + CodePointAt(emoji, 2) - RegionalA) });
    }

    /// <summary>The text in order, as plain runs and single emoji sequences.</summary>
    public static IReadOnlyList<(string Text, bool Emoji)> Split(string text)
    {
        var parts = new List<(string Text, bool Emoji)>();
        var plain = new StringBuilder();
        for (int i = 0; i < text.Length;)
        {
            int length = SequenceAt(text, i);
            if (length == 0)
            {
                plain.Append(text[i++]);
                continue;
            }
            if (plain.Length > 0) parts.Add((plain.ToString(), false));
            plain.Clear();
            parts.Add((text.Substring(i, length), true));
            i += length;
        }
        if (plain.Length > 0) parts.Add((plain.ToString(), false));
        return parts;
    }

    /// <summary>How many chars the emoji sequence at <paramref name="start"/> takes; 0 when none starts there.</summary>
    private static int SequenceAt(string text, int start)
    {
        if (start >= text.Length) return 0;
        int first = CodePointAt(text, start);
        if (!IsPictographic(first)) return 0;
        int i = start + Width(first);
        if (IsRegional(first))
            return i < text.Length && IsRegional(CodePointAt(text, i)) ? i + 2 - start : i - start;
        while (i < text.Length)
        {
            int next = CodePointAt(text, i);
            if (next is 0xFE0F or 0x20E3 || next is >= 0x1F3FB and <= 0x1F3FF || next is >= 0xE0020 and <= 0xE007F)
                i += Width(next);
            else if (next == 0x200D && i + 1 < text.Length && IsPictographic(CodePointAt(text, i + 1)))
                i += 1 + Width(CodePointAt(text, i + 1));
            else break;
        }
        return i - start;
    }

    /// <summary>The blocks emoji come from: symbols and pictographs, dingbats, technical and arrows-and-shapes.</summary>
    private static bool IsPictographic(int c) =>
        c is >= 0x1F000 and <= 0x1FAFF or >= 0x2600 and <= 0x27BF or >= 0x2300 and <= 0x23FF
            or >= 0x2B00 and <= 0x2BFF or 0x00A9 or 0x00AE or 0x203C or 0x2049 or 0x2122 or 0x2139 or 0x3030 or 0x303D;

    private static bool IsRegional(int c) => c is >= RegionalA and <= RegionalZ;

    /// <summary>Exactly two regional indicators: a country flag.</summary>
    private static bool IsRegionalPair(string emoji) =>
        emoji.Length == 4 && IsRegional(CodePointAt(emoji, 0)) && IsRegional(CodePointAt(emoji, 2));

    private static int Width(int c) => c > 0xFFFF ? 2 : 1;

    /// <summary>The code point at <paramref name="i"/>; a lone surrogate stands for itself.</summary>
    private static int CodePointAt(string text, int i) =>
        char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
}
