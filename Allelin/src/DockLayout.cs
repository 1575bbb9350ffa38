namespace Allelin;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The pure half of what the sheet thumbnails' position menu and the toolbar's one do: which names are legal, which
/// edges they mean, how wide the strip is and how many lanes it holds, where a column's tile under the pointer is,
/// and what the column's drop marker spans — no widgets here (so it's testable).
/// </summary>
internal static class DockLayout
{
    // The positions both menus offer. "Hidden" is the sheets menu's fourth.
    public const string Bottom = "bottom";
    public const string Top = "top";
    public const string Left = "left";
    public const string Right = "right";
    public const string Hidden = "hidden";

    /// <summary>Both menus' fall-backs for whatever the profile holds that isn't one of their names.</summary>
    public const string DefaultThumbnails = "left";

    public const string DefaultToolbar = "left";
    public const string ThumbnailsPrefix = "Thumbnails: ";

    /// <summary>The toolbar menu's prefix, telling its names apart from the strip's.</summary>
    public const string ToolbarPrefix = "Toolbar: ";

    /// <summary>The two menus' headings.</summary>
    public const string StripMenuHeading = "Thumbnails";

    public const string ToolbarMenuHeading = "Toolbar";

    /// <summary>How thick the toolbar row is.</summary>
    public const int BarThickness = 40;

    /// <summary>A toolbar button's size in the strip.</summary>
    public const int BarCell = 28;

    /// <summary>The inset a buttons bar holds at each end.</summary>
    public const int BarEndInset = 8;

    /// <summary>The strip's width in a fresh profile.</summary>
    public const int DefaultStripWidth = 160;

    /// <summary>The strip's narrowest width.</summary>
    public const int MinStripWidth = 104;

    /// <summary>The widest a single paper gets in the column's lanes.</summary>
    public const int ColumnMaxPaper = 240;

    /// <summary>
    /// Lane offsets, hit tests and drop markers all step by paper + ColumnGap.
    /// </summary>
    public const int ColumnGap = 8;
    public const int MaxColumnLanes = 3;

    /// <summary>The widest the sheets strip may be.</summary>
    public const int MaxStripWidth = 768;

    /// <summary>How far inside a tile's edges a column's hit test starts counting it.</summary>
    public const double ColumnHitInset = 3;

    /// <summary>The accessible name of the strip's width grip.</summary>
    public const string WidthGripName = "Sheets strip width";

    /// <summary>The accessible name of the strip's height grip.</summary>
    public const string HeightGripName = "Sheets strip height";

    /// <summary>Clamps a remembered thumbnails position to bottom, left or right; anything else falls back to
    /// <see cref="DefaultThumbnails"/>.</summary>
    public static string Thumbnails(string? stored) => stored is Bottom or Left or Right
        ? stored
        : DefaultThumbnails;

    /// <summary>The same for the toolbar: top, left or right, else <see cref="DefaultToolbar"/>.</summary>
    public static string Toolbar(string? stored) => stored is Top or Left or Right
        ? stored
        : DefaultToolbar;

    /// <summary>True for the two side columns.</summary>
    public static bool IsSide(string position) => position is Left or Right;

    /// <summary>Which side a side name is — null for any other name.</summary>
    public static PanelSide? Side(string position) => position switch
    {
        Left => PanelSide.Left,
        Right => PanelSide.Right,
        _ => null,
    };

    /// <summary>Drops a menu name's "Thumbnails: " / "Toolbar: " prefix; other names pass through untouched.</summary>
    public static string ShortTitle(string title)
    {
        // The match is ordinal, so the prefix must match exactly, case included, under any
        // culture. "Thumbnails: Left" gives "Left".
        if (title.StartsWith(ThumbnailsPrefix, StringComparison.Ordinal))
        {
            return title[ThumbnailsPrefix.Length..];
        }

        return title.StartsWith(ToolbarPrefix, StringComparison.Ordinal)
            ? title[ToolbarPrefix.Length..]
            : title;
    }

