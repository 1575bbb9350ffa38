using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The viewer-side half — copy markups into a new PDF in the user's own
/// session, where no Allelin key exists (<c>docs/markups/export.md</c>).
/// </summary>
/// <remarks>
/// Pure: the entry point the running page exposes, the call made into it, and
/// how an answer is read. Kept free of GTK and WebKit so <c>ClientCopyPageProbe</c>
/// can verify them without a machine. Like the markup session in
/// <c>MarkupsPage</c>, the copy lives in the page — no persistence, nothing
/// leaves the device.
/// </remarks>
internal static class ClientCopyPage
{
    /// <summary>
    /// The exporter, resolved at call time: a page without it fails in one
    /// catchable line rather than a ReferenceError that lands past the catch.
    /// </summary>
    public const string Function = "clientCopy.export";

    /// <summary>
    /// Every function the page exposes, namespace by namespace.
    /// Failure-reporting: on a miss the caller reports what IS there
    /// instead of a dead end. Only the function NAMES are read — the same
    /// nothing-leaves-the-device rule the markup capture keeps.
    /// </summary>
    /// <remarks>
    /// The namespaces, not just <see cref="Function"/>: a harness that still
    /// clicks Present when presentation didn't exist let a Start() that was
    /// never called read as a green run. Two namespaces now, so widening
    /// it is how the next export announces itself. Quoting <c>typeof o[f]</c>
    /// in the task — a runtime-bridged .NET object doesn't enumerate.
    /// </remarks>
    public const string FunctionNamesScript =
        "['clientCopy', 'presentation']" +
        ".reduce(function (out, o) { return out.concat(window.allelin && window.allelin[o]" +
        " ? Object.keys(window.allelin[o]).filter(function (k) {" +
        " return typeof window.allelin[o][k] === 'function'; })" +
        ".map(function (k) { return o + '.' + k; }) : []); }, [])";

    /// <summary>The export summary, or null when the page has no exporter.</summary>
    public const string SummaryBody =
        "return window.allelin.clientCopy ? JSON.parse(window.allelin.clientCopy.summary()) : null;";

    /// <summary>
    /// The body reads options, the one key ExportArgs sets, so renaming either side breaks the
    /// call. It awaits the exporter, so the reply is the settled result rather than a promise, and
    /// Timeout bounds how long the caller waits.
    /// </summary>
    public const string ExportBody = "return await window.allelin.clientCopy.export(options);";

    /// <summary>The export's options (<c>docs/markups/export.md</c>).</summary>
    public static JsonObject ExportArgs(ClientCopyOptions options) => new()
    {
        ["options"] = options.ToJson()
    };

    /// <summary>
    /// A finished copy's report: markups kept and markups left behind, and
    /// whether geometry came out as a stamp.
    /// </summary>
    public static (int Kept, int Left, bool Flattened) Report(JsonElement m) => (
        PageMessage.Int(m, "kept"),
        PageMessage.Int(m, "left"),
        PageMessage.Int(m, "flattened") > 0);

    /// <summary>Whether a message is the copy being finished.</summary>
    public static bool IsClientExport(JsonElement m) => PageMessage.Str(m, "kind") == "client";

    /// <summary>
    /// Generous on purpose: a copy walks the whole document and draws every
    /// page a second time.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
}
