using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The guided tour's content: its steps (the page shows each one over the window and reports it
/// back as "tourEvent", and "tipDone" with the id "tour" at its end), the offer made to a first
/// run, the one-time tips the page asks for ("tipWanted"), and the words an empty panel shows.
/// </summary>
internal sealed class TourGuide
{
    public static TourGuide Shared { get; } = new();

    /// <summary>The id the page's "tipDone" carries when the tour itself ends.</summary>
    public const string TourId = "tour";

    /// <summary>One step: what it points at (<see cref="Id"/>), its heading and words, and whether
    /// only the editing edition has what it shows.</summary>
    public sealed record Step(string Id, string Title, string Body, bool Pro = false);

    private static readonly IReadOnlyList<Step> All =
    [
        new("sheets", "Sheets", "Every sheet of the drawing is here. Click one to go to it; Ctrl+Up and Ctrl+Down step through them."),
        new("tools", "Markup tools", "Pick a tool on the toolbar, or press its key: P for the pen, R for a rectangle, T for a text box.", true),
        new("measure", "Measuring", "Calibrate a sheet once, then Length, Area and Count read in real units.", true),
        new("list", "Markups List", "Every markup of the drawing with its author, status and comments (Ctrl+Alt+M)."),
        new("properties", "Properties", "The selected markup's colour, line and text (Ctrl+Alt+P).", true),
        new("palette", "Command Palette", "Ctrl+K finds any command, sheet or tool by name."),
        new("save", "Save and share", "Ctrl+S keeps the markups in the PDF; Print and File ▸ Export send copies out.", true),
    ];

    private static readonly Dictionary<string, (string Title, string Body)> Tips = new(StringComparer.Ordinal)
    {
        ["setDefault"] = ("Set as default", "New markups of this tool take the look of the selected one."),
        ["palette"] = ("Command Palette", "Ctrl+K finds any command, sheet or tool by name."),
        ["shortcuts"] = ("Keyboard shortcuts", "Ctrl+/ lists every shortcut; Help ▸ Keyboard Shortcuts changes them."),
    };

    private static readonly Dictionary<string, (string, string, string)> Empties = new(StringComparer.Ordinal)
    {
        ["bookmarks"] = ("No bookmarks yet", "A bookmark goes back to a sheet and view in one click.", "Add Bookmark"),
        ["layers"] = ("No markup layers yet", "New Layer adds one; what you draw next goes on it.", "New Layer"),
    };

    /// <summary>The steps the edition can show, in order.</summary>
    public IReadOnlyList<Step> Steps(bool pro) => All.Where(s => pro || !s.Pro).ToList();

    /// <summary>The offer made once to a first run: heading, words, and the two answers.</summary>
    public (string Title, string Body, string Take, string Skip) Offer =>
        ("Take a quick tour?", "A minute on the sample sheet: where the sheets, tools and lists are. Nothing you have open changes.",
            "Take the Tour", "Not Now");

    /// <summary>A one-time tip's heading and words; null for an id without one.</summary>
    public (string Title, string Body)? Tip(string id) => Tips.TryGetValue(id, out var tip) ? tip : null;

    /// <summary>An empty panel's heading, note and action; null for a panel without them.</summary>
    public (string, string, string)? Empty(string panel) => Empties.TryGetValue(panel, out var empty) ? empty : null;

    /// <summary>What the page's tour.start(steps) takes.</summary>
    public JsonArray Script(bool pro) => new([.. Steps(pro).Select(s => (JsonNode)new JsonObject
        { ["id"] = s.Id, ["title"] = s.Title, ["body"] = s.Body })]);
}
