namespace Allelin;

/// <summary>Why a crash draft wasn't written: the write's HTTP status and the reason it gave.</summary>
internal sealed record AutosaveFailure(int Status, string Message)
{
    /// <summary>The reason, or the status when there is none.</summary>
    public string Text => Message.Length > 0 ? Message : $"status {Status}";
}
