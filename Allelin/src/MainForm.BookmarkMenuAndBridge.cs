/*
 * Drives the bookmark panel's menus, toolbar buttons and drag-and-drop reordering, and bridges the
 * form to the WebView2 page. The bridge serves embedded assets and the open document over two
 * virtual hosts, and takes PUT uploads from the page to save, sign, copy, export, print or
 * batch-save. It also runs scripts in the page. Commands are enabled through HasPageFunction,
 * which answers from the name set DetectPageFunctionsAsync fills, and only while _ready is set. A
 * bookmark drag keeps its rows in _dragBookmarks from lift to drop, and the drag-over, drop and
 * paint steps read that field in between.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    // Rebuilds the bookmark menu with each command's current enabled state.
    private void FillBookmarkMenu(bool withGo)
    {
        var menu = _bookmarkMenu;
        // Each rebuild disposes the old items rather than only removing them. ToList takes a copy
        // first, because disposing a ToolStripItem can take it out of its owner's collection while
        // the loop walks it.
        foreach (var item in menu.Items.Cast<ToolStripItem>().ToList()) item.Dispose();
        menu.Items.Clear();
        // License, edit permission and selection are read once, so every item built in this pass
        // sees the same state.
        bool pro = Edition.IsPro;
        bool can = CanEditBookmarks;
        bool sel = SelectedBookmark != null;
        if (withGo)
        {
            // Go to Bookmark is built directly rather than through Item, so it is never disabled
            // by the license check.
            menu.Items.Add(new ToolStripMenuItem("Go to Bookmark", null, delegate { GoToBookmark(); }));
            menu.Items.Add(new ToolStripSeparator());
        }
        menu.Items.Add(Item("Add Bookmark", delegate { AddBookmarkAsync(false); }, pro, can));
        menu.Items.Add(Item("Add Child Bookmark", delegate
        {
            AddBookmarkAsync(true);
        }, pro, can && sel));
        // Rename is offered only while the filter box is empty, as well as needing edit permission
        // and a selection.
        menu.Items.Add(Item(
            "Rename Bookmark",
            delegate { if (SelectedBookmark is { } node) BeginRename(node); },
            pro,
            can && sel && _bookmarkFilter.Text.Length == 0));
        // BookmarkText.DeleteItem is given a count of 1 for this label, since the command acts on
        // the single selected bookmark.
        menu.Items.Add(Item(BookmarkText.DeleteItem(1), delegate { DeleteBookmark(); }, pro, can && sel));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item(
            "Bookmarks from Sheet Labels…",
            delegate { BookmarksFromSheetLabelsAsync(); },
            pro,
            can && HasPageFunction("sheetBookmarks")));
    }

    /// <summary>A bookmark menu item, enabled only with a license and when it can act now.</summary>
    private static ToolStripMenuItem Item(string text, EventHandler onClick, bool pro, bool enabled) =>
        new(text, null, onClick) { Enabled = pro && enabled };

    /// <summary>Follows the selected bookmark, as a click on it does.</summary>
    private void GoToBookmark()
    {
        // With no bookmark selected this does nothing.
        if (SelectedBookmark is { } node) FollowBookmark(node.Row);
    }

    private void ShowBookmarkMoreMenu()
    {
        _menuFromButton = true;
        // The menu is filled before it is shown so that _bookmarkMenu.Width reflects the new
        // items. For example, a button whose right edge is at 200 and a menu 150 wide place the
        // menu at X = 50, so its right edge lines up with the button, just below the tool strip.
        FillBookmarkMenu(false);
        _bookmarkMenu.Show(_bookmarkTools, new Point(_bookmarkMoreButton.Bounds.Right - _bookmarkMenu.Width, _bookmarkTools.Height));
    }

    private void UpdateBookmarkCommands()
    {
        // The toolbar buttons check edit permission, selection and page functions but not the
        // license. Add and child also need the page's bookmarkHere function, while delete needs
        // only edit permission and a selection.
        bool can = CanEditBookmarks;
        bool sel = SelectedBookmark != null;
        bool here = HasPageFunction("bookmarkHere");
        _bookmarkAddButton.Enabled = can && here;
        _bookmarkChildButton.Enabled = can && sel && here;
        _bookmarkDeleteButton.Enabled = can && sel;
    }

    private void AddBookmarkSheetItems(ToolStripMenuItem sheets)
    {
        // This Item call takes a shortcut key and is a different overload from the license-gated
        // static Item above. The result is wrapped in Feature with the page function name, then
        // Doc, then Gate with Command.Bookmarks.
        _addBookmarkMenuItem = Gate(
            Doc(
                Feature(
                    Item("Add &Bookmark", Keys.None, delegate { AddBookmarkAsync(false); }),
                    "setOutline")),
            Command.Bookmarks);
        _bookmarksFromLabelsMenuItem = Gate(
            Doc(
                Feature(
                    Item("Bookmarks from &Sheet Labels…", Keys.None, delegate { BookmarksFromSheetLabelsAsync(); }),
                    "sheetBookmarks")),
            Command.Bookmarks);
        // The separator goes in before the two bookmark items, so they sit as their own group at
        // the end of the Sheets menu.
        sheets.DropDownItems.Add(new ToolStripSeparator());
        sheets.DropDownItems.Add(_addBookmarkMenuItem);
        sheets.DropDownItems.Add(_bookmarksFromLabelsMenuItem);
    }

    private void AddBookmarkMarkupItem(ToolStripMenuItem markups)
    {
        _bookmarkMarkupMenuItem = Gate(
            Sel(
                Feature(Item("&Bookmark This Markup", Keys.None, delegate { BookmarkMarkupAsync(); }), "bookmarkForMarkup")),
            Command.Bookmarks);
        // The item lands two places after Insert Revision. If Insert Revision is at index 4, the
        // bookmark item goes to 6 and its separator to 7. If Insert Revision is absent, IndexOf
        // gives -1 and the item goes to index 1.
        int index = markups.DropDownItems.IndexOf(_insertRevisionMenuItem) + 2;
        markups.DropDownItems.Insert(index, _bookmarkMarkupMenuItem);
        markups.DropDownItems.Insert(index + 1, new ToolStripSeparator());
    }

    private async Task BookmarkMarkupAsync()
    {
        // The command needs a markup selection, an open document, a license and both page
        // functions; otherwise it only beeps. Only the first selected markup is used.
        if (_selection.Count == 0 || _docId == null || !RequirePro() || !HasPageFunction("setOutline") || !HasPageFunction("bookmarkForMarkup"))
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // The selection is captured before the await, so the new bookmark is placed relative to
        // what was selected when the command started, even if the user clicks elsewhere meanwhile.
        var selected = SelectedBookmark;
        var result = await PageAsync(
            "return JSON.parse(window.allelin.bookmarkForMarkup(id));",
            BookmarkText.MarkupArgs(_selection[0]));
        // The form can close while the page script runs, so nothing is touched once it is
        // disposed.
        if (IsDisposed)
            return;
        var bookmark = BookmarkText.ItemFrom(result);
        if (bookmark == null)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        InsertBookmark(bookmark, selected, false);
    }

    private async Task BookmarksFromSheetLabelsAsync()
    {
        if (_docId == null || !_ready || !RequirePro() || !HasPageFunction("setOutline") || !HasPageFunction("sheetBookmarks"))
            return;
        // With no question to ask, the labels replace the outline. When BookmarkText.ReplaceFor
        // returns null from the dialog answer, the command is cancelled before the page is called.
        bool? doReplace = true;
        var question = BookmarkText.FromLabelsQuestion(_outline.Count, SheetCount);
        if (question is not null)
            doReplace = BookmarkText.ReplaceFor(LabelsDialog.Ask(this, question), _outline.Count);
        if (doReplace is not { } replace)
            return;
        // The script awaits ensureLabels only when the page defines it, then returns the sheet
        // bookmarks parsed from JSON.
        var result = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(window.allelin.sheetBookmarks());", new JsonObject());
        if (IsDisposed)
            return;
        var created = BookmarkText.ItemsFrom(result);
        // An empty result beeps and leaves the outline unchanged.
        if (created.Count == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // A pending rename is settled and the filter is cleared before the outline changes, so the
        // rebuilt tree shows every row. Commit, reveal and rebuild then run in that order.
        EndRename(true);
        if (_bookmarkFilter.Text.Length > 0)
            _bookmarkFilter.Clear();
        _outline.SetAll(created, replace);
        CommitBookmarks();
        RevealBookmarks();
        RebuildBookmarkTree();
    }

    // Bookmark drag: lift a row while bookmarks can be edited and the list isn't filtered.
    private void OnBookmarkDrag(object sender, ItemDragEventArgs e)
    {
        // Nothing is lifted while the list is filtered or read-only, or when the dragged item is
        // not a bookmark row.
        if (!CanEditBookmarks || _bookmarkFilter.Text.Length > 0 || e.Item is not TreeNode item || item.Tag is not OutlineNode node)
            return;
        EndRename(true); // settle a half-made rename before the row leaves under it
        _bookmarkList.SelectedNode = item;
        // DropPlace and the outline's Move both work on a list, although a drag here always
        // carries exactly one row.
        _dragBookmarks = new List<OutlineNode> { node };
        try
        {
            // DoDragDrop blocks until the drag ends. DragOver and Drop run during it, and the
            // finally block clears the drag state and the drop marker even if it throws.
            _bookmarkList.DoDragDrop(item, DragDropEffects.Move);
        }
        finally { _dragBookmarks = null; ShowBookmarkDrop(null, DropZone.Onto); }
    }

    // Where a drop of the dragged bookmarks at the pointer would file them, and whether
    // that move is allowed; a row can't be dropped onto itself.
    private (OutlineNode target, DropZone zone, OutlineNode parent, int index, bool move) DropPlace(Point pointer)
    {
        var moving = _dragBookmarks;
        var at = _bookmarkList.GetNodeAt(pointer);
        if (at?.Tag is not OutlineNode over)
            return (null, DropZone.After, null, -1, true);
        // The pointer's offset within the row becomes a fraction for ZoneAt. For example, a row at
        // Y 40 with height 20 and the pointer at Y 45 gives 0.25. Math.Max keeps a zero-height row
        // from dividing by zero.
        var zone = OutlineTree.ZoneAt((pointer.Y - at.Bounds.Y) / (double)Math.Max(1, at.Bounds.Height));
        var (parent, index) = _outline.Place(over, zone);
        // A move is allowed when CanMove accepts the parent and the drop is not onto one of the
        // rows being moved.
        return (over, zone, parent, index, OutlineTree.CanMove(moving, parent) && !(zone == DropZone.Onto && moving.Contains(over)));
    }

    private void OnBookmarkDragOver(object sender, DragEventArgs e)
    {
        // A drag that did not start in this list leaves _dragBookmarks null and is refused.
        if (_dragBookmarks == null)
        {
            e.Effect = DragDropEffects.None;
            return;
        }
        // DragEventArgs carries screen coordinates, so the pointer is converted to the list's
        // client space before hit-testing.
        var at = _bookmarkList.PointToClient(new Point(e.X, e.Y));
        var (over, zone, _, _, allowed) = DropPlace(at);
        e.Effect = allowed ? DragDropEffects.Move : DragDropEffects.None;
        ShowBookmarkDrop(allowed ? over : null, zone);
        // Near the view's edges the rows keep coming, so a long outline can be
        // dragged to its far ends.
        int band = LogicalToDeviceUnits(18);
        if (at.Y < band)
            _bookmarkList.ScrollLines(true);
        else if (at.Y > _bookmarkList.ClientSize.Height - band)
            _bookmarkList.ScrollLines(false);
    }

    private void OnBookmarkDrop(object sender, DragEventArgs e)
    {
        var moving = _dragBookmarks;
        if (moving == null)
            return;
        // The place is recomputed from the drop point rather than taken from the last DragOver,
        // and the marker is cleared whether or not the move succeeds.
        var (_, _, parent, at, allowed) = DropPlace(_bookmarkList.PointToClient(new Point(e.X, e.Y)));
        ShowBookmarkDrop(null, DropZone.Onto);
        if (!allowed || !_outline.Move(moving, parent, at))
            return;
        // The moved row is kept so the rebuilt tree can select it again.
        var kept = moving[0];
        CommitBookmarks();
        RebuildBookmarkTree(kept);
    }

    private void ShowBookmarkDrop(OutlineNode node, DropZone zone)
    {
        // DragOver fires continuously, so the list is repainted only when the marked row or zone
        // actually changes.
        if (ReferenceEquals(node, _dropBookmark) && zone == _dropZone)
            return;
        _dropBookmark = node;
        _dropZone = zone;
        _bookmarkList.Invalidate();
    }

    /// <summary>The page is ready and defines the named function.</summary>
    private bool HasPageFunction(string name) => _ready && _pageFunctions.Contains(name);

    // Routes the virtual resource and document hosts through this form and wires the page bridge.
    private async Task InitBridgeAsync(CoreWebView2 core)
    {
        AddFilter(core, "https://allelin-res.local/*");
        AddFilter(core, "https://allelin-doc.local/*");
        core.WebResourceRequested += OnWebResourceRequested;
        core.WebMessageReceived += OnWebMessageReceived;
        // The script is registered to run at each document creation and carries the app's key map
        // into the page.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(ShellScripts.DocumentCreated(Tools.PageKeyMap()));
    }

    // Requests from every source kind where the runtime supports it, else the older overload.
    private static void AddFilter(CoreWebView2 core, string uri)
    {
        try
        {
            // The three-argument overload is tried first. The listed exceptions fall back to the
            // context-only overload, which registers the same URI.
            core.AddWebResourceRequestedFilter(uri, CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        }
        catch (Exception ex) when (ex is NotImplementedException or InvalidCastException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            core.AddWebResourceRequestedFilter(uri, CoreWebView2WebResourceContext.All);
        }
    }

    private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (sender is not CoreWebView2 core)
            return;
        var env = core.Environment;
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri))
            return;
        // The path is unescaped and its leading slash removed, so "/a%20b.js" becomes "a b.js".
        string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        if (uri.Host.Equals(DocumentHost, StringComparison.OrdinalIgnoreCase))
        {
            e.Response = ServeDocument(env, path, e.Request);
            return;
        }
        // A request to any other host gets no response set here and continues as the page made it.
        if (!uri.Host.Equals(ResourceHost, StringComparison.OrdinalIgnoreCase))
            return;
        // Document paths under the resource host let the page read documents from the same origin
        // as its assets; the prefix is stripped before the id is looked up.
        if (path.StartsWith(SameOriginDocuments, StringComparison.Ordinal))
        {
            e.Response = ServeDocument(env, path.Substring(SameOriginDocuments.Length), e.Request);
            return;
        }
        e.Response = ServeResource(env, path);
    }

    private static CoreWebView2WebResourceResponse ServeResource(CoreWebView2Environment env, string path)
    {
        var bytes = ResourceBytes(path);
        if (bytes != null)
        {
            // The stream wraps the cached bytes read-only, and the assets may be cached for a day
            // (86400 seconds).
            return env.CreateWebResourceResponse(
                new MemoryStream(bytes, false),
                200,
                "OK",
                $"Content-Type: {ContentType(path)}\r\nContent-Length: {bytes.Length}\r\nAccess-Control-Allow-Origin: *\r\n" +
                "Cache-Control: max-age=86400");
        }
        // The 404 carries the CORS header too, so page code on another origin can see the failure.
        return env.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
    }

    // Embedded app assets, read once and kept.
    private static byte[]? ResourceBytes(string path)
    {
        // Empty paths and paths containing ".." or a backslash are refused before any lookup.
        if (path.Length == 0 || path.Contains("..") || path.Contains('\\'))
            return null;
        if (ResourceCache.TryGetValue(path, out var cached))
            return cached;
        // Only names listed in ResourceNames are served. A missing manifest stream is not cached,
        // so a later request tries again.
        if (!ResourceNames.TryGetValue(path, out var name))
            return null;
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null)
            return null;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return ResourceCache[path] = buffer.ToArray();
    }

    /// <summary>
    /// The extension is lowercased before matching, so "App.JS" is served as JavaScript. Unknown
    /// extensions fall back to octet-stream.
    /// </summary>
    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".wasm" => "application/wasm",
        ".ttf" => "font/ttf",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream",
    };

    // The document host: ranged GET/HEAD reads of the source file, PUTs for saving,
    // signing and written copies, and the CORS preflight.
    private CoreWebView2WebResourceResponse ServeDocument(CoreWebView2Environment env, string id, CoreWebView2WebResourceRequest request)
    {
        id = id.Trim('/');
        switch (request.Method.ToUpperInvariant())
        {
            case "OPTIONS":
                // The preflight allows the Range and Content-Type headers and may be cached for
                // 600 seconds.
                return env.CreateWebResourceResponse(
                    null,
                    204,
                    "No Content",
                    Cors + "\r\nAccess-Control-Allow-Methods: GET, HEAD, PUT, OPTIONS\r\nAccess-Control-Allow-Headers: Range, Content-Type\r\nAccess-Control-Max-Age: 600");
            case "PUT":
                // Sign requests are recognised from the URI before the query kind is read.
                if (DigitalSign.IsSignRequest(request.Uri))
                    return SignFromPage(env, request.Content);
                // The PUT kind comes from the query string; an unparseable URI gives an empty
                // query. Kinds not listed below, such as export and print, go to CopyFromPage.
                var kind = Exports.KindOf(Uri.TryCreate(request.Uri, UriKind.Absolute, out var uri) ? uri.Query : "");
                return kind switch
                {
                    PutKind.Autosave => AutosaveFromPage(env, id, request.Content),
                    PutKind.Save => SaveFromPage(env, id, request.Content),
                    PutKind.File => FileFromPage(env, id, request.Content),
                    PutKind.Batch => BatchFromPage(env, id, request.Content),
                    _ => CopyFromPage(env, id, request.Content, kind),
                };
            case "GET":
            case "HEAD":
                break;
            default:
                return env.CreateWebResourceResponse(null, 405, "Method Not Allowed", Cors + "\r\nAllow: GET, HEAD, PUT, OPTIONS");
        }

        string? source = _docs.SourceOf(id);
        long size;
        try
        {
            // A size of -1 marks a document with no source or a file that cannot be read; both get
            // a 404.
            size = source != null ? new FileInfo(source).Length : -1L;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            size = -1L;
        }
        if (source == null || size < 0L)
            return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);

        // An absent Range header is passed as an empty string. When partial is false, start and
        // end are used as the whole-file span.
        bool partial = ByteRange.TryParse(
            request.Headers.Contains("Range") ? request.Headers.GetHeader("Range") : "",
            size,
            out long start,
            out long end,
            out bool satisfiable);
        if (!satisfiable)
            return env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", $"{Cors}\r\nContent-Range: bytes */{size}");
        // The length is inclusive: bytes 0 to 1023 give 1024. It is clamped at zero, so it is
        // never negative.
        long length = Math.Max(0L, end - start + 1L);
        string headers = $"Content-Type: application/pdf\r\nContent-Length: {length}\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n{Cors}";
        if (partial)
            headers += $"\r\nContent-Range: bytes {start}-{end}/{size}";
        // HEAD gets the same headers as GET but no body stream.
        Stream? content = request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase) ? null : new FileSegmentStream(source, start, length);
        return env.CreateWebResourceResponse(content, partial ? 206 : 200, partial ? "Partial Content" : "OK", headers);
    }

    private CoreWebView2WebResourceResponse SaveFromPage(CoreWebView2Environment env, string id, Stream body)
    {
        string? target = _docs.SaveTargetOf(id);
        if (target == null)
            return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body == null)
        {
            // The message is kept in _saveError as well as sent back, so the form can report it
            // after the page's request fails.
            _saveError = "The drawing view sent no data to save.";
            return Failure(env, 400, "Bad Request", _saveError);
        }
        try
        {
            using (body)
                DocumentStore.Save(target, body);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            // InvalidDataException messages are shown as they are; other errors are described by
            // SafeWriter with the target path.
            _saveError = ex is InvalidDataException ? ex.Message : SafeWriter.Describe(ex, target);
            return Failure(env, 500, "Not Saved", _saveError);
        }
        _saveError = null;
        NoteDocumentSaved(id, target);
        // A save to a new target, or the first save of an unsaved document, commits the target and
        // makes it the current path, the recent entry and the title. A save to the same path skips
        // this.
        if (_path == null || !AppSettings.SamePath(target, _path))
        {
            _docs.CommitTarget(id);
            _path = target;
            AppSettings.AddRecent(target);
            RecentsStore.Shared.NoteOpened(target);
            UpdateTitle();
        }
        return env.CreateWebResourceResponse(null, 200, "OK", Cors + "\r\nContent-Length: 0");
    }

    private CoreWebView2WebResourceResponse CopyFromPage(CoreWebView2Environment env, string id, Stream body, PutKind kind)
    {
        string? target = _docs.PutTargetOf(id, kind);
        if (target == null)
            return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body == null)
        {
            _copyError = "The drawing view sent no data.";
            return Failure(env, 400, "Bad Request", _copyError);
        }
        try
        {
            using (body)
            {
                // Raw exports are written as a plain file, and every other kind goes through
                // WriteCopy.
                if (kind == PutKind.Export && _docs.ExportIsRaw(id))
                    DocumentStore.WriteFile(target, body);
                else
                    DocumentStore.WriteCopy(target, body, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            _copyError = ex is InvalidDataException ? ex.Message : SafeWriter.Describe(ex, target);
            return Failure(env, 500, "Not Written", _copyError);
        }
        _copyError = null;
        // Printing is queued with BeginInvoke, so OnPrintCopy runs on the form's thread after this
        // handler has returned its response.
        if (kind == PutKind.Print)
            BeginInvoke(new Action(() => OnPrintCopy(target)));
        else
            _exportedPath = target;
        return env.CreateWebResourceResponse(null, 200, "OK", Cors + "\r\nContent-Length: 0");
    }

    private CoreWebView2WebResourceResponse BatchFromPage(CoreWebView2Environment env, string id, Stream body)
    {
        string? target = _docs.PutTargetOf(id, PutKind.Batch);
        if (target == null)
            return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body == null)
        {
            _copyError = "The drawing view sent no data.";
            return Failure(env, 400, "Bad Request", _copyError);
        }
        try
        {
            using (body)
                DocumentStore.Save(target, body);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            // The error is prefixed with the file name, as in "plan.pdf: …", so a batch can tell
            // which file failed.
            _copyError = Path.GetFileName(target) + ": " + (ex is InvalidDataException ? ex.Message : SafeWriter.Describe(ex, target));
            return Failure(env, 500, "Not Saved", _copyError);
        }
        // After a successful batch save, the target's autosave entry is removed.
        AutosaveStore.Shared.Remove(target);
        return env.CreateWebResourceResponse(null, 200, "OK", Cors + "\r\nContent-Length: 0");
    }

    private async Task<string?> ExecAsync(string script)
    {
        var core = _webView.CoreWebView2;
        if (core == null || IsDisposed)
            return null;
        // A routed script returns the text "null", the same JSON form ExecuteScriptAsync gives for
        // a script with no value.
        if (RouteToSecond(script))
            return "null";
        try
        {
            return await core.ExecuteScriptAsync(script);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return null; // completed without a result, or a dying environment (shutdown)
        }
    }

    private void Call(string fn, params object[] args)
    {
        // Before the page is ready, calls are dropped rather than queued; otherwise the script is
        // sent without waiting for its result.
        if (_ready)
            ExecAsync(Js.Call(fn, args));
    }

    private void SendOpen()
    {
        // Opening waits for the page, a document id and the end of any pending recovery prompt.
        if (!_ready || _docId == null || _awaitingRecovery)
        {
            return;
        }
        _awaitingFirstPage = true;
        _openError = null;
        // The document URL is DocumentBase plus the id, which ServeDocument answers. The OCR
        // preload script is sent ahead of the open call.
        ExecAsync(OcrPreloadScript() + ShellScripts.Open(DocumentBase + _docId, DisplayName, _recoveredOpen));
    }

    // The functions the loaded page defines: each window.allelin function, plus
    // model.reorder and the compare and overlayPages methods, prefixed with their object.
    private async Task DetectPageFunctionsAsync()
    {
        // ExecuteScriptAsync returns the JSON text as a JSON string, so it is decoded once to get
        // the array text. Entries look like "setOutline", "model.reorder" or "compare.name".
        string json = Js.DecodeString(await ExecAsync(
            "JSON.stringify(Object.keys(window.allelin || {}).filter(function (k) { return typeof window.allelin[k] === 'function'; })\n" +
            "  .concat(window.allelin && window.allelin.model && typeof window.allelin.model.reorder === 'function' ? ['model.reorder'] : [])\n" +
            "  .concat((window.allelin && window.allelin.compare ? Object.keys(window.allelin.compare).filter(function (k) { return typeof window.allelin.compare[k] === 'function'; }).map(function (k) { return 'compare.' + k; }) : []))\n" +
            "  .concat((window.allelin && window.allelin.overlayPages ? Object.keys(window.allelin.overlayPages).filter(function (k) { return typeof window.allelin.overlayPages[k] === 'function'; }).map(function (k) { return 'overlayPages.' + k; }) : [])))"));
        try
        {
            // Names are compared case-sensitively. A null result reads as an empty array.
            _pageFunctions = new HashSet<string>(
                JsonSerializer.Deserialize<string[]>(json ?? "[]") ?? Array.Empty<string>(), StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // Malformed JSON leaves an empty set, so HasPageFunction answers false for every name
            // until the next detection.
            _pageFunctions = new HashSet<string>(StringComparer.Ordinal);
        }
    }

    // Tell the page the author: through setAuthor where the page has it, otherwise on
    // the editor's model object.
    private async Task ApplyAuthorAsync()
    {
        if (!_ready)
            return;
        // The fallback script ends with "; 0", so its result is a plain number rather than the
        // assigned author.
        await ExecAsync(HasPageFunction("setAuthor")
            ? Js.Call("setAuthor", AppSettings.Author)
            : "if (window.allelin && window.allelin.model) window.allelin.model.author = " + Js.Arg(AppSettings.Author) + "; 0");
        // Standards are pushed only after the author has been applied.
        PushStandards();
    }

    private void ApplyDefaultScale()
    {
        if (HasPageFunction("setDefaultScale"))
            Call("setDefaultScale", AppSettings.DefaultScaleValue.ToJson());
    }

    private void ApplyDefaultDepth()
    {
        // Only a positive depth is sent; zero or a negative value leaves the page's own default.
        if (AppSettings.VolumeDepth > 0 && HasPageFunction("setDefaultDepth"))
            Call("setDefaultDepth", AppSettings.VolumeDepth, AppSettings.VolumeDepthUnit);
    }

    // Mirror the app's edition to the page's read-only state.
    private void ApplyReadOnly()
    {
        // The page gets the value EditionRules.ReadOnly computes from the license flag, not the
        // flag itself.
        if (HasPageFunction("setReadOnly"))
            Call("setReadOnly", EditionRules.ReadOnly(Edition.IsPro));
    }
}
