namespace Allelin;

/// <summary>
/// One window's Split View: whether it is open and how, what pane 2 shows (this document again,
/// or another file read-only), how far pane 2 has loaded, the two sync switches, pane 2's offset,
/// which pane has the focus, and the hold that keeps pane 2 read-only while renumbered sheets
/// reload in it.
/// </summary>
internal sealed class SplitState
{
    public bool IsOpen { get; private set; }
    public SplitOrientation? Orientation { get; private set; }
    /// <summary>The file pane 2 shows; null for this document again.</summary>
    public string? OtherFile { get; private set; }
    public bool Sync { get; set; }
    public bool SyncSheets { get; private set; }
    /// <summary>Pane 2's page has said it is ready.</summary>
    public bool SecondReady { get; set; }
    /// <summary>Pane 2 holds its document and can take edits and views.</summary>
    public bool Seeded { get; set; }
    public bool FocusedSecond { get; set; }
    /// <summary>The primary's sheets changed since pane 2 last loaded them.</summary>
    public bool StructureStale { get; set; }
    /// <summary>The document pane 2 was last seeded from.</summary>
    public string? DocPath { get; set; }
    /// <summary>Pane 2's offset from the primary, in page units.</summary>
    public double OffsetX { get; private set; }
    public double OffsetY { get; private set; }
    public bool HasOffset => OffsetX != 0 || OffsetY != 0;
    /// <summary>How many edit operations have been relayed.</summary>
    public int Mirrored { get; set; }
    /// <summary>The primary's sheets changed and are not saved (noted even while closed).</summary>
    public bool SheetsUnsaved { get; private set; }
    public MirrorBook Book { get; } = new();

    private bool _reloadHold;

    /// <summary>Opens the split, or only turns it when it is open already.</summary>
    public void Open(SplitOrientation orientation, string? otherFile = null)
    {
        Orientation = orientation;
        if (IsOpen) return;
        Reset();
        (IsOpen, Orientation, OtherFile) = (true, orientation, otherFile is null ? null : System.IO.Path.GetFullPath(otherFile));
    }

    public void Reset()
    {
        (IsOpen, Orientation, OtherFile, Sync, SyncSheets) = (false, null, null, false, false);
        (SecondReady, Seeded, FocusedSecond, StructureStale, DocPath) = (false, false, false, false, null);
        (OffsetX, OffsetY, Mirrored, _reloadHold) = (0, 0, 0, false);
        Book.Reset();
    }

    public void SetSyncSheets(bool on) => SyncSheets = on;

    /// <summary>Pane 2 is to show a file, or (null, or this document's own path) this document
    /// again; it loads afresh. True when pane 2 had the focus and, now read-only, gives it back.</summary>
    public bool ShowOther(string? file, string? path, Func<string, string, bool> samePath)
    {
        OtherFile = file is null || path is not null && samePath(file, path) ? null : System.IO.Path.GetFullPath(file);
        (Seeded, DocPath, StructureStale, Mirrored, _reloadHold) = (false, null, false, 0, false);
        Book.Reset();
        if (!FocusedSecond || OtherFile is null) return false;
        FocusedSecond = false;
        return true;
    }

    /// <summary>A load of pane 2 starts: it takes no edits until it is seeded.</summary>
    public void BeginLoad() => Seeded = false;

    /// <summary>The primary's sheets changed (unsaved) or were saved.</summary>
    public void NoteStructure(string type, string reason, bool dirty)
    {
        if (type == "pages") SheetsUnsaved = true;
        else if (type == "ready" || type == "saved" && !dirty) SheetsUnsaved = false;
    }

    /// <summary>Starts the read-only hold when a change renumbers the sheets; true when it starts now.</summary>
    public bool BeginReloadHold(bool renumbers)
    {
        if (!renumbers || _reloadHold) return false;
        _reloadHold = true;
        return true;
    }

    /// <summary>Ends the hold; true when one was in place.</summary>
    public bool EndReloadHold()
    {
        var was = _reloadHold;
        _reloadHold = false;
        return was;
    }

    /// <summary>Pane 2's edits are dropped while its renumbered sheets reload.</summary>
    public bool DropsSecondBatch(bool fromSecond) => fromSecond && _reloadHold;

    /// <summary>The focus moved to a pane: false when it was there already. A pane that can be
    /// worked in (pane 1, or pane 2 showing this document) claims the tool.</summary>
    public bool FocusChanged(bool second, out bool claimed)
    {
        claimed = false;
        if (second == FocusedSecond) return false;
        FocusedSecond = second;
        claimed = !second || OtherFile is null;
        return true;
    }

    /// <summary>Moves pane 2 a nudge (screen pixels at this zoom) against the primary; no
    /// nudge puts it back. A nudge turns sync on, which it needs to show.</summary>
    public SplitNudgeResult Nudge(double dx, double dy, double zoom)
    {
        if (dx == 0 && dy == 0) (OffsetX, OffsetY) = (0, 0);
        else
        {
            var z = zoom > 0 && double.IsFinite(zoom) ? zoom : 1;
            (OffsetX, OffsetY) = (OffsetX + dx / z, OffsetY + dy / z);
        }
        if (Sync) return SplitNudgeResult.Aligned;
        Sync = true;
        return SplitNudgeResult.SyncTurnedOn;
    }
}
