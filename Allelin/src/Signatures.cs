using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Saved signatures: pictures of a signature (drawn on the ink pad, typed in a handwriting face, or
/// scanned) kept in the Tool Chest as stamps of the Signatures set, and placed like any stamp.
/// </summary>
internal static class Signatures
{
    public const string Set = "Signatures";

    /// <summary>How the signature is made; the dialog's mode buttons are in this order.</summary>
    public enum Mode { Draw, Type, Image }

    /// <summary>The inks offered for a drawn or typed signature.</summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> Inks =
        [("Black", "#1a1a1a"), ("Blue", "#1c3f94"), ("Dark Blue", "#0b1f5c")];

    public static bool UsesInk(Mode mode) => mode != Mode.Image;
    public static bool OffersInitials(Mode mode) => mode != Mode.Image;
    public static string InitialsCheckText(Mode mode) => mode == Mode.Draw ? "Also draw initials" : "Also save initials";

    /// <summary>A name, and the picture the mode needs: drawn ink, or a scan. Typing needs only the name.</summary>
    public static bool CanSave(Mode mode, string name, bool drawn, bool scanned) =>
        name.Trim().Length > 0 && mode switch { Mode.Draw => drawn, Mode.Image => scanned, _ => true };

    /// <summary>"Ada M. Lovelace" gives "AML".</summary>
    public static string InitialsOf(string name) =>
        string.Concat(name.Split([' ', '-', '.'], StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpper(w[0], CultureInfo.CurrentCulture)));

    static readonly string[] Handwriting = ["script", "hand", "brush", "signature", "caveat", "dancing", "pacifico", "satisfy", "vibes", "allura", "sacramento", "kalam", "cursive", "chancery", "comic"];

    /// <summary>The installed families, handwriting ones apart, each list sorted and without repeats.</summary>
    public static (List<string> Script, List<string> Other) Faces(IEnumerable<string> names)
    {
        var all = names.Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        var script = all.Where(n => Handwriting.Any(h => n.Contains(h, StringComparison.OrdinalIgnoreCase))).ToList();
        return (script, [.. all.Except(script)]);
    }

    /// <summary>The face a typed signature starts in: the first handwriting one, else the first.</summary>
    public static string DefaultFace(IEnumerable<string> names) =>
        Faces(names) is var (script, other) && script.Count > 0 ? script[0] : other.FirstOrDefault() ?? "";

    public static string DateTip(DateTime today) =>
        $"Places the date ({today.ToString("d MMM yyyy", CultureInfo.CurrentCulture)}) beside a signature";

    /// <summary>The Tool Chest entry for a signature picture.</summary>
    public static JsonObject Entry(string name, byte[] png, double aspect, string how, bool initials, string ink) => new()
    {
        ["type"] = "stamp",
        ["name"] = initials ? name + " (initials)" : name,
        ["set"] = Set,
        ["preset"] = new JsonObject
        {
            ["picture"] = "data:image/png;base64," + Convert.ToBase64String(png),
            ["aspect"] = aspect,
            ["signature"] = how,
            ["initials"] = initials,
            ["ink"] = ink,
        },
    };

    public static bool IsSignature(ToolPreset preset) => preset.Set == Set && Picture(preset) is not null;

    /// <summary>The signature's PNG, or null when the preset carries no readable picture.</summary>
    public static byte[]? Picture(ToolPreset preset)
    {
        const string prefix = "data:image/png;base64,";
        if (preset.Preset?["picture"] is not JsonValue v || !v.TryGetValue<string>(out var url) || !url.StartsWith(prefix, StringComparison.Ordinal))
            return null;
        try { return Convert.FromBase64String(url[prefix.Length..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>The saved signatures with their place in the Tool Chest.</summary>
    public static List<(int, ToolPreset)> Saved(IReadOnlyList<string> chest)
    {
        var saved = new List<(int, ToolPreset)>();
        for (var i = 0; i < chest.Count; i++)
            if (ToolPreset.Parse(chest[i]) is { } preset && IsSignature(preset)) saved.Add((i, preset));
        return saved;
    }

    /// <summary>The chest with these signatures in place of any saved under the same names.</summary>
    public static List<string> Replacing(IReadOnlyList<string> chest, IReadOnlyList<JsonObject> entries)
    {
        var names = entries.Select(e => Markup.Text(e, "name")).ToHashSet(StringComparer.Ordinal);
        return [.. chest.Where(json => ToolPreset.Parse(json) is not { } p || !IsSignature(p) || !names.Contains(p.Name)),
                .. entries.Select(e => e.ToJsonString())];
    }

    /// <summary>Sets the stamp tool to the signature, with today's date beside it when asked.</summary>
    public static string ApplyScript(ToolPreset preset, bool dateBeside)
    {
        var json = JsonNode.Parse(preset.Json)!.AsObject();
        if (json["preset"] is JsonObject options)
            options["date"] = dateBeside ? DateTime.Today.ToString("d MMM yyyy", CultureInfo.CurrentCulture) : null;
        return (ToolPreset.Parse(json.ToJsonString()) ?? preset).ApplyScript(sticky: false);
    }
}
