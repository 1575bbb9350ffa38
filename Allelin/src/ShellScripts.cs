namespace Allelin;

/// <summary>
/// The Windows window's scripts for the page, answered through WebView2's
/// <c>window.chrome.webview.postMessage</c>: opening the document, exporting a copy, restacking
/// markups and the one-key tools' map.
/// </summary>
internal static class ShellScripts
{
    /// <summary>Run before the page's own scripts in every document the view creates: the one-key
    /// tools' map (catalog key to tool name), kept where the page can read it.</summary>
    public static string DocumentCreated(IReadOnlyDictionary<string, string> toolKeys) =>
        "window.allelinToolKeys = " + Js.Arg(toolKeys) + ";";

    /// <summary>A changed shortcut map: kept as at creation, and handed to the page when it takes it.</summary>
    public static string ToolKeys(IReadOnlyDictionary<string, string> toolKeys) =>
        DocumentCreated(toolKeys)
        + " if (window.allelin && typeof window.allelin.setToolKeys === 'function') window.allelin.setToolKeys(window.allelinToolKeys); 0";

    /// <summary>Opens the registered document under its name; a recovered open says so.</summary>
    public static string Open(string url, string name, bool recovered) =>
        "if (typeof window.allelin.setDocumentName === 'function') window.allelin.setDocumentName(" + Js.Arg(name) + "); "
        + "window.allelin.open(" + Js.Arg(url) + (recovered ? ", { recovered: true }" : "") + "); 0";

    /// <summary>Starts an export (<c>exportFlattened</c>, <c>exportSummary</c>). The script ends on
    /// 0, so the answer is a plain number and not the pending promise; a rejected export reaches
    /// the window only through the 'shellCopyFailed' message.</summary>
    public static string Copy(string fn) =>
        PageLabels.Then("window.allelin." + fn + "()")
        + ".catch(function (e) { window.chrome.webview.postMessage({ type: 'shellCopyFailed', fn: " + Js.Arg(fn)
        + ", text: String(e && e.message || e) }); }); 0";

    /// <summary>Moves the markups to the top of the stack (or the bottom), keeping their order.</summary>
    public static string Reorder(IReadOnlyList<string> ids, bool toTop) =>
        Js.Call("model.reorder", ids.ToArray(), toTop) + "; 0";
}