    /// <summary>The thumbnails menu item's tip, from the position it names.</summary>
    public static string ThumbnailTip(string value) => value switch
    {
        Bottom => "Show the sheet thumbnails in a strip under the drawing",
        Left => "Show the sheet thumbnails in a column at the drawing's left",
        Right => "Show the sheet thumbnails in a column at the drawing's right",
        _ => "Hide the thumbnail strip (Show Sheets brings it back)",
    };

    /// <summary>The toolbar menu item's tip, from the position it names.</summary>
    public static string ToolbarTip(string value) => value switch
    {
        Left => "Put the tools in a column at the drawing's left",
        Right => "Put the tools in a column at the drawing's right",
        _ => "Put the tools in a row above the drawing",
    };

    /// <summary>Which thumbnails item the menu's checkmark falls on: the strip's position while it is showing,
    /// "Hidden" otherwise.</summary>
    public static string ThumbnailsChecked(bool sheetsAtBottom, bool showSheets, string position) =>
        sheetsAtBottom && showSheets ? Thumbnails(position) : Hidden;

    /// <summary>Whether the strip sits at the bottom.</summary>
    public static bool SheetsAtBottomChecked(bool sheetsAtBottom, string position) =>
        sheetsAtBottom && Thumbnails(position) == Bottom;

    /// <summary>What a thumbnails menu choice applies: <c>null</c> for "apply nothing" (Hidden while the strip isn't
    /// at the bottom), else the positions to write and whether to show the strip.</summary>
    public static (string? Strip, string? Toolbar, bool Show)? Choose(
        string choice, bool sheetsAtBottom, string position) =>
        choice switch
        {
            Hidden when !sheetsAtBottom => null,
            Hidden => (Bottom, Thumbnails(position), false),
            _ => (Bottom, Thumbnails(choice), true),
        };

    /// <summary>The order the window's parts are docked in, each with its edge: rows from the top, the status band,
    /// strip and tables from the bottom, the side parts, and the drawing filling what is left.</summary>
    public static IReadOnlyList<(ColumnPart Part, DockEdge Edge)> ColumnOrder(
        string toolbar, string thumbnails)
    {
        string tools = Toolbar(toolbar);
        // Names are normalized first, so a stored "hidden" strip becomes left and still gets a
        // side place here.
        string strip = Thumbnails(thumbnails);
        var parts = new List<(ColumnPart, DockEdge)>();
        if (tools == Top)
        {
            parts.Add((ColumnPart.ToolRow, DockEdge.Top));
        }

        // The options row is added after the tool row, so along the top the tool row is docked
        // first.
        if (tools == Top)
        {
            parts.Add((ColumnPart.OptionsRow, DockEdge.Top));
        }

        // The status band comes before the strip and the tables, so it is the first part docked at
        // the bottom.
        parts.Add((ColumnPart.StatusBand, DockEdge.Bottom));
        if (strip == Bottom)
        {
            parts.Add((ColumnPart.Strip, DockEdge.Bottom));
        }

        parts.Add((ColumnPart.Table, DockEdge.Bottom));
        if (tools != Top)
        {
            // Tools is normalized and not top here, so this edge is only Left or Right. The tool
            // row is added before a side strip.
            parts.Add((ColumnPart.ToolRow, Edge(tools)));
        }

        if (tools != Top)
        {
            parts.Add((ColumnPart.OptionsRow, DockEdge.Over));
        }

        if (IsSide(strip))
        {
            parts.Add((ColumnPart.Strip, Edge(strip)));
        }

        // The drawing is always last and fills what the parts before it leave.
        parts.Add((ColumnPart.Drawing, DockEdge.Fill));

        return parts;
    }

    /// <summary>
    /// Any other name, including "hidden" and unknown ones, maps to Top.
    /// </summary>
    public static DockEdge Edge(string position) => position switch
    {
        Left => DockEdge.Left,
        Right => DockEdge.Right,
        Bottom => DockEdge.Bottom,
        _ => DockEdge.Top,
    };

