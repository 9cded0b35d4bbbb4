using System.Text;

namespace MelsaLix.Core;

/// <summary>
/// Appends failures to MELSALIX.log beside the program, for support to read.
/// </summary>
public static class ErrorLog
{
    private static readonly object Gate = new();

    public static string Path => System.IO.Path.Combine(Brand.AppDirectory, "MELSALIX.log");

    /// <summary>
    /// Writes the message, the exception and the given log lines under one time stamp. A log that
    /// cannot be written is skipped: logging never fails the caller.
    /// </summary>
    public static void Write(string message, Exception? exception = null, IEnumerable<string>? lines = null)
    {
        var text = new StringBuilder();
        text.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz")).Append("  ").AppendLine(message);
        if (exception is not null)
            text.AppendLine(exception.ToString());
        foreach (var line in lines ?? [])
            text.Append("    ").AppendLine(line);
        try
        {
            lock (Gate)
                File.AppendAllText(Path, text.ToString(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
