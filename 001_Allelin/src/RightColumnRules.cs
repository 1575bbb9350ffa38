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

    public static ColumnPlan Plan(bool inspectorOn, bool listOn, bool propertiesDetached, bool listDetached,
        string? order, bool layersOn, bool layersDetached)
        => new(inspectorOn && !propertiesDetached, listOn && !listDetached, layersOn && !layersDetached, PropertiesOnTop(order));

    /// <summary>The Layers card's height in a pane of <paramref name="total"/> pixels: the stored height, kept
    /// at least <see cref="MinCard"/> and, when <paramref name="sharesColumn"/>, leaving a card's minimum
    /// above it. A pane too small for both gives each half.</summary>
    public static double ClampLayersHeight(double stored, double total, bool sharesColumn)
    {
        if (total <= 0) return Math.Max(MinCard, stored);
        var most = sharesColumn ? total - MinCard - 1 : total;
        if (most < MinCard) return Math.Max(0, sharesColumn ? (total - 1) / 2 : total);
        return Math.Clamp(stored, MinCard, most);
    }

    /// <summary>The divider's position for a Layers card of <paramref name="layersHeight"/> at the bottom of a
    /// pane of <paramref name="total"/> pixels with a divider <paramref name="divider"/> thick.</summary>
    public static double LayersDividerDistance(double total, double divider, double layersHeight)
        => Math.Max(0, total - divider - layersHeight);
}