    /// <summary>
    /// The options row under the window's top row: shown while the toolbar is at the top, or when it has something
    /// to show.
    /// </summary>
    public static bool OptionsRowShown(string toolbar, bool hasOptions) =>
        Toolbar(toolbar) == Top || hasOptions;

    /// <summary>
    /// The same, with the options' content judged by <see cref="OptionsRowHasContent"/>.
    /// </summary>
    public static bool OptionsRowShown(string toolbar, bool hasOptions, bool hasSelection, bool propertiesShowing) =>
        OptionsRowShown(toolbar, OptionsRowHasContent(hasOptions, hasSelection, propertiesShowing));

    /// <summary>
    /// Whether the options row lies over the drawing: false only while the toolbar takes the window's top itself.
    /// </summary>
    public static bool OptionsRowOverDrawing(string toolbar) => Toolbar(toolbar) != Top;

    /// <summary>
    /// While a selection exists and Properties is open, Properties takes the options' place.
    /// </summary>
    public static bool SelectionYieldsToProperties(bool hasSelection, bool propertiesShowing) =>
        hasSelection && propertiesShowing;

    /// <summary>
    /// Whether the options row has content to show: there are options, and they don't yield to Properties.
    /// </summary>
    public static bool OptionsRowHasContent(bool hasOptions, bool hasSelection, bool propertiesShowing) =>
        hasOptions && !SelectionYieldsToProperties(hasSelection, propertiesShowing);

    /// <summary>
    /// How much of the drawing's top the options row covers: the row's height while it lies over the drawing and is
    /// shown, unless a second pane is open that doesn't sit side by side.
    /// </summary>
    public static double TopCover(bool rowOver, bool rowShown, double rowHeight,
        bool secondPane = false, bool sideBySide = false) =>
        rowOver && rowShown && (!secondPane || sideBySide) ? rowHeight : 0;

    /// The script that insets the drawing's top by a whole number of pixels.
    public static string TopCoverPixelsScript(double px) => FormattableString.Invariant(
        $"window.allelin.setTopCover && window.allelin.setTopCover({Math.Max(0, Math.Round(px))})");

    /// The script that insets the drawing's top by a share of its height, rounded to whole pixels.
    public static string TopCoverScript(double share) => FormattableString.Invariant(
        $"window.allelin.setTopCover && window.allelin.setTopCover(Math.round(innerHeight * {Math.Clamp(share, 0, 1):0.####}))");

    /// <summary>
    /// The room a bar has along a length, less 16 points.
    /// </summary>
    public static int BarRoom(double length) => (int)Math.Max(0, Math.Floor(length - 16));

    /// <summary>
    /// A stored strip width: rounded and put between the minimum and the cap, both inclusive; the default for
    /// anything not finite or not positive.
    /// </summary>
    public static int StoredWidth(double width) => !double.IsFinite(width) || width <= 0
        ? DefaultStripWidth
        : (int)Math.Round(Math.Clamp(width, MinStripWidth, MaxStripWidth));

    /// <summary>How many lanes a column of <paramref name="width"/> holds, and each lane's paper: as many papers as
    /// the inner width holds (up to <see cref="MaxColumnLanes"/>), the inner width split between them with the
    /// gutters.</summary>
    public static (int Lanes, int Paper) ColumnGrid(double width)
    {
        int inner = StoredWidth(width) - 32;
        // Ceiling adds a lane as soon as one paper would pass ColumnMaxPaper. Width 400 gives
        // inner 368, ceil(376 / 248) = 2 lanes and paper floor(360 / 2) = 180. Width 160 gives one
        // lane of 128, and 768 gives three of 240.
        int lanes = Math.Clamp(
            (int)Math.Ceiling((inner + ColumnGap) / (double)(ColumnMaxPaper + ColumnGap)),
            1,
            MaxColumnLanes);
        // Across StoredWidth's range the 72 and 240 clamps never change the result: 104 yields
        // exactly 72, and each lane count tops out at 240.
        return (lanes, Math.Clamp((int)Math.Floor((double)(inner - (lanes - 1) * ColumnGap) / lanes), 72, ColumnMaxPaper));
    }

