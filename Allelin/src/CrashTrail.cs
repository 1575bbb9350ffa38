using System.Globalization;

namespace Allelin;

/// <summary>The last things done (a menu command, a tool, a view's restart), for a crash file.</summary>
internal sealed class CrashTrail(int kept)
{
    private readonly Queue<string> _entries = new();

    public void Record(string kind, string name, string? detail = null)
    {
        var line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.UtcNow:HH:mm:ss} {kind} {name}{(detail is null ? "" : " " + detail)}");
        lock (_entries)
        {
            _entries.Enqueue(line);
            while (_entries.Count > kept) _entries.Dequeue();
        }
    }

    public IReadOnlyList<string> Entries
    {
        get { lock (_entries) return _entries.ToList(); }
    }
}
