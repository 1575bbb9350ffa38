namespace Allelin;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Copies sheets from a document, and pastes them back into a document of the same app.
///
/// <para>The copy is a file of its own in the temp folder. It lasts until the next
/// Copy Sheets; a markup copied after it takes Paste over until sheets are copied
/// again.</para>
/// </summary>
static class SheetClipboard
{
    /// <summary>
    /// Gate guards _current and _markupsNewer together, so Paste never sees one changed without the
    /// other.
    /// </summary>
    static readonly object Gate = new();
    static CopiedSheets? _current;
    static bool _markupsNewer;

    /// <summary>The script that asks the page to copy the given pages into a file.</summary>
    public const string CopyBody = "return await window.allelin.copyPages(indexes, opts);";

    /// <summary>The script that asks the page to insert the copied file at a place.</summary>
    public const string PasteBody = "return await window.allelin.insertPages(source, at, opts);";

    public const string CopyMenuTitle = "Copy Sheets";
    public const string PasteMenuTitle = "Paste Sheets";
    public const string NewMenuTitle = "New from Copied Sheets…";
    public const string PasteNewTitle = "Paste as New Document…";
    public const string NothingTip = "Copy sheets first: select them in a document's Sheets and choose Copy Sheets.";
    public const string GoneTitle = "The copied sheets are no longer there";
    public const string CopyFailedTitle = "Couldn't copy the sheets";
    public const string NewTitle = "New Document from Copied Sheets";
    public const string NewOpenTitle = "That document is open";

    /// <summary>The copy available, or null when there is none.</summary>
    public static CopiedSheets? Current { get { lock (Gate) return _current; } }

    /// <summary>The copy still on disk: what Paste uses. Null when there is none.</summary>
    public static CopiedSheets? Available
    {
        // Current is read once, so the file check and the returned copy are the same object even
        // if Keep runs meanwhile. A copy whose file has gone counts as none.
        get { var c = Current; return c is not null && File.Exists(c.File) ? c : null; }
    }

    /// <summary>How many sheets are in the copy: 0 when there is none.</summary>
    public static int Count => Available?.Count ?? 0;

    /// <summary>The folder copies are carried in: by default inside the temp folder.</summary>
    public static string Folder(string? root = null) => Path.Combine(root ?? Path.GetTempPath(), "Allelin copied sheets");

    /// <summary>A fresh file for the next copy.</summary>
    public static string NewFile(string? root = null)
    {
        var folder = Folder(root);
        Directory.CreateDirectory(folder);
        // Each copy gets its own name, so the file Keep deletes is never the one just written.
        return Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
    }

    /// <summary>
    /// Keeps copy as the clipboard's, and deletes the copy it replaces.
    /// <paramref name="quiet"/> keeps the markup choice as it is.
    /// </summary>
    public static void Keep(CopiedSheets copy, bool quiet = false)
    {
        CopiedSheets? old;
        lock (Gate)
        {
            old = _current;
            _current = copy;
            // A fresh copy of sheets is newer than any markup, so Paste takes the sheets again;
            // quiet leaves whichever was newer as it was.
            if (!quiet) _markupsNewer = false;
        }

        // The file is deleted outside the lock. The same file, compared without case, is not
        // deleted, because it is now the current copy.
        if (old is not null && !string.Equals(old.File, copy.File, StringComparison.OrdinalIgnoreCase))
            TryDelete(old.File);
    }

    /// <summary>
    /// A markup copied after the last copy of sheets becomes what Paste lays down,
    /// so both Copy Sheets and copying a markup have an effect of their own.
    /// </summary>
    public static void MarkupsCopied() { lock (Gate) _markupsNewer = true; }

    /// <summary>True when Paste should lay down the sheets, not the markups.</summary>
    public static bool PasteTakesSheets(bool markupsOnClipboard)
    {
        // Sheets win unless markups are on the clipboard and were copied after them. With no copy
        // kept, Paste never takes sheets.
        lock (Gate) return _current is not null && !(markupsOnClipboard && _markupsNewer);
    }

