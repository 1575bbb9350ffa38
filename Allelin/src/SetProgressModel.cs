namespace Allelin;

/// <summary>The state of a set operation's progress sheet: the files done out of the total, the file in
/// hand, and whether a stop was asked for (the label then says so until the operation ends).</summary>
internal sealed class SetProgressModel
{
    private string _file = "";

    public SetProgressModel(SetOp op, int total)
    {
        Total = Math.Max(1, total);
    }

    public int Done { get; private set; }

    public int Total { get; private set; }

    public bool Stopping { get; private set; }

    public string Label => Stopping ? "Stopping after this file…"
        : Done >= Total ? "Finishing…"
        : $"File {Done + 1} of {Total}" + (_file.Length > 0 ? ": " + _file : "");

    /// <summary>Takes a progress message; a count the message lacks stays as it was.</summary>
    public void Apply(BatchProgressMessage p)
    {
        if (p.Total is { } total && total > 0) Total = total;
        if (p.Done is { } done) Done = Math.Clamp(done, 0, Total);
        if (p.File.Length > 0) _file = System.IO.Path.GetFileName(p.File);
    }

    public void Stop() => Stopping = true;
}
