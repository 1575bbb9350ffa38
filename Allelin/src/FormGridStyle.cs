using System.Globalization;

namespace Allelin;

/// <summary>
/// The Windows forms' grid, one set of figures for each register, in logical units: the panes
/// (the inspector's compact rows) and the sheets (the dialogs' roomier rows). The Linux program's
/// <c>FormStyle</c> holds the same figures for GTK.
/// </summary>
internal sealed record FormGridStyle(
    string Name, double FontSize, double LabelWidth, double Gutter,
    double MarginTop, double MarginLeft, double MarginBottom, double MarginRight)
{
    /// <summary>The panes: 11-pixel text and compact rows.</summary>
    public static readonly FormGridStyle Pane = new("pane", 11, LabelWidth: 68, Gutter: 8,
        MarginTop: 7, MarginLeft: 10, MarginBottom: 10, MarginRight: 10);

    /// <summary>The dialogs: 13-pixel text and roomier rows.</summary>
    public static readonly FormGridStyle Sheet = new("sheet", 13, LabelWidth: 112, Gutter: 8,
        MarginTop: 20, MarginLeft: 20, MarginBottom: 20, MarginRight: 20);

    /// <summary>The figures on one line, for <c>--qa-grid</c>.</summary>
    public string QaDescription => string.Create(CultureInfo.InvariantCulture,
        $"{Name}: font={FontSize} label={LabelWidth} gutter={Gutter} margins={MarginTop}/{MarginLeft}/{MarginBottom}/{MarginRight}");
}
