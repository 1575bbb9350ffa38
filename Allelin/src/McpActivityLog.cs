using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What AI programs asked Allelin to do, one JSON line per request in the activity file (written by the
/// assistants' host), newest last; the activity window reads the newest back and reloads when the file
/// changes, from this process or from a background one.
/// </summary>
internal sealed class McpActivityLog : IDisposable
{
    readonly string _file;
    readonly object _gate = new();
    FileSystemWatcher? _watcher;

    public McpActivityLog(string file) => _file = file;

    event Action? _changed;

    /// <summary>Raised on any thread when the file changed; the first subscriber starts watching it.</summary>
    public event Action? Changed
    {
        add { _changed += value; Watch(); }
        remove { _changed -= value; }
    }

    void Watch()
    {
        lock (_gate)
        {
            if (_watcher != null || Path.GetDirectoryName(Path.GetFullPath(_file)) is not { } folder) return;
            try
            {
                Directory.CreateDirectory(folder);
                _watcher = new FileSystemWatcher(folder, Path.GetFileName(_file)) { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName };
                _watcher.Changed += (_, _) => _changed?.Invoke();
                _watcher.Created += (_, _) => _changed?.Invoke();
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { _watcher = null; }
        }
    }

    /// <summary>The newest <paramref name="count"/> entries, newest first; unreadable lines are skipped.</summary>
    public IReadOnlyList<McpActivityEntry> Read(int count)
    {
        string[] lines;
        lock (_gate)
        {
            try { lines = File.Exists(_file) ? File.ReadAllLines(_file) : []; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
        }
        var entries = new List<McpActivityEntry>();
        for (var i = lines.Length - 1; i >= 0 && entries.Count < count; i--)
        {
            try
            {
                if (JsonNode.Parse(lines[i]) is JsonObject o && McpActivityEntry.FromJson(o) is { } entry) entries.Add(entry);
            }
            catch (JsonException) { }
        }
        return entries;
    }

    public void Dispose()
    {
        lock (_gate) { _watcher?.Dispose(); _watcher = null; }
    }
}
