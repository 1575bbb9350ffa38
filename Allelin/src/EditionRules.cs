namespace Allelin;

/// <summary>
/// What the free edition and Pro each allow. Free is view-only: drawings and their markups can be
/// opened, viewed, searched and printed; marking up, measuring, saving and the sets, compare and
/// sync tools are Pro.
/// </summary>
internal static class EditionRules
{
    /// <summary>The Pro features, one line each, as the upgrade prompt lists them.</summary>
    public static readonly string[] ProFeatures =
    [
        "Markups: clouds, callouts, stamps, text and freehand",
        "Measuring: length, area, count and scale calibration",
        "Saving your markups into the PDF",
        "The Markups List, custom columns and export to Excel",
        "Tool chest, visual search and whole-set search",
    ];

    /// <summary>The commands the free edition keeps: opening, viewing, finding and printing.</summary>
    static readonly HashSet<Command> Free =
    [
        Command.Open, Command.OpenRecent, Command.OpenSet, Command.Print, Command.Close, Command.Copy,
        Command.SelectAll, Command.Deselect, Command.Find, Command.ZoomIn, Command.ZoomOut, Command.FitPage,
        Command.FitWidth, Command.ActualSize, Command.NextSheet, Command.PreviousSheet, Command.FirstSheet,
        Command.LastSheet, Command.GoToSheet, Command.Layers, Command.ShowMarkups, Command.ShowProperties,
        Command.FollowLink, Command.Links, Command.Signatures, Command.ShowCollaborators,
    ];

    /// <summary>ALLELIN_EDITION set to free, reader or view-only forces the view-only state.</summary>
    public static bool ForcedViewOnly(string? env) =>
        (env ?? "").Trim().ToLowerInvariant() is "free" or "reader" or "view-only" or "viewonly";

    public static bool Allowed(Command command, bool pro) => pro || Free.Contains(command);

    /// <summary>Every edition feature is a Pro one.</summary>
    public static bool Allowed(EditionFeature feature, bool pro) => pro;

    /// <summary>Pro draws with every tool; free only with the tools marked free (the navigation ones).</summary>
    public static bool ToolAllowed(string tool, bool pro) => pro || Tools.Find(tool) is { Free: true };

    public static bool InspectorEditable(bool pro) => pro;

    /// <summary>The page's read-only mode, which keeps every markup where it is.</summary>
    public static bool ReadOnly(bool pro) => !pro;

    public static bool ShowToolGroup(ToolGroup group, bool pro) => pro || group == ToolGroup.Navigate;
    public static bool ShowToolChest(bool pro) => pro;
    public static bool ShowUndoRedo(bool pro) => pro;
    public static bool ShowStyleStrip(bool pro) => pro;

    /// <summary>The Get Pro button shows until the app is licensed.</summary>
    public static bool ShowGetPro(bool licensed) => !licensed;

    /// <summary>The drawing's right-click commands; null separates sections.</summary>
    public static IReadOnlyList<Command?> ContextMenu(bool pro, bool overMarkup) =>
        !pro ? [Command.Copy, Command.SelectAll, null, Command.ZoomIn, Command.ZoomOut, Command.FitPage, Command.FitWidth]
        : overMarkup
            ? [Command.Cut, Command.Copy, Command.Paste, Command.Duplicate, Command.Delete, null,
               Command.BringToFront, Command.SendToBack, Command.Lock, Command.Unlock, null,
               Command.SetStatus, Command.Reply, Command.AddLink, Command.Bookmarks, null,
               Command.AddToToolChest, Command.ShowProperties]
            : [Command.Paste, Command.PasteInPlace, Command.PasteOnSheets, null,
               Command.SelectAll, null, Command.ZoomIn, Command.ZoomOut, Command.FitPage, Command.FitWidth];

    /// <summary>A link's right-click commands; null separates sections.</summary>
    public static IReadOnlyList<Command?> LinkContextMenu(bool pro) =>
        pro ? [Command.FollowLink, null, Command.EditLink, Command.RemoveLink, null, Command.FitPage]
            : [Command.FollowLink, null, Command.FitPage];
}
