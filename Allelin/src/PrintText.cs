using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The print dialog's words, and what it hands the page when composing the copy.</summary>
internal static class PrintText
{
    /// <summary>How long composing a print copy may take.</summary>
    public static readonly TimeSpan ComposeTimeout = TimeSpan.FromMinutes(20);

    public static JsonObject ComposeArgs(JsonObject options) => new() { ["options"] = options.DeepClone() };

    public static string DpiTitle(int dpi) => dpi.ToString(CultureInfo.InvariantCulture) + " dpi";

    public static string Composing(int sheets) => sheets == 1
        ? "Preparing 1 sheet…"
        : string.Create(CultureInfo.InvariantCulture, $"Preparing {sheets} sheets…");

    public static string PdfName(string document) => Path.GetFileNameWithoutExtension(document) + " (print).pdf";

    /// <summary>The page's progress while composing: {done, total} as a line, or its own text.</summary>
    public static string? ProgressText(JsonElement value)
    {
        var node = PageTools.Node(value);
        if (node is JsonValue) return PageTools.Str(node) is { Length: > 0 } s ? s : null;
        var done = PageTools.Int(node?["done"], -1);
        var total = PageTools.Int(node?["total"], 0);
        return done >= 0 && total > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Preparing sheet {Math.Min(done + 1, total)} of {total}…")
            : null;
    }

    /// <summary>Why the printer wasn't driven, and what happens instead (the copy opens in a print window).</summary>
    public static string WindowsFallbackBody(string printer, string reason) =>
        printer + " didn't take the sheets (" + reason + ").\nThe print copy opens in a print window instead; print it from there.";

    public static string SentBody(string title, string printer, string summary, string lpMessage) =>
        "\"" + title + "\" went to " + printer + (summary.Length > 0 ? " (" + summary + ")" : "") + "."
        + (lpMessage.Length > 0 ? "\n" + lpMessage : "");
}
