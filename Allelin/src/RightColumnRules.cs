namespace Allelin;

/// <summary>How the right column lays out its cards — Properties, the Markups list and Layers — apart from
/// Gtk: the stored order and row pitch read back to known values, the list's row height, and the Layers
/// card's height and divider.</summary>
internal static class RightColumnRules
{
    /// <summary>No card is made smaller than this.</summary>
    public const double MinCard = 120;

    /// <summary>Which cards the column holds, docked and shown, in the order they stack.</summary>
    public sealed record ColumnPlan(bool Inspector, bool List, bool Layers, bool PropertiesFirst)
    {
        /// <summary>Layers shares the column with a card above it.</summary>
        public bool LayersUnder => Layers && (Inspector || List);
    }

    /// <summary>The stored order: "list" (the list above Properties) or else "properties".</summary>
    public static string Order(string? stored) => string.Equals(stored?.Trim(), "list", StringComparison.OrdinalIgnoreCase) ? "list" : "properties";

    /// <summary>The stored row pitch: "compact" or else "comfortable".</summary>
    public static string Pitch(string? stored) => string.Equals(stored?.Trim(), "compact", StringComparison.OrdinalIgnoreCase) ? "compact" : "comfortable";

    public static bool PropertiesOnTop(string? order) => Order(order) == "properties";

    public static bool IsCompact(string? pitch) => Pitch(pitch) == "compact";

    /// <summary>A Markups list row's height in pixels.</summary>
    public static double ListRowHeight(string? pitch) => IsCompact(pitch) ? 24 : 32;

    /// <summary>The gap between Properties rows: the pane's row spacing (4), 1 pixel when compact.</summary>
    public static double PropertiesRowGap(string? pitch) => IsCompact(pitch) ? 1 : 4;

    /// <summary>The column's widest.</summary>
    public const int MaxWidth = 480;

    /// <summary>The column's width: 220, the inspector's minimum, to the widest.</summary>
    public static int ClampWidth(int width) => Math.Clamp(width, 220, MaxWidth);

    /// <summary>The Markups list's filter field sits inline in the caption bar from this list width.</summary>
    public static bool FilterInline(double listWidth) => listWidth >= 360;

    /// <summary>The Properties card's height for a divider at <paramref name="distance"/> from the top.</summary>
    public static double PropertiesHeight(bool propertiesFirst, double total, double divider, double distance)
        => Math.Max(MinCard, propertiesFirst ? distance : total - distance - divider);

    /// <summary>The divider giving the Properties card its stored height, kept as the Layers card's is.</summary>
    public static double DividerDistance(bool propertiesFirst, double total, double divider, double propertiesHeight)
    {
        var height = ClampLayersHeight(propertiesHeight, total, true, divider);
        return propertiesFirst ? height : LayersDividerDistance(total, divider, height);
    }

    public static ColumnPlan Plan(bool inspectorOn, bool listOn, bool propertiesDetached, bool listDetached,
        string? order, bool layersOn, bool layersDetached)
        => new(inspectorOn && !propertiesDetached, listOn && !listDetached, layersOn && !layersDetached, PropertiesOnTop(order));

    /// <summary>The Layers card's height in a pane of <paramref name="total"/> pixels: the stored height, kept
    /// at least <see cref="MinCard"/> and, when <paramref name="sharesColumn"/>, leaving a card's minimum
    /// above it. A pane too small for both gives each half.</summary>
    public static double ClampLayersHeight(double stored, double total, bool sharesColumn, double divider = 1)
    {
        if (total <= 0) return Math.Max(MinCard, stored);
        var most = sharesColumn ? total - MinCard - divider : total;
        if (most < MinCard) return Math.Max(0, sharesColumn ? (total - divider) / 2 : total);
        return Math.Clamp(stored, MinCard, most);
    }

    /// <summary>The divider's position for a Layers card of <paramref name="layersHeight"/> at the bottom of a
    /// pane of <paramref name="total"/> pixels with a divider <paramref name="divider"/> thick.</summary>
    public static double LayersDividerDistance(double total, double divider, double layersHeight)
        => Math.Max(0, total - divider - layersHeight);
}
