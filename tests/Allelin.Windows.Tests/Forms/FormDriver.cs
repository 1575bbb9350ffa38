using System.Windows.Forms;

namespace Allelin.Windows.Tests.Forms;

/// <summary>Drives a form as a user would: finds its controls by their spoken name or text,
/// lets the message loop run, and acts once a modal dialog is up.</summary>
internal static class FormDriver
{
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>The control spoken by <paramref name="name"/>, or showing it as its text.</summary>
    public static T Named<T>(Control root, string name) where T : Control =>
        All(root).OfType<T>().First(c => c.AccessibleName == name || c.Text == name);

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
