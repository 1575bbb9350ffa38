using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Spaces: named rooms or zones drawn on a sheet (window.allelin.spaces); markups inside one get
/// its name in their "space". The inspector's list of a sheet's spaces, their names, Copy to All
/// Sheets, and the scripts that show, rename and remove them.
/// </summary>
internal static class Spaces
{
    public static string SetVisibleScript(bool on) => $"window.allelin.spaces.setVisible({(on ? "true" : "false")}); 0";

    /// <summary>The inspector lists the sheet's spaces while the Space tool is on and nothing else is picked.</summary>
    public static bool ShowsList(string tool, int selected, bool linkSelected) => tool == "space" && selected == 0 && !linkSelected;

    /// <summary>Copying needs a space here and another sheet to copy to.</summary>
    public static bool CanCopy(int spaces, int pageCount) => spaces > 0 && pageCount > 1;

    public static string CopyTitle(int spaces, string sheet) =>
        $"Copy {(spaces == 1 ? "the space" : $"the {spaces.ToString(CultureInfo.CurrentCulture)} spaces")} on {sheet} to every other sheet?";

    public static JsonObject CopyArgs(int page) => new() { ["page"] = page };

    /// <summary>How many spaces copyToAll made: its number, or an object's "copied".</summary>
    public static int CopiedCount(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n) ? n : RfiRules.Int(value, "copied");

    public static string RemoveScript(string id) => $"window.allelin.spaces.remove({JsonSerializer.Serialize(id)}); 0";

    public static string RenameScript(string id, string name) =>
        $"window.allelin.spaces.rename({JsonSerializer.Serialize(id)}, {JsonSerializer.Serialize(name)}); 0";

    /// <summary>A name as typed, trimmed with its inner runs of spaces made one; null when nothing is left.</summary>
    public static string? CleanName(string? name)
    {
        string clean = string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return clean.Length > 0 ? clean : null;
    }

    public static string ListHeading(int spaces) => spaces switch
    {
        0 => "No Spaces on This Sheet",
        1 => "1 Space on This Sheet",
        _ => $"{spaces.ToString(CultureInfo.CurrentCulture)} Spaces on This Sheet",
    };

    /// <summary>The sheet's space names, each once, in order.</summary>
    public static IEnumerable<string> Choices(IReadOnlyList<SpaceInfo> spaces) =>
        spaces.Select(s => s.Name).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Whether the markup already carries this space (an empty one: none).</summary>
    public static bool Unchanged(JsonObject markup, string text) => Markup.Text(markup, "space") == text.Trim();

    /// <summary>The patch that sets the space typed or chosen; an empty one takes it off.</summary>
    public static JsonObject EditPatch(string text) => new() { ["space"] = text.Trim() };
}
