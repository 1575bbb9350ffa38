using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The page's "calibrate" message: the two points picked on a sheet and how far apart they are
/// there, in page units. Calibrate asks for the real distance between them.
/// </summary>
internal sealed record CalibrateRequest(int PageIndex, IReadOnlyList<(double, double)> Points, double PointsLength)
{
    /// <summary>Reads <c>{ type: 'calibrate', page, points: [[x, y], …], length? }</c>; without a length the first two points' distance counts.</summary>
    public static CalibrateRequest Parse(JsonElement m)
    {
        var points = new List<(double, double)>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("points", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var p in list.EnumerateArray())
                if (p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 2
                    && p[0].ValueKind == JsonValueKind.Number && p[1].ValueKind == JsonValueKind.Number)
                    points.Add((p[0].GetDouble(), p[1].GetDouble()));
        double length = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("length", out var l) && l.ValueKind == JsonValueKind.Number
            ? l.GetDouble()
            : points.Count >= 2 ? Math.Sqrt(Math.Pow(points[1].Item1 - points[0].Item1, 2) + Math.Pow(points[1].Item2 - points[0].Item2, 2)) : 0;
        return new(Math.Max(0, PageMessage.Int(m, "page")), points, double.IsFinite(length) ? length : 0);
    }
}
