using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The selection's numbering as the inspector shows it: whether its boxes are numbered (all, some,
/// none), and the first numbered box's sequence — its key, prefix, suffix, format, step and padding.</summary>
internal sealed record SequenceView(SequenceCheck Check, string Key, string Prefix, string Suffix, int FormatIndex, int Step, int Padding)
{
    public bool HasSequence => Key.Length > 0;

    /// <summary>Reads the boxes' "sequence" objects ({ key, prefix, suffix, format, step, padding }).</summary>
    public static SequenceView From(IReadOnlyList<JsonObject> marks)
    {
        var numbered = marks.Where(m => m["sequence"] is JsonObject).ToList();
        var check = numbered.Count == 0 ? SequenceCheck.Off : numbered.Count == marks.Count ? SequenceCheck.On : SequenceCheck.Mixed;
        if (numbered.Count == 0) return new SequenceView(check, "", "", "", 0, 1, 0);
        var s = (JsonObject)numbered[0]["sequence"]!;
        return new SequenceView(check, Markup.Text(s, "key"), Markup.Text(s, "prefix"), Markup.Text(s, "suffix"),
            Math.Max(0, Sequences.Formats.ToList().FindIndex(f => f.Id == Markup.Text(s, "format"))),
            PageTools.Int(s["step"], 1), Math.Max(0, PageTools.Int(s["padding"], 0)));
    }
}
