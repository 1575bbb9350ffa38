/*
 * Adapts this computer's AppSettings to IStandardsTarget, so a standard can be applied to the
 * settings or captured from them. Each member reads or writes AppSettings directly and keeps no
 * state of its own.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>This computer's settings as a standard writes into them (and captures them from).</summary>
internal sealed class AppSettingsStandardsTarget : IStandardsTarget
{
    public JsonObject ToolStyle(string tool) => AppSettings.ToolStyle(tool) ?? new JsonObject();

    public void SetToolStyle(string tool, JsonObject style) => AppSettings.SetToolStyle(tool, style);

    public JsonObject DefaultScale => AppSettings.DefaultScaleValue.ToJson();

    public void SetDefaultScale(JsonObject scale)
    {
        // A scale that doesn't parse changes nothing. The name is stored only when it matches a
        // preset, while the precision is stored either way.
        if (Scale.FromJson(scale) is not { } s) return;
        if (Measure.FindPreset(s.Name) != null) AppSettings.DefaultScale = s.Name;
        AppSettings.DefaultPrecision = s.Precision;
    }

    public void SetDepthUnit(string unit)
    {
        // Units outside Measure.DepthUnits are ignored. The current depth is passed back in with
        // the new unit.
        if (Measure.DepthUnits.Contains(unit)) AppSettings.SetVolumeDepth(AppSettings.VolumeDepth, unit);
    }

    /// <summary>The Tool Chest's entries that parse; setting it replaces the chest.</summary>
    public List<JsonObject> ToolChest
    {
        get => AppSettings.ToolChestEntries.Select(e =>
        {
            // Entries that aren't valid JSON, or that parse to something other than an object,
            // become null and are dropped by OfType.
            try { return JsonNode.Parse(e) as JsonObject; } catch (JsonException) { return null; }
        }).OfType<JsonObject>().ToList();
        set => AppSettings.SetToolChestEntries(value.Select(o => o.ToJsonString()));
    }
}
