using System.Text;

namespace MelsaLix.Core.Links;

/// <summary>
/// Text that share links and subscription pages carry in base64.
/// </summary>
public static class Base64Text
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Decodes standard or URL-safe base64, padded or not, with line breaks allowed. Only text is
    /// accepted: bytes that are not UTF-8, or that hold control characters other than line breaks
    /// and tabs, are refused.
    /// </summary>
    public static bool TryDecode(string text, out string decoded)
    {
        decoded = "";
        var raw = text.Trim().Replace("\r", "").Replace("\n", "").Replace('-', '+').Replace('_', '/').TrimEnd('=');
        if (raw.Length == 0 || raw.Length % 4 == 1) return false;
        raw = raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '=');
        try
        {
            var result = StrictUtf8.GetString(Convert.FromBase64String(raw));
            if (result.Any(c => char.IsControl(c) && c is not ('\r' or '\n' or '\t'))) return false;
            decoded = result;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
