using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Makes the print copy: asks the page to export for print, and waits for the copy to land through
/// the document scheme (<see cref="OnCopy"/>) or its failure (<see cref="OnFailed"/>). Each copy is
/// moved aside at once, so the next print can't overwrite one still printing.
/// </summary>
internal sealed class PrintComposer(Func<JsonObject, Task<PageCallResult>> page)
{
    /// <summary>How long the copy may take to arrive after the page has answered.</summary>
    public static readonly TimeSpan Landing = TimeSpan.FromSeconds(60);

    TaskCompletionSource<PrintComposed>? _waiting;

    public async Task<PrintComposed> ComposeAsync(JsonObject options)
    {
        var waiting = _waiting = new TaskCompletionSource<PrintComposed>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var call = await page(options);
            if (!call.Ok) waiting.TrySetResult(PrintComposed.Failed(call.Error));
            return await waiting.Task.WaitAsync(Landing);
        }
        catch (TimeoutException) { return PrintComposed.Failed("The print copy didn't arrive."); }
        finally { if (ReferenceEquals(_waiting, waiting)) _waiting = null; }
    }

    /// <summary>A print copy written: taken when a compose waits for it.</summary>
    public bool OnCopy(string path)
    {
        if (_waiting is not { } waiting) return false;
        waiting.TrySetResult(PrintComposed.Done(MoveAside(path)));
        return true;
    }

    /// <summary>A print copy that couldn't be written: the waiting compose fails with the reason.</summary>
    public bool OnFailed(string reason)
    {
        if (_waiting is not { } waiting) return false;
        waiting.TrySetResult(PrintComposed.Failed(reason.Length > 0 ? reason : "The drawing view couldn't make the print copy."));
        return true;
    }

    /// <summary>The copy moved to a file of its own in the temporary folder.</summary>
    public static string MoveAside(string path)
    {
        var aside = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"allelin-print-{Guid.NewGuid():N}.pdf");
        try { File.Move(path, aside); return aside; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return path; }
    }

    /// <summary>Removes a print copy; a missing one, or one still held, is left.</summary>
    public static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
