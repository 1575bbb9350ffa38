using System.Reflection;
using System.Windows.Forms;
using Allelin;

namespace Allelin.Windows.Tests.Forms;

/// <summary>Drives a form as a user would: finds its controls by their spoken name or text,
/// lets the message loop run, and acts once a modal dialog is up.</summary>
internal static class FormDriver
{
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static IEnumerable<T> All<T>(Control root) => All(root).OfType<T>();

    /// <summary>The control spoken by <paramref name="name"/>, or showing it as its text.</summary>
    public static T Named<T>(Control root, string name) where T : Control =>
        All<T>(root).First(c => c.AccessibleName == name || c.Text == name);

    /// <summary>Runs the message loop until <paramref name="done"/> holds, or for the time given.</summary>
    public static void Pump(Func<bool>? done = null, int ms = 2000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end && !(done?.Invoke() ?? false))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs <paramref name="act"/> once a visible form that <paramref name="which"/> picks is
    /// up; a modal dialog's own loop runs the check. Disposing the watch stops it.</summary>
    public static IDisposable Upon(Func<Form, bool> which, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && which(f)) is not { } form) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
        return timer;
    }

    /// <summary>Asks with <paramref name="ask"/>, acting on its <typeparamref name="TForm"/> once that is up.</summary>
    public static T WithDialog<T, TForm>(Func<T> ask, Action<TForm> act) where TForm : Form
    {
        using var watch = Upon(f => f is TForm, f => act((TForm)f));
        return ask();
    }

    public static void Accept(Form dialog) => ((IButtonControl)dialog.AcceptButton).PerformClick();

    /// <summary>Calls the control's protected event method <paramref name="method"/> (OnKeyDown…) with <paramref name="e"/>.</summary>
    public static void Raise(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [e]);

    /// <summary>Keeps the settings in a new folder under the temporary one, named from <paramref name="name"/>.</summary>
    public static void FreshSettings(string name)
    {
        var folder = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        AppSettings.UseFolderForTests(folder);
    }

    /// <summary>Closes the window; what its close threw (Windows Forms hands it to ThreadException).</summary>
    public static List<Exception> Close(MainForm window)
    {
        var thrown = new List<Exception>();
        void Note(object _, System.Threading.ThreadExceptionEventArgs e) => thrown.Add(e.Exception);
        Application.ThreadException += Note;
        try { window.Close(); }
        finally { Application.ThreadException -= Note; }
        return thrown;
    }

    /// <summary>Should a question go unanswered, every window but <paramref name="keep"/> is closed
    /// after the time given, rather than the run left waiting.</summary>
    public static IDisposable Deadline(Form keep, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        return Upon(_ => DateTime.UtcNow > end, _ =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != keep).Reverse().ToList()) form.Close();
        });
    }
}
