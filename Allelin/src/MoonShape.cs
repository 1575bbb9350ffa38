namespace Allelin;

/// <summary>The crescent of the dark-mode glyph as two arcs that together close its outline: the outer edge
/// around the full circle's far side, then the inner edge back along the circle that bites it.</summary>
internal static class MoonShape
{
    public static (MoonArc Outer, MoonArc Inner) Crescent(double cx, double cy, double r)
    {
        // The biting circle sits up and to the right, a little smaller than the moon.
        double bx = cx + r * 0.6, by = cy - r * 0.35, br = r * 0.85;
        double dx = bx - cx, dy = by - cy, d = Math.Sqrt(dx * dx + dy * dy);
        double a = (r * r - br * br + d * d) / (2 * d), h = Math.Sqrt(Math.Max(0, r * r - a * a));
        double mx = cx + a * dx / d, my = cy + a * dy / d;
        (double X, double Y) p1 = (mx + h * dy / d, my - h * dx / d), p2 = (mx - h * dy / d, my + h * dx / d);

        double o1 = Math.Atan2(p1.Y - cy, p1.X - cx), o2 = Math.Atan2(p2.Y - cy, p2.X - cx);
        double outer = Turn(o2 - o1);
        // The outer edge keeps away from the bite.
        if (Within(Math.Atan2(dy, dx), o1, outer)) outer -= 2 * Math.PI;

        double i2 = Math.Atan2(p2.Y - by, p2.X - bx), i1 = Math.Atan2(p1.Y - by, p1.X - bx);
        double inner = Turn(i1 - i2);
        // The inner edge runs inside the moon, on the bite's side facing the moon's centre.
        if (!Within(Math.Atan2(-dy, -dx), i2, inner)) inner -= 2 * Math.PI;
        return (new MoonArc(cx, cy, r, o1, outer), new MoonArc(bx, by, br, i2, inner));
    }

    private static double Turn(double angle)
    {
        angle %= 2 * Math.PI;
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }

    private static bool Within(double angle, double start, double sweep) => Turn(angle - start) <= sweep;
}
