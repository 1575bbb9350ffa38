using System.Linq;
using System.Runtime.InteropServices;
using Adw;
using Gtk;
using WebKit;

namespace Allelin
{
    /// <summary>The Linux entry point: parses the launch flags, installs the crash hook and the
    /// shared signature key, then lets GTK own the process.</summary>
    internal static class Program
    {
        /// <summary>The app's name wherever it's shown: the caption, the window and Help titles,
        /// the process display name.</summary>
        public const string AppName = "Allelin PDF";

        /// <summary>The application ID the desktop's per-app settings attach to.</summary>
        public const string AppId = "com.eldenor.Allelin";

        /// <summary>--welcome: force the first-run welcome sequence.</summary>
        public static bool WelcomeAtLaunch { get; private set; }

        /// <summary>--axdump: a one-shot accessibility diagnostic run.</summary>
        public static bool AxDump { get; private set; }

        /// <summary>Set by --tour or by any other flag but --mcp-background: a diagnostic
        /// launch rather than a normal one.</summary>
        public static bool DevelopmentRun { get; private set; }

        /// <summary>--shortcuts-md: print every shortcut as markdown and exit.</summary>
        public static bool ShortcutsMarkdown { get; private set; }

        /// <summary>--mcp-background: the launch was made by the desktop bridge in the
        /// background.</summary>
        public static bool McpBackground { get; private set; }

        /// <summary>--tour: open the file named after it as the guided walkthrough.</summary>
        public static bool Tour { get; private set; }

        /// <summary>--tour's file.</summary>
        public static string? TourFile { get; private set; }

        private static int Main(string[] args)
        {
            // Answered before the crash hook, the signature key or GTK are set up.
            if (args.Contains("--version"))
            {
                Console.WriteLine(UpdateFeed.VersionLine(Updater.CurrentVersion));
                return 0;
            }

            // These modes return before the crash hook and GTK are set up.
            if (CloudSignDev.Requested(args))
                return CloudSignDev.Run(args, Console.Error);

            if (McpBridge.Requested(args))
                return McpBridge.Run(McpPaths.ForCurrentUser(), McpApp.LaunchForBridge);

            // The crash hook: version, edition, platform and OS for every report.
            CrashLog.Install(MainWindow.CrashFolder, () =>
                (Updater.CurrentVersion.ToString(),
                 Edition.IsPro ? "editing" : "view only", "linux",
                 RuntimeInformation.OSDescription.Trim() + " · " + RuntimeInformation.OSArchitecture.ToString()));
            // A throwing GTK callback is recorded instead of taking the process down.
            GLib.UnhandledException.SetHandler(e => CrashLog.RecordError("GTK callback", e));

            // The shared signature key's Linux provider, before any signature is verified.
            SignatureVault.Provider = new LinuxSignatureKey();

            if (args.Contains("--welcome"))
            {
                WelcomeAtLaunch = true;
                // This is removed before the scan below, so --welcome alone does not count as a
                // development run.
                args = args.Where(a => a != "--welcome").ToArray();
            }
            if (TourLaunch.Requested(args))
            {
                Tour = true;
                TourFile = TourLaunch.File(args);
                // Both tokens off the forwarded list.
                args = args.Where(a => a != "--tour" && a != TourFile).ToArray();
                DevelopmentRun = true;
            }
            // Any remaining double-dash argument counts, unknown ones included. Only
            // --mcp-background is exempt.
            DevelopmentRun |= args.Any(a => a.StartsWith("--", StringComparison.Ordinal)
                && a != "--mcp-background");
            AxDump = args.Contains("--axdump");
            ShortcutsMarkdown = args.Contains("--shortcuts-md");
            McpBackground = args.Contains("--mcp-background");
            // These are flags of the binary, not documents: left in, GApplication would try to
            // open a file of that name.
            args = args.Where(a => a != "--axdump" && a != "--shortcuts-md" && a != "--mcp-background").ToArray();
            // This follows --welcome alone, not DevelopmentRun.
            RecentsStore.DevelopmentRun = WelcomeAtLaunch;

            // Before anything reads or writes the data directory.
            ChromeMigration.Migrate(null);

            // Both modules are initialized before App is constructed.
            Adw.Module.Initialize();
            WebKit.Module.Initialize();
            // GApplication receives only the arguments left after the flags above are stripped,
            // and its exit code becomes the process's.
            return new App().Run(args);
        }

        /// <summary>The debug switch, on when ALLELIN_DEBUG is "1".</summary>
        public static readonly bool Debug =
            Environment.GetEnvironmentVariable("ALLELIN_DEBUG") == "1";
    }
}
