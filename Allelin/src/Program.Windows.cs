/*
 * Starts the Windows build: it reads command-line switches, serves the console-only runs, and
 * either forwards files to a running instance or claims the single-instance pipe. After setting up
 * WinForms, it registers the Open With entry for PDFs and builds the MultiWindowContext. It then
 * chooses the files to open from the arguments, the saved session or a file dialog, with the
 * welcome window as another start. MakeOpenDialog is shared with the context's file chooser.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Allelin;

static class Program
{
    public const string AppName = "Allelin PDF";
    public const string DataFolderName = "Allelin";
    public const string ProgId = "Allelin.pdf";
    const string LegacyProgId = "ElvaNor.Allelin";
    /// <summary>
    /// -1 is ASFW_ANY, letting any process take the foreground.
    /// </summary>
    const int AsfwAny = -1;
    /// <summary>
    /// -1 attaches to the console of the parent process.
    /// </summary>
    const int AttachParentProcess = -1;

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int dwProcessId);

    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    static extern bool AttachConsoleNative(int dwProcessId);

    // Under Mono there is no kernel32: the output already goes to the launching shell.
    static bool AttachConsole(int dwProcessId)
    {
        // Returns false where kernel32 or the entry point is absent, so callers go on without a
        // console.
        try { return AttachConsoleNative(dwProcessId); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return false; }
    }

    /// <summary>The debug switch, on when ALLELIN_DEBUG is "1".</summary>
    public static readonly bool Debug = Environment.GetEnvironmentVariable("ALLELIN_DEBUG") == "1";

    /// <summary>True when the run is an <c>--axdump</c> dev run.</summary>
    public static bool AxDump { get; private set; }

    /// <summary>True when the args ask for a dev or console run.</summary>
    public static bool Headless { get; private set; }

    [STAThread]
    static void Main(string[] args)
    {
        SignatureVault.Provider = new DpapiSignatureKey(
            Path.Combine(AppSettings.AppDataFolder, "signatures.key"));
        bool welcome = Array.Exists(args, a => a == "--welcome");
        // --welcome opens no files and marks the run as a development run.
        if (welcome) RecentsStore.DevelopmentRun = true;
        bool shortcutsMarkdown = Array.Exists(args, a => a == "--shortcuts-md");
        AxDump = Array.Exists(args, a => a == "--axdump");
        bool headless = shortcutsMarkdown || AxDump
                        || welcome || Array.Exists(args, a => a == "--qa-grid");
        Headless = headless;
        // The console runs attach to the parent's console so their output reaches the shell that
        // launched them.
        if (shortcutsMarkdown || AxDump) AttachConsole(AttachParentProcess);

        if (Array.Exists(args, a => a == "--qa-grid"))
        {
            AttachConsole(AttachParentProcess);
            Console.WriteLine("[qa-grid] " + FormGridStyle.Pane.QaDescription);
            Console.WriteLine("[qa-grid] " + FormGridStyle.Sheet.QaDescription);
            return;
        }

        if (Array.Exists(args, a => a == "--version"))
        {
            AttachConsole(AttachParentProcess);
            Console.WriteLine(UpdateFeed.VersionLine(Updater.CurrentVersion));
            return;
        }

        // A second launch while one is already running forwards its files to
        // that process instead of opening a separate window.
        var files = welcome
            ? new List<string>()
            : args.Where(File.Exists).Select(Path.GetFullPath).ToList();

        using SingleInstance? listener =
            shortcutsMarkdown || AxDump ? null : SingleInstance.Claim();
        // A null listener means the pipe could not be claimed; the files are forwarded, and this
        // launch continues as a full instance only if forwarding fails.
        if (listener == null && !shortcutsMarkdown && !AxDump)
        {
            // Lets the running instance bring its window forward when it gets the files.
            AllowSetForegroundWindow(AsfwAny);
            if (SingleInstance.Forward(SingleInstance.PipeName, files)) return;
        }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (Edition.IsPro) ProfileLaunch.Run();
        Chrome.Update(MainForm.IsDarkTheme);
        try
        {
            // Registration errors are swallowed so they never block startup.
            RegisterOpenWithCurrentUser();
        }
        catch
        {
        }

        // Must come before the context is built, since its _ui field captures the current
        // synchronization context.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var context = new MultiWindowContext();
        if (shortcutsMarkdown)
        {
            using var window = new MainForm(context, null);
            Console.Out.Write(window.ShortcutsMarkdown(Console.Error));
            Console.Out.Flush();
            return;
        }

        if (listener != null)
        {
            // The handler is attached before listening starts, and the context posts each list to
            // the UI thread.
            listener.Received += context.OpenForwarded;
            listener.Listen(SingleInstance.PipeName);
        }

        // The saved session is reopened only when the launch named no files, and only its files
        // that still exist.
        if (files.Count == 0 && AppSettings.ReopenDocuments && !welcome)
            files.AddRange(AppSettings.SessionFiles.Where(File.Exists));
        if (!welcome) AutosaveLaunch.AddPending(files);

        bool showWelcome = welcome || (files.Count == 0 && WelcomeText.ShowWelcomeAtLaunch(false, AppSettings.ShowWelcomeAtLaunch));
        // With nothing to open and no welcome window, a file dialog asks; a cancel leaves the list
        // empty and Start decides whether to stay.
        if (files.Count == 0 && !showWelcome) files.AddRange(context.AskForFiles());

        foreach (string file in files) context.OpenWindow(file);
        if (showWelcome) context.ShowWelcome();
        // False means a non-Pro edition with nothing open, so the loop is never entered.
        if (!context.Start()) return;
        Application.Run(context);
    }

    public static OpenFileDialog MakeOpenDialog() => new()
    {
        Title = "Open Drawing",
        Multiselect = true,
        Filter = "PDF drawings (*.pdf)|*.pdf|All files (*.*)|*.*",
    };

    /// <summary>Offers this program in the current user's Open With list for
    /// PDFs, refreshing the legacy registration only where it already exists.</summary>
    static void RegisterOpenWithCurrentUser()
    {
        string exe = Environment.ProcessPath ?? Application.ExecutablePath;
        using RegistryKey classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");
        foreach (string progId in new[] { ProgId, LegacyProgId })
        {
            // LegacyProgId is refreshed only if its key already exists and is never created here.
            if (progId == LegacyProgId)
            {
                using RegistryKey? existing = classes.OpenSubKey(progId);
                if (existing == null) continue;
            }
            using RegistryKey key = classes.CreateSubKey(progId);
            key.SetValue("", "PDF Drawing");
            using RegistryKey icon = key.CreateSubKey("DefaultIcon");
            icon.SetValue("", "\"" + exe + "\",0");
            using RegistryKey command = key.CreateSubKey(@"shell\open\command");
            // %1 passes the chosen file as a quoted argument, which Main reads back from args.
            command.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        using RegistryKey openWith = classes.CreateSubKey(@".pdf\OpenWithProgids");
        openWith.SetValue(ProgId, "", RegistryValueKind.String);
        // false makes the delete quiet when the value is absent.
        openWith.DeleteValue(LegacyProgId, false);
    }

}
