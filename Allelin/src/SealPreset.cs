using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A professional's seal as Seal Set puts it on sheets: the seal and signature pictures (Tool Chest
/// stamps, by name), the licensee lines and statement, where it sits on the sheet (in points from a
/// corner), and how each file is signed digitally when signing is on.
/// </summary>
internal sealed class SealPreset
{
    public string Name { get; set; } = "My seal";
    public string? SealName { get; set; }
    public string? SignatureName { get; set; }
    public string LicenseeName { get; set; } = "";
    public string License { get; set; } = "";
    public string State { get; set; } = "";
    public string Firm { get; set; } = "";
    public string Statement { get; set; } = "";
    public string Corner { get; set; } = "br";
    public double Dx { get; set; } = 36;
    public double Dy { get; set; } = 36;
    public double Width { get; set; } = 108;
    public double FontSize { get; set; } = 7;
    public bool SignOn { get; set; }
    public string Certificate { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Location { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Appearance { get; set; } = "box";
    public bool Lock { get; set; }

    public static readonly IReadOnlyList<(string Id, string Name)> Corners =
        [("br", "Bottom right"), ("bl", "Bottom left"), ("tr", "Top right"), ("tl", "Top left")];

    public static readonly IReadOnlyList<(string Id, string Name)> Appearances =
        [("box", DigitalSignText.PlaceBox), ("picture", DigitalSignText.PlaceOverPicture), ("invisible", DigitalSignText.PlaceInvisible)];

    /// <summary>A fresh preset for the author; n &gt; 0 numbers it.</summary>
    public static SealPreset New(string author, int n) => new()
    {
        Name = n > 0 ? $"Seal {n}" : "My seal",
        LicenseeName = author,
    };

    public SealPreset Clone() => (SealPreset)MemberwiseClone();

    /// <summary>Points shown as inches: 36 gives "0.5".</summary>
    public static string Inches(double points) => (points / 72).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Inches as typed (a comma counts as the decimal point) in points; the fallback when it isn't a number.</summary>
    public static double Points(string inches, double fallback) =>
        double.TryParse(inches.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 && double.IsFinite(v)
            ? Math.Round(v * 72, 2) : fallback;

    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The stored presets; an unreadable store is none.</summary>
    public static List<SealPreset> Load(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<SealPreset>>(json, Json)?.Where(p => p is not null).ToList() ?? []; }
        catch (JsonException) { return []; }
    }

    public static string Save(IEnumerable<SealPreset> presets) => JsonSerializer.Serialize(presets, Json);

    /// <summary>The Tool Chest's picture stamps a seal can be: (shown name, stored name).</summary>
    public static List<(string Name, string File)> SealChoices(IReadOnlyList<string> chest) =>
        [.. Stamps.Custom(chest).Where(s => Stamps.IsPicture(s.Preset) && !Signatures.IsSignature(s.Preset)).Select(s => (s.Preset.Name, s.Preset.Name))];

    /// <summary>The saved signatures' names.</summary>
    public static List<string> SignatureChoices(IReadOnlyList<string> chest) =>
        [.. Signatures.Saved(chest).Select(s => s.Item2.Name).Distinct()];

    /// <summary>A picture stamp's Tool Chest entry for a chosen seal file (an image as a data URL).</summary>
    public static string PictureEntry(string path, string image, double aspect) => new JsonObject
    {
        ["type"] = "stamp",
        ["name"] = SealText.ImportedName(path),
        ["preset"] = new JsonObject { ["picture"] = image, ["aspect"] = aspect },
    }.ToJsonString();

    /// <summary>What the page puts on each sheet: the pictures found in the Tool Chest, the lines,
    /// the statement and the placement. Refused when a named picture is gone or nothing would show.</summary>
    public JsonObject Resolve(IReadOnlyList<string> chest)
    {
        JsonNode? Picture(string? name, bool signature)
        {
            if (name is null) return null;
            var found = signature
                ? Signatures.Saved(chest).Select(s => s.Item2).FirstOrDefault(p => p.Name == name)
                : Stamps.Custom(chest).Select(s => s.Preset).FirstOrDefault(p => p.Name == name && Stamps.IsPicture(p));
            if (found?.Preset?["picture"] is not JsonValue picture)
                throw new SealUnresolved($"The {(signature ? "signature" : "seal")} picture “{name}” is no longer in the Tool Chest. Choose another in Seal Presets….");
            return new JsonObject { ["picture"] = picture.DeepClone(), ["aspect"] = found.Preset["aspect"]?.DeepClone() ?? 1 };
        }
        var seal = Picture(SealName, false);
        var signature = Picture(SignatureName, true);
        if (seal is null && signature is null && Statement.Trim().Length == 0)
            throw new SealUnresolved("This preset has no seal picture, no signature and no statement, so there is nothing to put on the sheets.");
        return new JsonObject
        {
            ["name"] = Name,
            ["seal"] = seal,
            ["signature"] = signature,
            ["statement"] = Statement,
            ["fields"] = Fields(),
            ["corner"] = Corner,
            ["dx"] = Dx,
            ["dy"] = Dy,
            ["width"] = Width,
            ["fontSize"] = FontSize,
        };
    }

    /// <summary>The licensee lines a statement's placeholders are filled from.</summary>
    public JsonObject Fields() => new()
    {
        ["licensee"] = LicenseeName,
        ["license"] = License,
        ["state"] = State,
        ["firm"] = Firm,
    };

    /// <summary>What the verification page lists beside the sheets.</summary>
    public JsonObject VerificationInfo(string? signer)
    {
        var info = Fields();
        info["preset"] = Name;
        info["signer"] = signer;
        info["date"] = DateTime.Now.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);
        return info;
    }

    /// <summary>The page's signing options for this preset, signed as <paramref name="signer"/>
    /// through the document at <paramref name="url"/> (null: the open document).</summary>
    public JsonObject SignOptions(string signer, string? url) => new()
    {
        ["name"] = signer,
        ["reason"] = Reason,
        ["location"] = Location,
        ["contact"] = Contact,
        ["lock"] = Lock,
        ["appearance"] = Appearance,
        ["url"] = url,
    };
}