    /// <summary>The paper side a column of <paramref name="width"/> holds.</summary>
    public static int Paper(double width) => ColumnGrid(width).Paper;

    /// <summary>The widest the strip may be beside a column of <paramref name="columnWidth"/>: what's left past 320
    /// points (and the toolbar's thickness when it sits at a side), between the minimum and the cap.</summary>
    public static int MaxStrip(double columnWidth, bool barAtSide) =>
        (int)Math.Max(MinStripWidth, Math.Min(MaxStripWidth, columnWidth - 320 - (barAtSide ? BarThickness : 0)));

    /// <summary>
    /// The width a stored strip is laid at: the stored width, as far as the window's room lets it.
    /// </summary>
    public static int Laid(double stored, double columnWidth, bool barAtSide) =>
        !(columnWidth > 0) ? StoredWidth(stored) : Math.Min(StoredWidth(stored), MaxStrip(columnWidth, barAtSide));

    /// <summary>
    /// Where a dragged end lands: never below the minimum nor past <paramref name="max"/>, rounded.
    /// </summary>
    public static int Drag(double width, int max) => (int)Math.Round(Math.Min(max, Math.Max(MinStripWidth, width)));

    /// <summary>One notch along the strip's width (widen/shrink by <paramref name="direction"/>), or null where there's
    /// no next paper step to land on.</summary>
    public static int? StepWidth(int width, int direction)
    {
        int inner = StoredWidth(width) - 32;
        // Casting to int? makes "no step" come back as null rather than 0. Zero or negative
        // direction shrinks, and the steps must run smallest first for First and Last to pick
        // neighbours.
        int? next = direction > 0
            ? ColumnPaperSteps.Cast<int?>().FirstOrDefault(p => p > inner)
            : ColumnPaperSteps.Cast<int?>().LastOrDefault(p => p < inner);
        // Adding back ColumnGrid's 32 makes a one-lane column's paper exactly the step. The result
        // is null past the largest step or below the smallest.
        return next is int paper ? paper + 32 : null;
    }

    /// <summary>The height of a thumbnail's caption area, taller when any sheet has a title.</summary>
    public static int LabelBlock(bool hasTitles) => hasTitles ? 25 : 17;

    /// <summary>
    /// The tiles of a one-lane column of thumbnails.
    /// </summary>
    public static IReadOnlyList<StripTile> ColumnTiles(IReadOnlyList<StripSheet> sheets, int paper) =>
        ColumnTiles(sheets, paper, 1);

    /// <summary>The tiles of a column of <paramref name="lanes"/> lanes: sheets fill a row lane by lane, a row's
    /// height is its tallest paper plus the caption area, and the next row starts below it.</summary>
    public static IReadOnlyList<StripTile> ColumnTiles(IReadOnlyList<StripSheet> sheets, int paper, int lanes)
    {
        // Lane counts of zero or below count as one, so the loop always advances.
        lanes = Math.Max(1, lanes);
        // One titled sheet makes every caption 25 points, so all rows share one caption height.
        int label = LabelBlock(sheets.Any(s => s.Title.Length > 0));
        var tiles = new List<StripTile>(sheets.Count);
        double y = 8;
        for (int start = 0; start < sheets.Count; start += lanes)
        {
            int end = Math.Min(sheets.Count, start + lanes);
            double top = 0;
            double block;
            for (int i = start; i < end; i++)
            {
                top = Math.Max(top, PaperHeight(sheets[i].Aspect, paper));
            }

            // Every tile in a row gets the whole row's block as its extent, so shorter papers
            // leave room below them. Example: paper 128 at aspect 1.5 is 85 high; adding 12 and a
            // 17-point caption gives a block of 114, and the next row starts at 8 + 116 = 124.
            block = top + 12 + label;
            for (int i = start; i < end; i++)
            {
                tiles.Add(new StripTile(
                    sheets[i].Index, y, block, PaperHeight(sheets[i].Aspect, paper), i - start));
            }

            // GridDropSlot and ColumnHitTest both count on this 2-point gap between rows.
            y += block + 2;
        }

        return tiles;
    }

