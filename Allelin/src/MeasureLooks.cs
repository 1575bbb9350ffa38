using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// How a measurement looks: a plain line or a dimension (extension lines, with its ends), where
/// its value sits, whether a radius shows as radius or diameter and how its points are picked, and
/// which of those rows the inspector shows for a measurement type.
/// </summary>
internal static class MeasureLooks
{
    /// <summary>The look's title and whether it is a dimension.</summary>
    public static readonly IReadOnlyList<(string Name, bool Dim)> Looks = [("Line", false), ("Dimension", true)];

    public static readonly IReadOnlyList<(string Name, string Key)> LabelPlaces = [("On the line", "on"), ("Above the line", "above")];

    /// <summary>The title and whether it shows the diameter.</summary>
    public static readonly IReadOnlyList<(string Name, bool Diameter)> RadiusShows = [("Radius", false), ("Diameter", true)];

    public static readonly IReadOnlyList<(string Name, string Key)> RadiusPicks = [("Centre and point", "center"), ("Three points", "threePoint")];

    /// <summary>Which rows show: Style, Text and Offset for lengths (Text and Offset only as a dimension), Show and Pick for a radius, Arcs for a length or polylength that has some.</summary>
    public sealed record Rows(bool Style, bool Text, bool Offset, bool Show, bool Pick, bool Arcs)
    {
        public bool Any => Style || Text || Offset || Show || Pick || Arcs;

        /// <summary>A dimension's start and end: shown with its text and offset.</summary>
        public bool Ends => Offset;
    }

    public static Rows RowsFor(string type, bool dimension, int arcs, bool toolDefaults)
    {
        bool length = type == "measureLength";
        bool radius = type == "measureRadius";
        bool run = length || type == "measurePolylength";
        return new Rows(length, length && dimension, length && dimension, radius, radius, run && !toolDefaults && arcs > 0);
    }

    public static int StyleIndex(bool dimension) => dimension ? 1 : 0;

    /// <summary>A dimension takes ticks at both ends unless it has ends already; a plain line keeps its own.</summary>
    public static JsonObject StylePatch(bool dimension, string lineStart, string lineEnd)
    {
        var patch = new JsonObject { ["dimension"] = dimension };
        if (dimension)
        {
            patch["lineStart"] = lineStart is "" or "none" ? "slash" : lineStart;
            patch["lineEnd"] = lineEnd is "" or "none" ? "slash" : lineEnd;
        }
        return patch;
    }

    /// <summary>The line endings a dimension can take, as the options bar names them.</summary>
    public static readonly IReadOnlyList<(string Name, string Key)> Endings = [.. OptionsModel.LineEndNames.Zip(OptionsModel.LineEndValues, (n, k) => (n, k))];

    /// <summary>An ending's place in <see cref="Endings"/>; none (0) when it is missing or unknown.</summary>
    public static int EndingIndex(string key) => Math.Max(0, Endings.ToList().FindIndex(e => e.Key == key));

    /// <summary>Sets one end (<paramref name="side"/>: lineStart or lineEnd).</summary>
    public static JsonObject EndPatch(string side, int index) => new() { [side] = Endings[Math.Clamp(index, 0, Endings.Count - 1)].Key };

    /// <summary>Makes every arc segment straight again: the geometry's bulges go.</summary>
    public static void Straighten(JsonObject m) => (m["geometry"] as JsonObject)?.Remove("bulges");

    public static int LabelPlaceIndex(string place) => Math.Max(0, LabelPlaces.ToList().FindIndex(p => p.Item2 == place));

    public static JsonObject LabelPlacePatch(int index) => new() { ["labelPlace"] = LabelPlaces[Math.Clamp(index, 0, LabelPlaces.Count - 1)].Item2 };

    public static JsonObject ShowPatch(int index) => new() { ["diameter"] = RadiusShows[Math.Clamp(index, 0, RadiusShows.Count - 1)].Item2 };

    public static int RadiusPickIndex(string pick) => Math.Max(0, RadiusPicks.ToList().FindIndex(p => p.Item2 == pick));

    public static JsonObject PickPatch(int index) => new() { ["radiusPick"] = RadiusPicks[Math.Clamp(index, 0, RadiusPicks.Count - 1)].Item2 };
}
