using System.Globalization;
using System.Text;

namespace Allelin;

/// <summary>
/// The crash hook and the app log. An exception nothing caught is written to
/// <c>crash-&lt;time&gt;.txt</c> in the crash folder with the program's version, edition, platform and
/// system, the open documents (named, counted, never their contents), and the trail of the last
/// commands and page messages. Errors the program survives go to <c>app.log</c> beside them, the
/// lines a bug report carries.
/// </summary>
internal static class CrashLog
{
    /// <summary>How many trail entries and page messages are kept.</summary>
    private const int Kept = 50;
    /// <summary>How many lines app.log keeps (and a bug report takes).</summary>
    private const int LogLines = 200;

    private static readonly object Gate = new();
    private static string? _folder;
    private static Func<(string Version, string Edition, string Platform, string System)>? _describe;
    private static readonly Dictionary<object, Func<string>> Documents = new(ReferenceEqualityComparer.Instance);
    private static readonly Queue<string> PageMessages = new();

    /// <summary>Hears every exception recorded here (true for a crash); Telemetry's anonymous reports.</summary>
    public static Action<Exception, bool>? Reported { get; set; }

    /// <summary>The last commands, tools and views, newest last.</summary>
    public static readonly CrashTrail Trail = new(Kept);

    /// <summary>Hooks unhandled exceptions; a crash file goes to <paramref name="folder"/>.</summary>
    public static void Install(string folder, Func<(string Version, string Edition, string Platform, string System)> describe)
    {
        (_folder, _describe) = (folder, describe);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrash(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => RecordError("unobserved task", e.Exception);
    }

    /// <summary>A window's document for the crash file; null takes it off.</summary>
    public static void SetDocument(object owner, Func<string>? describe)
    {
        lock (Gate)
        {
            if (describe is null) Documents.Remove(owner);
            else Documents[owner] = describe;
        }
    }

    /// <summary>"A-101.pdf, 12 sheets, 40 markups, unsaved changes" — the name only, never the path.</summary>
    public static string DescribeDocument(string? path, int sheets, int markups, bool dirty) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{(path is null ? "Untitled" : System.IO.Path.GetFileName(path))}, {sheets} sheets, {markups} markups{(dirty ? ", unsaved changes" : "")}");

    public static void NotePageMessage(string type)
    {
        lock (Gate)
        {
            PageMessages.Enqueue(type);
            while (PageMessages.Count > Kept) PageMessages.Dequeue();
        }
    }

    /// <summary>A line the page logged.</summary>
    public static void NotePageLog(string text) => Append("page", text);

    public static void RecordError(string where, Exception e)
    {
        Append(where, e.GetType().Name + ": " + e.Message);
        Reported?.Invoke(e, false);
    }

    public static void RecordError(string where, string message) => Append(where, message);

    /// <summary>The app log's lines, oldest first; none when there is no log.</summary>
    public static IReadOnlyList<string> AppLogLines(string folder)
    {
        try
        {
            var file = System.IO.Path.Combine(folder, "app.log");
            return File.Exists(file) ? File.ReadAllLines(file).TakeLast(LogLines).ToList() : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static void Append(string where, string message)
    {
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z [{where}] {message.ReplaceLineEndings(" ")}";
        if (Program.Debug) Console.Error.WriteLine(line);
        if (_folder is not { } folder) return;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(folder);
                var file = System.IO.Path.Combine(folder, "app.log");
                var lines = File.Exists(file) ? File.ReadAllLines(file).TakeLast(LogLines - 1).ToList() : [];
                lines.Add(line);
                File.WriteAllLines(file, lines);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void WriteCrash(Exception? e)
    {
        if (_folder is not { } folder) return;
        var b = new StringBuilder();
        if (_describe?.Invoke() is { } d)
            b.AppendLine($"Allelin PDF {d.Version} ({d.Edition}) on {d.Platform}: {d.System}");
        b.AppendLine($"Crashed at {DateTime.UtcNow:u}").AppendLine();
        b.AppendLine(e?.ToString() ?? "An unknown error.").AppendLine();
        lock (Gate)
        {
            b.AppendLine("== Documents");
            foreach (var describe in Documents.Values)
                try { b.AppendLine(describe()); } catch (Exception) { b.AppendLine("(unreadable)"); }
            b.AppendLine().AppendLine("== Page messages").AppendLine(string.Join(" ", PageMessages));
        }
        b.AppendLine().AppendLine("== Trail");
        foreach (var entry in Trail.Entries) b.AppendLine(entry);
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(System.IO.Path.Combine(folder, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt"), b.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (e != null) Reported?.Invoke(e, true);
    }
}