    /// <summary>One paper's height in the column: the aspect is clamped to 0.6–2.2 (1.5 when unknown), so a thin
    /// image can't crush the rows.</summary>
    public static double PaperHeight(double aspect, int paper) =>
        Math.Round(paper / Math.Clamp(double.IsFinite(aspect) && aspect > 0 ? aspect : 1.5, 0.6, 2.2));

    /// <summary>The box to request a paper's render at: its width, and the height of the tallest allowed shape.</summary>
    public static (int Width, int Height) RequestBox(int paper) =>
        (paper, (int)Math.Ceiling(paper / 0.6));

    /// <summary>
    /// Where a one-lane block begins across the column.
    /// </summary>
    public static double PaperLeft(double columnWidth, int paper, double dpi) =>
        PaperLeft(columnWidth, paper, dpi, 1, 0);

    /// <summary>
    /// Where lane <paramref name="lane"/>'s paper begins across the column: the block of <paramref name="lanes"/>
    /// papers and their gutters is centred, rounded to whole device pixels and kept at least 4 points from the edge.
    /// </summary>
    public static double PaperLeft(double columnWidth, int paper, double dpi, int lanes, int lane)
    {
        double scale = dpi / 96.0;
        // Treating lanes below one as one keeps Math.Clamp's maximum from falling under its
        // minimum, which would throw.
        lanes = Math.Max(1, lanes);
        double block = lanes * paper + (lanes - 1) * ColumnGap;
        // The block's start is rounded in device pixels and converted back, so paper edges fall on
        // whole pixels. The 4-point floor applies before the lane offset, and a lane out of range
        // is clamped. Example: column 161, paper 128, dpi 144 gives 16.5 points, which is 24.75
        // pixels, rounded to 25, so 16.67 points.
        return Math.Max(4, Math.Round((columnWidth - block) / 2 * scale, MidpointRounding.AwayFromZero) / scale)
            + Math.Clamp(lane, 0, lanes - 1) * (paper + ColumnGap);
    }

    /// <summary>
    /// Which tile the pointer is over, if any: inside the tile's lane (widened by <see cref="ColumnHitInset"/>) and
    /// inside its extent along the column (narrowed by the same).
    /// </summary>
    public static int? ColumnHitTest(IReadOnlyList<StripTile> tiles, double along, double across, double paperLeft, double paper)
    {
        foreach (var tile in tiles)
        {
            double left = paperLeft + tile.Lane * (paper + ColumnGap);
            // Lanes widen by 3 on each side into the 8-point gutter, and rows narrow by 3 into
            // their 2-point gap. Lanes therefore never overlap, with 2 dead points between them,
            // and rows leave an 8-point dead band. The result is the sheet's Index, not its place
            // in the list.
            if (across >= left - ColumnHitInset
                && across < left + paper + ColumnHitInset
                && along >= tile.X + ColumnHitInset
                && along < tile.X + tile.Width - ColumnHitInset)
            {
                return tile.Index;
            }
        }

        return null;
    }

    /// <summary>The slot a drop lands in on a column of several lanes: the row the pointer is in, then the first tile
    /// in it whose paper's middle lies right of the pointer, else past the row's last tile.</summary>
    public static int GridDropSlot(IReadOnlyList<StripTile> tiles, double along, double across, double paperLeft, double paper, int lanes)
    {
        if (lanes <= 1 || tiles.Count == 0)
        {
            return SheetSelection.DropSlot(tiles, along);
        }
        if (along < tiles[0].X)
        {
            return 0;
        }

        int start = 0;
        while (start < tiles.Count)
        {
            double x = tiles[start].X;
            // The row reaches over the 2-point gap below it, so a pointer anywhere below the first
            // row's top always falls in some row.
            double end = x + tiles[start].Width + 2;
            int lastLane = start;
            // Every tile of a row has the same X, since ColumnTiles gives all lanes of a row the
            // row's y. Exact equality therefore groups a row, but the tiles must stay in
            // ColumnTiles' order.
            while (lastLane + 1 < tiles.Count && tiles[lastLane + 1].X == x)
            {
                lastLane++;
            }

            if (along < end)
            {
                for (int i = start; i <= lastLane; i++)
                {
                    // The slot is a position in the tile list, not a sheet Index. A pointer left
                    // of a paper's middle drops before that tile.
                    if (across < paperLeft + tiles[i].Lane * (paper + ColumnGap) + paper / 2)
                    {
                        return i;
                    }
                }

                // This is also the next row's first slot, so the drop lands before that row's
                // first tile.
                return lastLane + 1; // past the row's last tile
            }

            start = lastLane + 1;
        }

        return tiles.Count; // past every row: the end
    }

