using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin
{
    /// <summary>
    /// The markup copy/paste protocol as one pure seam: the script that copies or
    /// cuts the selection, the script that pastes a copied set back, and what the
    /// paste reply means. Kept free of GTK so every branch can be checked without a window.
    /// </summary>
    internal static class MarkupClipboard
    {
        /// <summary>The clipboard format name the copied markups travel under.</summary>
        public const string WindowsFormat = "Allelin.Markups";

        /// <summary>The script's copy primitive.</summary>
        public const string CopyFunction = "copyMarkups";

        /// <summary>The script's cut primitive.</summary>
        public const string CutFunction = "cutMarkups";

        /// <summary>The script's paste primitive.</summary>
        public const string PasteFunction = "pasteMarkups";

        /// <summary>The Edit menu and viewer context-menu label for pasting on the spot.</summary>
        public const string PasteInPlaceTitle = "Paste in Place";

        /// <summary>The paste control's tooltip, naming what the paste does.</summary>
        public const string PasteInPlaceTip = "Paste the copied markups where they were on their sheet";

        /// <summary>The menu label for pasting across sheets, which opens the page picker.</summary>
        public const string PasteOnSheetsTitle = "Paste in Place on Sheets…";

        /// <summary>The tooltip for pasting across sheets, naming what it needs.</summary>
        public const string PasteOnSheetsTip = "Paste the copied markups at the same spot on every sheet, or on the sheets you choose";

        /// <summary>The page picker's title.</summary>
        public const string PasteOnSheetsDialogTitle = "Paste in Place on Sheets";

        /// <summary>The picker's explanation of what pasting across sheets does.</summary>
        public const string PasteOnSheetsNote =
            "The copied markups land where they were on their sheet, at the same spot on each " +
            "sheet chosen. The sheet they were copied from is left as it is. Edit ▸ Undo removes " +
            "them all.";

        /// <summary>The picker's commit button.</summary>
        public const string PasteOnSheetsButton = "Paste";

        /// <summary>The picker's page-list caption.</summary>
        public const string SheetsLabel = "Sheets:";

        /// <summary>The script message a snapshot copy arrives on: the clip text (when the
        /// region held markups) and the bitmap the region rendered, as a data URL.</summary>
        public const string SnapshotMessage = "snapshotCopied";

        /// <summary>What the snapshot's failure snackbar says.</summary>
        public const string SnapshotFailed = "The snapshot couldn't be made. Try a smaller area.";

        /// <summary>The script that copies the selected markups.</summary>
        public static string CopyScript => Js.Value(CopyFunction);

        /// <summary>The script that cuts the selected markups.</summary>
        public static string CutScript => Js.Value(CutFunction);

        /// <summary>The script that pastes <paramref name="text"/> at <paramref name="at"/>.</summary>
        public static string PasteScript(string text, PasteAt at)
            => Js.Value(PasteFunction, text, Options(at));

        /// <summary>
        /// The script that pastes <paramref name="text"/> at the same spot on each of the
        /// <paramref name="pages"/>. One call, so the whole paste lands as one undoable step.
        /// </summary>
        public static string PasteOnSheetsScript(string text, IEnumerable<int> pages)
            => Js.Value(PasteFunction, text, OnSheetsOptions(pages));

        /// <summary>The options behind <see cref="PasteOnSheetsScript"/>, for a caller already
        /// holding page indices.</summary>
        public static JsonObject OnSheetsOptions(IEnumerable<int> pages)
            => new()
            {
                ["inPlace"] = true,
                ["pages"] = new JsonArray(pages.Select(i => (JsonNode)i).ToArray()),
            };

        /// <summary>The paste options for the destination: a context menu's point, in place, or the pointer.</summary>
        public static JsonObject Options(PasteAt at) => at switch
        {
            PasteAt.Context => new JsonObject { ["at"] = "context" },
            PasteAt.InPlace => new JsonObject { ["inPlace"] = true },
            _ => new JsonObject { ["at"] = "pointer" },
        };

        /// <summary>
        /// Whether some clipboard text is a allelin-markups set: a JSON object carrying
        /// markups. The gate for offering a paste at all, so an ordinary text clipboard
        /// never lights the menu entries.
        /// </summary>
        public static bool IsMarkups(string text)
        {
            // IsNullOrWhiteSpace must run first: it guarantees TrimStart() leaves at least one
            // character, so [0] cannot throw. The '{' check turns ordinary clipboard text away
            // without paying for a parse.
            if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] != '{') return false;
            try
            {
                if (JsonNode.Parse(text) is not JsonObject o) return false;
                // An empty markups array counts as no set, so a copy of nothing never offers a
                // paste.
                if (o["markups"] is not JsonArray a || a.Count == 0) return false;
                // && binds tighter than ||, so this reads as (kind is the string "allelin-markups")
                // or (allelinMarkups present). The kind check comes before GetValue<string>, which
                // throws InvalidOperationException on a non-string; the catch below takes only
                // JsonException. A JSON null allelinMarkups reads as absent.
                return o["kind"] is { } k && k.GetValueKind() == JsonValueKind.String &&
                        o["kind"]!.GetValue<string>() == "allelin-markups" ||
                    o["allelinMarkups"] is not null;
            }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Parse the paste script's JSON reply, {"ok":true,"n":2,"skipped":1,
        /// "sheets":3} or {"ok":false,"reason":"…"}. Absent or malformed reads as an
        /// empty unsuccessful result.
        /// </summary>
        public static PasteResult ReadResult(string json)
        {
            // Whitespace-only replies fall through to the parse, which throws and is caught.
            if (string.IsNullOrEmpty(json)) return PasteResult.None;
            try
            {
                // A reply that parses to an array, a number or JSON null reads as None.
                if (JsonNode.Parse(json) is not JsonObject o) return PasteResult.None;
                // Only the literal true succeeds; "true" as a string or 1 reads as failure.
                bool ok = o["ok"] is { } k && k.GetValueKind() == JsonValueKind.True;
                int n = IntOf(o["n"]), skipped = IntOf(o["skipped"]);
                // The string-kind guard keeps GetValue<string> from throwing on a non-string
                // reason, which the JsonException catch would not take.
                string reason = o["reason"] is { } r && r.GetValueKind() == JsonValueKind.String
                    ? o["reason"]!.GetValue<string>() : "";
                // Sheets comes last in the record, after reason, whatever the reply's field order.
                return new PasteResult(ok, n, skipped, reason, IntOf(o["sheets"]));
            }
            catch (JsonException) { return PasteResult.None; }
        }

        /// <summary>The note a single-sheet paste leaves: a skip count or an error worth naming, else silence.</summary>
        public static string? Note(PasteResult r)
        {
            // A clean paste leaves no note at all.
            if (r.Ok && r.Skipped == 0) return null;
            // With n=2 and skipped=1 this reads "Pasted 2 markups; 1 placed PDF left out (…)".
            if (r.Ok) return $"Pasted {Plural(r.Count, "markup")}; {Plural(r.Skipped, "placed PDF")} left out (a placed PDF pastes only into the document it was placed in)";
            // A failure with no reason stays silent rather than showing a bare "Couldn't paste: ".
            return r.Reason.Length == 0 ? null : "Couldn't paste: " + r.Reason;
        }

        /// <summary>
        /// The note a sheet-list paste leaves: how many markups on how many sheets, plus
        /// the skips on each, or an error worth naming, else silence.
        /// </summary>
        public static string? OnSheetsNote(PasteResult r)
        {
            // Same failure rule as Note: a reason is named, an empty one is silence.
            if (!r.Ok) return r.Reason.Length == 0 ? null : "Couldn't paste: " + r.Reason;
            // With n=2 and sheets=3 this reads "Pasted 2 markups on 3 sheets". Unlike Note, an ok
            // result always produces a note.
            string copies = "Pasted " + Plural(r.Count, "markup") + " on " + Plural(r.Sheets, "sheet");
            // <= 0 keeps a negative skip count as silent as zero.
            return r.Skipped <= 0 ? copies
                : copies + "; " + Plural(r.Skipped, "placed PDF") + " left out on each (a placed PDF pastes only into the document it was placed in)";
        }

        // "1 markup", "3 markups": the notes read as sentences, not counters.
        static string Plural(int n, string word) => n == 1 ? "1 " + word : $"{n} {word}s";

        /// <summary>
        /// Parse the snapshot copy's message: <c>{"clip":"…","png":"data:image/png;base64,…"}</c>,
        /// or <c>{"failed":true}</c>. A field absent or malformed reads as no clip and no
        /// bitmap. A non-markups clip is no clip either, the same gate a paste uses.
        /// </summary>
        public static SnapshotCopy ReadSnapshot(JsonElement m)
        {
            // A non-object message is None, not Failed; only an explicit "failed": true counts as
            // failure.
            if (m.ValueKind != JsonValueKind.Object) return SnapshotCopy.None;
            // A failure wins over any clip or png the same message carries.
            if (m.TryGetProperty("failed", out var f) && f.ValueKind == JsonValueKind.True)
                return new SnapshotCopy(true, "", null);
            string clip = m.TryGetProperty("clip", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString() ?? "" : "";
            // A missing or corrupt bitmap leaves Png null but keeps the clip.
            byte[]? png = m.TryGetProperty("png", out var p) && p.ValueKind == JsonValueKind.String
                ? DataUrlBytes(p.GetString()) : null;
            // A clip that fails IsMarkups is dropped, so a snapshot never hands on something a
            // paste would refuse.
            return new SnapshotCopy(false, IsMarkups(clip) ? clip : "", png);
        }

        /// <summary>
        /// The bytes of a base64 data URL ("data:image/png;base64,…"). Null for anything else.
        /// </summary>
        public static byte[]? DataUrlBytes(string? url)
        {
            // The match is ordinal and case-sensitive: "DATA:" is refused.
            if (url is null || !url.StartsWith("data:", StringComparison.Ordinal)) return null;
            // The base64 alphabet holds no comma, so the first comma ends the header.
            int comma = url.IndexOf(',');
            // Any media type passes as long as ";base64" sits right before the comma.
            // "data:image/png;base64,AAAA" decodes; "data:text/plain,hi" returns null.
            if (comma < 0 || !url.AsSpan(0, comma).EndsWith(";base64", StringComparison.Ordinal)) return null;
            try { return Convert.FromBase64String(url[(comma + 1)..]); }
            catch (FormatException) { return null; }   // corrupt data URL: nothing
        }

        /// <summary>An int off a JSON property, 0 when absent or the wrong shape.</summary>
        internal static int IntOf(JsonNode? n)
            => n is not null && n.GetValueKind() == JsonValueKind.Number ? n.GetValue<int>() : 0;
    }

    /// <summary>
    /// One snapshot copy's outcome as the script reported it: the allelin-markups clip
    /// (the region's markups, empty when it held none) and the bitmap of the region.
    /// Failed reads off the script's {"failed":true}; Png is the decoded PNG, null when
    /// the bitmap was missing or corrupt.
    /// </summary>
    internal sealed record SnapshotCopy(bool Failed, string Clip, byte[]? Png)
    {
        /// <summary>
        /// None is neither a failure nor a result: no clip and no bitmap.
        /// </summary>
        public static readonly SnapshotCopy None = new(false, "", null);
    }
}
