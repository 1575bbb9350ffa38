using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// Who else is in a synced document, from the page's <c>presence</c> message
/// (<c>{ clients: [{ client, name, colour, idle, page, selection: [markup ids] }] }</c>): the avatars in
/// the status band (their layout and hit testing), their summary, and the dots on the markups they
/// have selected.
/// </summary>
internal static class Presence
{
    const double Diameter = 18, Step = 14, Left = 2, PillGap = 4, PillPadding = 10;

    /// <summary>How many avatars are drawn; the rest are counted in the "more" pill.</summary>
    public const int MaxShown = 4;

    /// <summary>The markups each parsed person has selected, kept beside them.</summary>
    static readonly ConditionalWeakTable<Collaborator, IReadOnlyList<string>> Selections = new();

    public static IReadOnlyList<Collaborator> Parse(JsonElement message)
    {
        var people = new List<Collaborator>();
        if (!message.TryGetProperty("clients", out var clients) || clients.ValueKind != JsonValueKind.Array) return people;
        foreach (var c in clients.EnumerateArray())
        {
            if (c.ValueKind != JsonValueKind.Object) continue;
            string Str(string key) => c.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var client = Str("client");
            if (client.Length == 0) continue;
            var colour = Str("colour") is { Length: > 0 } col ? col : Str("color") is { Length: > 0 } color ? color : "#808080";
            var idle = c.TryGetProperty("idle", out var i) && i.ValueKind == JsonValueKind.True;
            int? page = c.TryGetProperty("page", out var p) && p.TryGetInt32(out var n) && n >= 0 ? n : null;
            var person = new Collaborator(client, Str("name") is { Length: > 0 } name ? name : "Someone", colour, idle, page);
            if (c.TryGetProperty("selection", out var s) && s.ValueKind == JsonValueKind.Array)
                Selections.Add(person, s.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList());
            people.Add(person);
        }
        return people;
    }

    /// <summary>Collaborators show only when the person wants them and the edition has them.</summary>
    public static IReadOnlyList<Collaborator> Visible(IReadOnlyList<Collaborator> people, bool show, bool pro) =>
        show && pro ? people : [];

    /// <summary>The sheet to go to for a person: theirs, when known, in range and not the one shown.</summary>
    public static int? GoToPage(Collaborator person, int current, int total) =>
        person.Page is int p && p >= 0 && p < total && p != current ? p : null;

    public static string SheetName(string label, int page) =>
        label.Length > 0 ? label : "Sheet " + (page + 1).ToString(CultureInfo.CurrentCulture);

    /// <summary>One line a person: "Ana Ruiz, on A-101 (idle)".</summary>
    public static string Summary(IReadOnlyList<Collaborator> people, Func<int, string> sheetName) =>
        string.Join("\n", people.Select(c => c.Name
            + (c.Page is int p ? ", on " + sheetName(p) : "")
            + (c.Idle ? " (idle)" : "")));

    /// <summary>The markups people have selected, each with the first person's colour and everyone's names.</summary>
    public static IReadOnlyDictionary<string, PresenceDot> Dots(IReadOnlyList<Collaborator> people)
    {
        var names = new Dictionary<string, (string Colour, List<string> Names)>(StringComparer.Ordinal);
        foreach (var person in people)
        {
            if (!Selections.TryGetValue(person, out var ids)) continue;
            foreach (var id in ids)
            {
                if (!names.TryGetValue(id, out var dot)) names[id] = dot = (person.Colour, []);
                dot.Names.Add(person.Name);
            }
        }
        return names.ToDictionary(d => d.Key, d => new PresenceDot(d.Value.Colour, string.Join(", ", d.Value.Names) + " selected this"));
    }

    public static IReadOnlyList<Collaborator> Shown(IReadOnlyList<Collaborator> people) => people.Take(MaxShown).ToList();

    public static int Extra(IReadOnlyList<Collaborator> people) => Math.Max(0, people.Count - MaxShown);

    public static string ExtraText(int extra) => "+" + extra.ToString(CultureInfo.CurrentCulture);

    /// <summary>The left edge of the i-th avatar; each overlaps the one before it.</summary>
    public static double CircleLeft(int index) => Left + index * Step;

    public static double PillLeft(IReadOnlyList<Collaborator> people) =>
        CircleLeft(Shown(people).Count - 1) + Diameter + PillGap;

    /// <summary>The band's width for the avatars and, when some aren't drawn, the pill.</summary>
    public static double Width(IReadOnlyList<Collaborator> people, double pillTextWidth) =>
        people.Count == 0 ? 0
        : Extra(people) > 0 ? PillLeft(people) + pillTextWidth + PillPadding + Left
        : CircleLeft(people.Count - 1) + Diameter + Left;

    /// <summary>The person under a point: the front avatar where they overlap; -1 for none (or the pill).</summary>
    public static int HitIndex(IReadOnlyList<Collaborator> people, double x, double y, double height)
    {
        var centreY = height / 2;
        var shown = Shown(people).Count;
        for (var i = 0; i < shown; i++)
        {
            double dx = x - (CircleLeft(i) + Diameter / 2), dy = y - centreY;
            if (dx * dx + dy * dy <= Diameter * Diameter / 4) return i;
        }
        return -1;
    }
}
