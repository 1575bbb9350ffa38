using System;
using System.Linq;
using System.Threading.Tasks;
using GLib;
using Gtk;

namespace Allelin;

/// <summary>The prompt behind Enter an Authenticator Code's sheet.</summary>
internal static class AuthenticatorCodePrompt
{
    /// <summary>The code the user told, or null on Cancel or closing the window.</summary>
    public static async Task<string?> AskAsync(Window parent, CodeRequest request)
    {
        var body = request.Text + (request.FileLine is { } line ? "\n" + line : "");
        var entry = Entry.New();
        // Allows six digits plus one separator, as in "123 456"; Digits strips everything else.
        entry.MaxLength = 7;
        entry.InputPurpose = InputPurpose.Digits;
        entry.ActivatesDefault = true;
        FormGrid.FixWidth(entry, FormStyle.Sheet.Short);
        A11y.Label(entry, "Authenticator code");
        var ask = FormSheet.AskAsync(parent, "Authenticator Code", body, entry, "Sign", "Cancel",
            sign =>
            {
                // Starts disabled because the entry is empty; enabled only at exactly six digits.
                sign.Sensitive = false;
                entry.OnChanged += (_, _) => sign.Sensitive = Digits(entry.GetText()).Length == 6;
            });
        entry.GrabFocus();
        return await ask ? Digits(entry.GetText()) : null;
    }

    /// <summary>Shows the prompt from the account's worker thread: asks the window, then waits for the
    /// answer to it. Null on no window, or when the user cancels.</summary>
    public static string? AskFromWorker(Func<Window?> parent, CodeRequest request)
    {
        var reply = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        GLib.Functions.IdleAdd(0, () =>
        {
            // The window is looked up when the callback runs, not when the worker asks.
            if (parent() is not { } window) reply.TrySetResult(null);
            else AskAsync(window, request).ContinueWith(t => reply.TrySetResult(t.IsCompletedSuccessfully ? t.Result : null),
                TaskScheduler.Default);
            // false removes the idle source, so the prompt is shown once.
            return false;
        });
        return reply.Task.GetAwaiter().GetResult();
    }

    internal static string Digits(string s) => new([.. s.Where(char.IsDigit)]);
}