    /// <summary>The drop marker a grid slot gets: a line half a gutter before the slot's tile (or after the last tile),
    /// spanning the tile's extent along the column less 2 points at each end.</summary>
    public static (double X, double From, double To) GridDropMarker(IReadOnlyList<StripTile> tiles, int slot, double paperLeft, double paper)
    {
        if (tiles.Count == 0)
        {
            // With no tiles the marker sits half a gutter left of the first lane, spanning one
            // paper down from the column's 8-point start.
            return (paperLeft - ColumnGap / 2, 8, 8 + paper);
        }

        bool end = slot >= tiles.Count;
        // A slot past the end marks after the last tile's paper, in that tile's row. A negative
        // slot marks before the first tile.
        var tile = tiles[Math.Clamp(slot, 0, tiles.Count - 1)];
        double tileLeft = paperLeft + tile.Lane * (paper + ColumnGap);
        return (end ? tileLeft + paper + ColumnGap / 2 : tileLeft - ColumnGap / 2, tile.X + 2, tile.X + tile.Width - 2);
    }

    /// <summary>What a key name does in the strip, or null for keys it doesn't handle.</summary>
    public static StripKey? Key(string keyName) => keyName switch
    {
        "Left" or "Up" => StripKey.Left,
        "Right" or "Down" => StripKey.Right,
        "Home" => StripKey.Home,
        "End" => StripKey.End,
        _ => null,
    };

    /// <summary>
    /// The strip's help line, for a column or a row.
    /// </summary>
    public static string StripHelp(bool column) => column
        ? "Up and down arrows change the sheet; Home and End go to the first and last; Shift with them selects several; Ctrl+A selects every sheet; Delete deletes the selected sheets; Ctrl+Plus and Ctrl+Minus make the thumbnails bigger or smaller"
        : "Left and right arrows change the sheet; Home and End go to the first and last; Shift with them selects several; Ctrl+A selects every sheet; Delete deletes the selected sheets; Ctrl+Plus and Ctrl+Minus make the thumbnails bigger or smaller";

    /// <summary>A short description of the layout.</summary>
    public static string Describe(string toolbar, string thumbnails, int stripWidth) => FormattableString.Invariant(
        $"toolbar {Toolbar(toolbar)} strip {Thumbnails(thumbnails)} {StoredWidth(stripWidth)}");

    /// <summary>The thumbnails menu's items: title and position.</summary>
    public static readonly IReadOnlyList<(string Title, string Value)> ThumbnailChoices =
    [
        ("Thumbnails: Bottom", Bottom),
        ("Thumbnails: Left", Left),
        ("Thumbnails: Right", Right),
        ("Thumbnails: Hidden", Hidden),
    ];

    /// <summary>The toolbar menu's items: title and position.</summary>
    public static readonly IReadOnlyList<(string Title, string Value)> ToolbarChoices =
    [
        ("Toolbar: Top", Top),
        ("Toolbar: Left", Left),
        ("Toolbar: Right", Right),
    ];

    /// <summary>The paper sizes a column steps through: the paper steps below the column's cap, then the cap.</summary>
    public static readonly IReadOnlyList<int> ColumnPaperSteps =
        StripSizing.PaperSteps.Where(p => p < ColumnMaxPaper).Append(ColumnMaxPaper).ToArray();
}