    /// <summary>Forgets the copy and deletes the folder copies are carried in, as the app quits.</summary>
    public static void Clear(string? root)
    {
        lock (Gate) { _current = null; _markupsNewer = false; }
        try { Directory.Delete(Folder(root), recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static void TryDelete(string file)
    {
        // A file that can't be deleted is left in the temp folder. Only IO and access errors are
        // swallowed; others still propagate.
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static JsonObject CopyArgs(JsonArray refs, string exportUrl) => new()
    {
        ["indexes"] = refs.DeepClone(),
        ["opts"] = new JsonObject { ["url"] = exportUrl }
    };

    /// <summary>
    /// The copy the page answered with: how many pages went in, their labels and
    /// titles, and the document they came from. Null when the answer holds no pages.
    /// </summary>
    public static CopiedSheets? FromAnswer(JsonElement value, string file, string? documentPath)
    {
        // Without a positive whole "pages" count that fits an int, there is no copy.
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty("pages", out var pages) ||
            pages.ValueKind != JsonValueKind.Number ||
            !pages.TryGetInt32(out var count) || count <= 0) return null;

        // With no document path the source is "", which NewName treats as having no source.
        return new CopiedSheets(file, count,
            StringsOf(value, "labels", count), StringsOf(value, "titles", count),
            documentPath is null ? "" : Path.GetFileNameWithoutExtension(documentPath),
            documentPath is null ? null : Path.GetDirectoryName(documentPath));
    }

    /// <summary>
    /// Always exactly n entries: short arrays are padded with null and long ones cut. Non-strings
    /// and empty strings become null; for example, n 3 and ["A", 5] give ["A", null, null].
    /// </summary>
    internal static List<string?> StringsOf(JsonElement v, string name, int n)
    {
        var list = new List<string?>();
        if (v.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.Array)
            foreach (var item in x.EnumerateArray())
                list.Add(item.ValueKind == JsonValueKind.String && (item.GetString() is { Length: > 0 } s) ? s : null);
        while (list.Count < n) list.Add(null);
        return [.. list.Take(n)];
    }

    /// <summary>
    /// Where a selected paste goes, as the argument of the page's insertPages: before all of the current
    /// selection, or after it; never reordering what is already there. The result is where the copied
    /// sheets begin.
    /// </summary>
    public static (JsonNode At, int First) Place(SheetPastePlace place, IReadOnlyList<int> selected, int count, Func<int, JsonNode> refOf)
    {
        // Out-of-range and repeated indexes are dropped and the rest sorted, so the ends are the
        // selection's ends. For example, {5, 2, 9} in 6 pages gives [2, 5]: After goes after 5 and
        // starts at 6, Before goes before 2 and starts at 2.
        var shown = new HashSet<int>(selected.Where(i => i >= 0 && i < count)).OrderBy(i => i).ToList();
        if (place == SheetPastePlace.After && shown.Count > 0)
            return (new JsonObject { ["after"] = refOf(shown[^1]) }, shown[^1] + 1);
        if (place == SheetPastePlace.Before && shown.Count > 0)
            return (new JsonObject { ["before"] = refOf(shown[0]) }, shown[0]);
        // Nothing in the selection is a page of the document: paste at the end.
        return (new JsonObject { ["end"] = true }, count);
    }

    /// <summary>
    /// The arguments of the page's insertPages: the copied file, where it goes,
    /// and the copy's labels and titles.
    /// </summary>
    public static JsonObject PasteArgs(string source, JsonNode at, CopiedSheets copy) => new()
    {
        ["source"] = source,
        ["at"] = at.DeepClone(),
        ["opts"] = new JsonObject
        {
            ["labels"] = new JsonArray(copy.Labels.Select(l => l is null ? null : (JsonNode)l).ToArray()),
            ["titles"] = new JsonArray(copy.Titles.Select(t => t is null ? null : (JsonNode)t).ToArray()),
            ["pasted"] = true
        }
    };

    /// <summary>What the window selects after a paste: the sheets it brought, in order.</summary>
    public static IReadOnlyList<int> SelectionAfterPaste(int first, int count) => Enumerable.Range(first, Math.Max(0, count)).ToList();

    public static string CopyTitle(int n) => n <= 1 ? "Copy Sheet" : string.Format(CultureInfo.CurrentCulture, "Copy {0} Sheets", n);
    /// <summary>
    /// With nothing copied, the plain menu title is used.
    /// </summary>
    public static string PasteTitle(int n) => n <= 0 ? PasteMenuTitle : n == 1 ? "Paste Sheet" : string.Format(CultureInfo.CurrentCulture, "Paste {0} Sheets", n);
    public static string PasteBeforeTitle(int n) => PasteTitle(n) + " Before";
    public static string CopiedNote(int n) => $"{(n == 1 ? "1 sheet copied" : $"{n} sheets copied")}: choose Paste Sheets in any document's Sheets (Ctrl+V there).";
    public static string GoneBody(string app) => $"Copy them again from their document: the copy lasts until the next Copy Sheets or until {app} closes.";
    public static string NewName(CopiedSheets c) => string.IsNullOrEmpty(c.Source)
        ? "Copied sheets.pdf" : $"{c.Source} {(c.Count == 1 ? "sheet" : $"{c.Count} sheets")}.pdf";
    public static string NewOpenBody(string name) => $"\"{name}\" is open. Choose another name for the new document.";
}
