using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Allelin;

/// <summary>The answer to one page call: its value, or why it failed.</summary>
sealed record PageCallResult(bool Ok, JsonElement Value, string Error)
{
    public static PageCallResult Failed(string error) => new(false, default, error);
}

/// <summary>
/// The sync page's half of the bridge, owned rather than inlined so its behavior is
/// testable without a runtime: begin a call and await the value it resolves to, complete
/// one by id with either an answer or a rejection, and reject every call still pending
/// when the page is replaced - this page will never answer those.
/// </summary>
sealed class PageCalls
{
    // The ids are the shell's: every call out of this page carries one, and its answer
    // comes back on that id.
    readonly Dictionary<int, TaskCompletionSource<PageCallResult>> _pending = new();
    /// <summary>
    /// Ids start at 1, because _next is pre-incremented from 0.
    /// </summary>
    int _next;

    /// <summary>A call in flight, not yet answered.</summary>
    public int Pending => _pending.Count;

    /// <summary>
    /// Opens a call: the id to send with it and the task that resolves with its answer.
    /// The id is this page's alone, so concurrent calls can't answer for one another.
    /// Continuations run asynchronously, off whatever delivers the answer.
    /// </summary>
    public (int Id, Task<PageCallResult> Result) Begin()
    {
        int id = ++_next;
        // Asynchronous continuations keep an awaiting caller from running inline inside Complete
        // or FailAll, while the dictionary is being changed.
        var pending = new TaskCompletionSource<PageCallResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = pending;

        return (id, pending.Task);
    }

    /// <summary>
    /// Answers the call a page message names. Returns false when no pending call has
    /// the message's id.
    /// </summary>
    public bool Complete(JsonElement m)
    {
        int id = PageMessage.Int(m, "id");
        // The call is removed before it is answered, so a repeated message with the same id
        // returns false instead of answering twice.
        if (!_pending.Remove(id, out var pending))
            return false;

        if (!PageMessage.Bool(m, "ok"))
        {
            string error = PageMessage.Str(m, "error");
            // A failure always carries text: an empty error from the page gets the generic
            // message.
            pending.TrySetResult(PageCallResult.Failed(
                error.Length > 0 ? error : "The drawing view reported an error."));

            return true;
        }

        string json = PageMessage.Str(m, "value");

        try
        {
            // An empty value is read as JSON null. Clone is needed because the document, and any
            // element still tied to it, is disposed at the end of this scope.
            using var doc = JsonDocument.Parse(json.Length > 0 ? json : "null");
            pending.TrySetResult(new PageCallResult(true, doc.RootElement.Clone(), ""));
        }
        catch (JsonException)
        {
            pending.TrySetResult(PageCallResult.Failed("The drawing view's answer couldn't be read."));
        }

        return true;
    }

    /// <summary>
    /// Rejects one call by id - the page refused to start it (<c>busy</c>), so no answer
    /// will ever arrive for it.
    /// </summary>
    public void Fail(int id, string error)
    {
        // An unknown or already answered id is ignored.
        if (_pending.Remove(id, out var pending))
            pending.TrySetResult(PageCallResult.Failed(error));
    }

    /// <summary>
    /// Rejects every call still pending: the page they were asked of is being replaced,
    /// and an answer can no longer arrive for any of them.
    /// </summary>
    public void FailAll(string error)
    {
        // Safe to set results while iterating, because continuations run asynchronously and can't
        // touch _pending during the loop.
        foreach (var pending in _pending.Values)
            pending.TrySetResult(PageCallResult.Failed(error));

        _pending.Clear();
    }
}
