using System;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The Markups Table's layout (widths, order, hidden columns, sort and filters), shared by the
/// docked and the popped-out table and kept in the settings. Setting a different layout saves it
/// and tells the tables.
/// </summary>
internal sealed class MarkupsTableState
{
    private MarkupsTableLayout _layout;

    public MarkupsTableState() : this(AppSettings.MarkupsTableJson) { }

    /// <summary>A state starting from a saved layout; a layout that does not read starts empty, and is not saved.</summary>
    public MarkupsTableState(string? json) => _layout = Parse(json) ?? new MarkupsTableLayout();

    /// <summary>Raised after the layout changed.</summary>
    public event Action? Changed;

    /// <summary>Whether a changed layout is written to the settings.</summary>
    public bool Saves { get; init; } = true;

    public MarkupsTableLayout Layout => _layout;

    public void Set(MarkupsTableLayout layout)
    {
        if (layout == null) return;
        string json = MarkupsTable.Serialize(layout);
        if (json == MarkupsTable.Serialize(_layout)) return;
        _layout = layout;
        if (Saves) AppSettings.MarkupsTableJson = json;
        Changed?.Invoke();
    }

    /// <summary>A layout read from its saved JSON; null when there is none or it does not read.</summary>
    public static MarkupsTableLayout? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<MarkupsTableLayout>(json); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}
