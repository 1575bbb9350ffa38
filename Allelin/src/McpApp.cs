using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The AI assistants wing, inside the application.</summary>
internal static class McpApp
{
    public static McpHost? Host { get; private set; }

    /// <summary>The UI thread's context, taken when the host starts.</summary>
    public static SynchronizationContext? Ui { get; private set; }

    /// <summary>The AI assistants button's label, when assistants are connected.</summary>
    public static string? BandText => Host?.BandText;

    public static string? BandTooltip => Host?.BandTooltip;

    /// <summary>The status band's text or its state changed.</summary>
    public static event Action? BandChanged;

    public static void Start()
    {
        // Calling Start again while a host exists does nothing, so the handlers below are added
        // only once.
        if (Host != null)
        {
            return;
        }
        // Probes read no files, so they must not write the file a Allelin that
        // is running is watching, unless they are given a folder of their own.
        if ((Program.AxDump || Program.ShortcutsMarkdown)
            && Environment.GetEnvironmentVariable("ALLELIN_MCP_DIR") == null)
        {
            return;
        }

        // Captured from the thread calling Start; the hidden page posts its WebKit work to this
        // context, so Start must run on the GTK thread.
        Ui = SynchronizationContext.Current;
        McpRpc.AppVersion = Updater.CurrentVersion.ToString();
        var host = new McpHost(
            Settings, new McpWindows(), McpPaths.ForCurrentUser(), Ui)
        {
            ShowNotice = ShowFirstConnectionNotice,
            UsageEvent = Telemetry.Capture,
            UsageCount = (kind, name) => Telemetry.Count(kind, name, 1, firstUse: true)
        };
        host.BandChanged += () => BandChanged?.Invoke();
        if (!host.Start(out var disabled))
        {
            System.Console.Error.WriteLine("[mcp] not listening: " + disabled);
            if (!host.Retrying)
            {
                host.Dispose();
                return;
            }
            // A host that is retrying is kept.
        }
        // Published only after Start succeeded or is retrying, so a disposed host is never visible
        // through Host.
        Host = host;

        AppSettings.Changed += host.SettingsMayHaveChanged;
        Edition.Changed += host.SettingsMayHaveChanged;
        Standards.Changed += host.SettingsMayHaveChanged;
    }

    public static void Stop()
    {
        var host = Host;
        if (host == null)
        {
            return;
        }
        AppSettings.Changed -= host.SettingsMayHaveChanged;
        Edition.Changed -= host.SettingsMayHaveChanged;
        Standards.Changed -= host.SettingsMayHaveChanged;
        // Cleared before Dispose, so nothing reading Host reaches a host that is shutting down.
        Host = null;
        host.Dispose();
    }

    /// <summary>The one-time notice; its copy is <c>NoticeBody</c> in the host.</summary>
    private static bool ShowFirstConnectionNotice(string client)
    {
        var app = App.Current;
        var window = app.ActiveWindow ?? app.Windows.LastOrDefault();
        if (window == null)
        {
            // False reports that no notice was shown.
            return false;
        }
        // Message only: the notice explains what is already happening.
        Dialogs.InfoAsync(window.Window, McpHost.NoticeTitle(client), McpHost.NoticeBody());
        return true;
    }

    /// <summary>
    /// This executable, from wherever it was launched, resolved through a
    /// symlink: the configuration snippets an assistant is given must point
    /// at a real file.
    /// </summary>
    public static string ExecutablePath
    {
        get
        {
            var path = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Allelin");
            if (string.Equals(Path.GetFileNameWithoutExtension(path), "dotnet", StringComparison.Ordinal))
            {
                // Development's `dotnet Allelin.dll`: the apphost sits beside it.
                path = Path.Combine(AppContext.BaseDirectory, "Allelin");
            }
            try
            {
                var link = new FileInfo(path);
                // Null means the path is not a link, and the path is used as it is.
                return link.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? path;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return path;
            }
        }
    }

    /// <summary>
    /// Starts this executable in the background, detached from the caller,
    /// so the assistant can start Allelin when it needs one. Where
    /// <c>setsid</c> exists it runs in a session of its own.
    /// </summary>
    public static void LaunchForBridge()
    {
        var path = ExecutablePath;
        var setsid = new[] { "/usr/bin/setsid", "/bin/setsid" }
            .FirstOrDefault(File.Exists);
        // Arguments: $0 is "sh", $1 the executable, $2 "--mcp-background", $3 setsid. Standard
        // streams go to /dev/null, so the started process keeps none of the caller's pipes open.
        var script = setsid != null
            ? "cd \"$(dirname \"$1\")\" 2>/dev/null; exec \"$3\" -f \"$1\" \"$2\" </dev/null >/dev/null 2>&1"
            : "cd \"$(dirname \"$1\")\" 2>/dev/null; nohup \"$1\" \"$2\" </dev/null >/dev/null 2>&1 &";
        var startInfo = new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(path) ?? "/"
        };
        // "sh" fills $0, so the script's $1 is the executable path.
        foreach (var argument in new[] { "-c", script, "sh", path, "--mcp-background" })
        {
            startInfo.ArgumentList.Add(argument);
        }
        // Appended last as $3; the nohup script never reads it.
        if (setsid != null) { startInfo.ArgumentList.Add(setsid); }
        // Not waited for; the shell returns once the child is started.
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>Shows the request log in a window owned by the one Allelin has open.</summary>
    public static void ShowActivity(Gtk.Window owner) =>
        McpActivityWindow.ShowShared(owner, Host?.Activity ?? new McpActivityLog(McpPaths.ForCurrentUser().ActivityFile));

    /// <summary>The assistants' Settings answers, read fresh for each answer.</summary>
    public static McpSettingsView Settings { get; } = new();
}
