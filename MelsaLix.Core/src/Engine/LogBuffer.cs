namespace MelsaLix.Core.Engine;

/// <summary>
/// The last lines of the core's output and the program's own notes on the session. Holds at most
/// the given number of lines; older ones fall out. Safe to add to from any thread.
/// </summary>
public sealed class LogBuffer
{
    private static readonly string[] ErrorMarks = ["error", "failed", "fatal", "panic"];

    private readonly int _capacity;
    private readonly Queue<string> _lines = new();
    private long _written;

    public LogBuffer(int capacity) => _capacity = capacity;

    /// <summary>How many lines were ever added: a position for <see cref="Since"/>.</summary>
    public long Written
    {
        get { lock (_lines) return _written; }
    }

    public void Add(string line)
    {
        lock (_lines)
        {
            _lines.Enqueue(line);
            _written++;
            if (_lines.Count > _capacity) _lines.Dequeue();
        }
    }

    /// <summary>Lines added after the given position that are still held.</summary>
    public IReadOnlyList<string> Since(long position)
    {
        lock (_lines)
        {
            var count = (int)Math.Min(_lines.Count, Math.Max(0, _written - position));
            return _lines.Skip(_lines.Count - count).ToList();
        }
    }

    /// <summary>The last <paramref name="count"/> lines, oldest first.</summary>
    public IReadOnlyList<string> Snapshot(int count)
    {
        lock (_lines)
            return _lines.Skip(Math.Max(0, _lines.Count - count)).ToList();
    }

    /// <summary>
    /// The newest line that reads as an error, else the newest line: the short reason shown to the
    /// user.
    /// </summary>
    public string LastError()
    {
        var lines = Snapshot(_capacity);
        return lines.LastOrDefault(line => ErrorMarks.Any(mark => line.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0))
            ?? lines.LastOrDefault()
            ?? "ядро ничего не сообщило";
    }
}
