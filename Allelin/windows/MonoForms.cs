// Mono's Windows Forms is the .NET Framework 4.6 surface: it lacks the per-monitor DPI members of
// 4.7 and the UI Automation notifications of 4.7.1, which the Windows files call. The program
// builds against Mono's assembly (see the project), and these stand in for those members. Mono's
// forms draw at 96 DPI and never change it, so logical units are device units, no DPI change is
// ever raised, and no automation client is told anything.
global using static Allelin.MonoForms;

namespace System.Windows.Forms
{
    public delegate void DpiChangedEventHandler(object sender, DpiChangedEventArgs e);

    public class DpiChangedEventArgs : System.ComponentModel.CancelEventArgs
    {
        public int DeviceDpiNew { get; } = Allelin.MonoForms.DeviceDpi;
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { PerMonitorV2 }
}

namespace System.Windows.Forms.Automation
{
    public enum AutomationNotificationKind { Other }

    public enum AutomationNotificationProcessing { MostRecent }
}

namespace Allelin
{
    using System.Windows.Forms.Automation;

    static class MonoForms
    {
        /// <summary>The DPI Mono's forms draw at.</summary>
        public static int DeviceDpi => 96;

        public static int LogicalToDeviceUnits(int value) => value;

        /// <summary>Mono's forms never change DPI, so no handler is kept (WelcomeForm's
        /// OnDpiChanged is never called either).</summary>
        public static event DpiChangedEventHandler DpiChanged
        {
            add { }
            remove { }
        }

        extension(Control control)
        {
            public int DeviceDpi => MonoForms.DeviceDpi;
            public int LogicalToDeviceUnits(int value) => value;
        }

        extension(Application)
        {
            /// <summary>Mono's forms have one DPI mode; nothing to set.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(TextBox box)
        {
            /// <summary>Kept for the code that reads it back; Mono's text box draws no cue text.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? "");
                }
            }
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FolderBrowserDialog, string> StartFolders = new();

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>Mono's folder dialog shows its description in the window; the title is fixed.</summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }

            /// <summary>.NET's folder to start in, given to Mono's dialog as its selected path.</summary>
            public string InitialDirectory
            {
                get => StartFolders.TryGetValue(dialog, out var folder) ? folder : "";
                set
                {
                    StartFolders.Remove(dialog);
                    StartFolders.Add(dialog, value ?? "");
                    if (string.IsNullOrEmpty(dialog.SelectedPath)) dialog.SelectedPath = value ?? "";
                }
            }
        }

        extension(Icon)
        {
            /// <summary>.NET 8's sized icon from a file: Mono has one associated icon per file.</summary>
            public static Icon? ExtractIcon(string path, int id, int size) =>
                Icon.ExtractAssociatedIcon(path) is { } icon ? new Icon(icon, size, size) : null;
        }

        extension(AccessibleObject accessible)
        {
            /// <summary>Mono has no UI Automation, so nothing hears the notification.</summary>
            public bool RaiseAutomationNotification(AutomationNotificationKind kind,
                AutomationNotificationProcessing processing, string text) => false;
        }
    }
}
