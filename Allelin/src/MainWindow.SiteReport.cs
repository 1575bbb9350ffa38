/*
 * Connects the window to the page's site-item, photo, site-report and Site Visits scripts through
 * PageAsync calls, and builds the status bar's snap button and menus. A site item goes from the
 * three-way prompt to optional picture reading, the note-and-status sheet, a photo size and the
 * page's preparation, and ends with one create call. Both report exports go through
 * WriteSiteReportAsync, which leaves the target in _siteReportTarget for OnSiteReportExported to
 * use once. The Photos rows follow the selection through a cache key (_photoRowsFor) and a load
 * counter (_photoLoad), and each edit reads the rows again. After every await the code checks
 * _closed, and the exports also check the document path.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Gtk;

namespace Allelin;

/// <summary>Site items with their photos, the site and field report exports, the Site Visits trigger and the
/// status bar's snap button.</summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// _photoEditable records whether the shown markup's photos may change, and the drop target and
    /// ReplacePhotoListAsync read it; _siteItemOpen keeps OnSiteItemAtAsync from running twice at
    /// once.
    /// </summary>
    private bool _photoEditable, _siteItemOpen;
    /// <summary>
    /// Generation number for photo row fills: each FillPhotoRowsAsync takes the next value, and a
    /// fill whose number is no longer current drops its results.
    /// </summary>
    private int _photoLoad;
    /// <summary>
    /// _photoMarkupId is the markup whose rows are shown and which drops attach to;
    /// _siteReportTarget is the report file waiting for the renderer's announcement.
    /// </summary>
    private string? _photoMarkupId, _siteReportTarget;
    /// <summary>
    /// Built on the first click of the snap button and reused after that.
    /// </summary>
    private PopoverMenu? _snapBandMenu;
    private FormGroup _photosGroup;
    /// <summary>
    /// Key of the last fill, made of the markup id, its photos JSON and the editable flag; null
    /// forces the next ShowPhotoRows to refill.
    /// </summary>
    private string? _photoRowsFor;
    /// <summary>
    /// Feature flags: each entry point below returns early, or hides its UI, when its flag is
    /// false.
    /// </summary>
    private bool _hasSiteItems, _hasSitePhotos, _hasSiteReport, _hasSiteVisits;

    /// <summary>The Site Item tool's prompt: Cancel / No Photos / Choose Photos…, then the item sheet (note and
    /// status), the photo size and the page's preparation of the pictures, in that order.</summary>
    private async Task OnSiteItemAtAsync(SiteItemAt at)
    {
        // A second placement that arrives while the prompt is open is ignored without being
        // cancelled on the page.
        if (_closed || _siteItemOpen) return;
        // Cleared in the finally block, so every early return frees the guard again.
        _siteItemOpen = true;
        try
        {
            // When the licence or the feature rules the item out, the placement the page is
            // holding is dropped instead of left pending.
            if (!Allowed(Command.AddPhoto) || !_hasSiteItems)
            {
                await CancelSiteItemAsync();
                return;
            }
            string heading = SitePhotosText.ItemHeading(at.Label, at.Sheet);
            string answer = await Dialogs.ChooseAsync(Window, heading,
                "Choose the photos of this item, or go on without any. Next you add a note and its status.",
                [("cancel", "Cancel"), ("none", "No Photos"), ("choose", "Choose Photos…")], "choose");
            // After the window closes the flow stops and makes no further page calls.
            if (_closed) return;
            // Any answer other than the two go-on choices cancels the placement.
            if (answer is not ("choose" or "none"))
            {
                await CancelSiteItemAsync();
                return;
            }
            // With "No Photos" this list stays empty, so the photo size and preparation steps
            // below are skipped.
            var items = new List<(string Name, byte[] Bytes)>();
            if (answer == "choose")
            {
                var paths = await ChoosePicturesAsync();
                if (paths.Count == 0 || _closed)
                {
                    await CancelSiteItemAsync();
                    return;
                }
                // Unreadable files are reported, but the readable ones carry on. If none were
                // readable, items ends up empty and the flow goes on like "No Photos".
                var (read, unreadable) = ReadPictures(paths);
                if (unreadable.Count > 0) await Dialogs.InfoAsync(Window,
                    ImagePagesFiles.UnreadableTitle(unreadable.Count),
                    ImagePagesFiles.UnreadableBody(unreadable, read.Count > 0));
                items = read;
            }
            // The sheet is told how many pictures came in; a null result means it was dismissed
            // and cancels the placement.
            var sheet = await SiteItemSheet.AskAsync(Window, heading, SitePhotos.Statuses(StatusNames), items.Count);
            (string Label, string Status) settings;
            if (sheet is { } chosen && !_closed) settings = chosen;
            else
            {
                await CancelSiteItemAsync();
                return;
            }
            // Stays null when there are no pictures or the preparation fails; the item is still
            // created, just without photos.
            JsonNode? photos = null;
            if (items.Count > 0)
            {
                // A null size means the user backed out, and the whole item is cancelled even
                // though pictures were chosen.
                string? size = await PhotoSizeOrAskAsync();
                if (size == null)
                {
                    await CancelSiteItemAsync();
                    return;
                }
                var prepared = await PageAsync(
                    "return JSON.parse(await window.allelin.photos.prepare(items, options));",
                    new JsonObject
                    {
                        ["items"] = SitePhotos.Items(items),
                        ["options"] = PhotoSizes.Options(size),
                    },
                    SitePhotos.PrepareTimeout);
                if (_closed) return;
                // Only an array reply counts as prepared photos. It is parsed again from its raw
                // text into a JsonNode so it can sit inside the JsonObject that CreateArgs builds.
                photos = prepared.Ok && prepared.Value.ValueKind == JsonValueKind.Array
                    ? JsonNode.Parse(prepared.Value.GetRawText())
                    : null;
                if (photos == null)
                {
                    // An object reply carries the page's own "error" text; a failed call gives the
                    // call's error. If both are empty, a fixed sentence is shown instead.
                    string why = prepared.Ok && prepared.Value.ValueKind == JsonValueKind.Object
                        ? SitePhotos.Str(prepared.Value, "error") : prepared.Error;
                    await Dialogs.InfoAsync(Window, "Couldn't add the photos",
                        Capitalised(why.Length > 0 ? why : "The pictures couldn't be read."));
                }
            }
            // Creation runs even after a photo failure, so the note and status are not lost.
            var created = await PageAsync(
                "return window.allelin.siteItem.create(o);",
                new JsonObject { ["o"] = SitePhotos.CreateArgs(at, settings.Label, settings.Status, photos) });
            // A string reply means the item was created. An Ok reply of any other kind is shown as
            // a read-only document.
            if (!_closed && (!created.Ok || created.Value.ValueKind != JsonValueKind.String))
                await Dialogs.InfoAsync(Window, "Couldn't add the site item",
                    created.Ok ? "The document is read-only." : created.Error);
        }
        finally { _siteItemOpen = false; }
    }

    /// <summary>Drops the placement the page still holds; nothing to do before the page is ready.</summary>
    private Task CancelSiteItemAsync()
        => _pageReady
            ? PageAsync("return window.allelin.siteItem.cancel();", new JsonObject())
            : Task.CompletedTask;

    /// <summary>The ids of the listed markups that belong to this document, once each.</summary>
    private List<string> ListedIdsForReport()
        => _list.CsvRows
            .Where(r => r.File.Length == 0 || _path != null && AppSettings.SamePath(r.File, _path))
            .Select(r => r.Id)
            .Distinct()
            .ToList();

    /// <summary>Export site report: the page's defaults for the listed items, the options sheet, a save target
    /// and the renderer's write.</summary>
    private async Task ExportSiteReportAsync()
    {
        // The path is captured here so that every later await can tell whether another document
        // was opened in the meantime.
        if (_docUrl == null || _path is not { } path || !_hasSiteReport || !Allowed(Command.SiteReport)) return;
        var listIds = ListedIdsForReport();
        // The ids go to the page as a JSON array of strings, and the page returns its default
        // options as JSON text.
        var defaults = await PageAsync("return JSON.parse(window.allelin.siteReport.defaults(ids));",
            new JsonObject
            {
                ["ids"] = new JsonArray(listIds.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray()),
            });
        if (_closed) return;
        // If the defaults call fails, the sheet opens with fresh options.
        var options = await SiteReportSheet.AskAsync(Window,
            defaults.Ok ? SiteReportOptions.FromDefaults(defaults.Value) : new SiteReportOptions());
        // Null means the sheet was cancelled. The document checks are repeated because the sheet
        // is modal but asynchronous.
        if (options == null || _closed || _path != path || _docUrl == null) return;
        // Listed is the number of items the chosen options would report; zero stops here with a
        // hint.
        if (options.Listed == 0)
        {
            await Dialogs.InfoAsync(Window, "Couldn't make the site report",
                "There are no items to report. Place site items with the Site Item tool, or choose the list or the selection.");
            return;
        }
        string? target = await Dialogs.SaveFileAsync(Window, "Save Site Report",
            Path.GetDirectoryName(path), SitePhotosText.FileName(path, DateTime.Today), Dialogs.PdfFilter());
        if (target == null || _closed || _path != path || _docUrl == null) return;
        // ".pdf" is added only when the name lacks it and the name as typed is not an existing
        // file. For example, "report" becomes "report.pdf", and the user is asked again because
        // that name may already exist.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed || _path != path || _docUrl == null) return;
        }
        // The report may not overwrite this document or any document open in another window of the
        // app.
        if (AppSettings.SamePath(target, path)
            || _app.Windows.Any(w => w.DocumentPath is { } p && AppSettings.SamePath(p, target)))
        {
            await Dialogs.InfoAsync(Window, "Couldn't make the site report",
                "\"" + Path.GetFileName(target) + "\" is open. Choose another name for the report.");
            return;
        }
        // The options are serialized with the listed ids and signed with the author and firm
        // settings.
        await WriteSiteReportAsync(target, options.ToJson(listIds, AppSettings.Author, AppSettings.ProfileFirm),
            "Couldn't make the site report");
    }

    /// <summary>Points the document's export target at the file and has the renderer write the report; the
    /// target is remembered until the renderer announces the result.</summary>
    private async Task WriteSiteReportAsync(string target, JsonObject options, string failedTitle)
    {
        if (_docUrl == null) return;
        // The export target is set before the page call, so the renderer's write goes to the
        // chosen file.
        DocumentScheme.SetExportTarget(_docUrl, target, false);
        // Kept until OnSiteReportExported takes it. On failure it is cleared, so a later
        // announcement is not matched to this file.
        _siteReportTarget = target;
        var reply = await PageAsync("return await window.allelin.siteReport.export(options);",
            new JsonObject { ["options"] = options }, SitePhotos.ReportTimeout);
        if (_closed) return;
        // An Ok reply only means the export started; success is confirmed when the renderer
        // announces it. A failure is recorded and also shown.
        if (!reply.Ok)
        {
            _siteReportTarget = null;
            ReportFailureMessage("export", reply.Error);
            await Dialogs.InfoAsync(Window, failedTitle, reply.Error);
        }
    }

    /// <summary>The renderer's report of a finished export: consumes the remembered target once.</summary>
    private void OnSiteReportExported((int Items, int Photos, int Pages) report)
    {
        // The target is taken and cleared before any check, so it is used at most once even when
        // the window has closed. An announcement with no pending target is ignored.
        string? target = _siteReportTarget;
        _siteReportTarget = null;
        if (target == null || _closed) return;
        if (Program.Debug)
            Console.Error.WriteLine($"[site-report] {target}: {report.Items} items, {report.Photos} photos, {report.Pages} pages");
        // Not awaited, because this handler is synchronous.
        _ = Dialogs.InfoAsync(Window, "Site report saved",
            SitePhotosText.DoneBody(Path.GetFileName(target), report.Items, report.Photos, report.Pages));
    }

    /// <summary>Photos section for the selected markup; hidden until a selection can take photos.</summary>
    private void BuildPhotosGroup()
    {
        _photosGroup = Group("Photos");
        _photosGroup.Add(_photosBox);
        _photosGroup.SetVisible(false);
        // Dropped pictures are accepted only while the selected markup's photos can be edited.
        var drop = DropTarget.New(Gdk.FileList.GetGType(), Gdk.DragAction.Copy);
        // Returning 0 refuses the drag, so no copy cursor appears over a locked or read-only
        // markup.
        drop.OnEnter += (_, _) => _photoEditable ? Gdk.DragAction.Copy : 0;
        drop.OnMotion += (_, _) => _photoEditable ? Gdk.DragAction.Copy : 0;
        drop.OnDrop += (target, e) =>
        {
            if (!_photoEditable || _photoMarkupId is not { } id) return false;
            // Dropped files that are not pictures are filtered out; if none are left, the drop is
            // refused.
            var paths = WelcomeWindow.FileListPaths(e.Value.GetBoxed())!
                .Where(SitePhotos.IsPicture).ToList();
            if (paths.Count == 0) return false;
            // Attached on a later main-loop turn, after the drop is handed back.
            GLib.Functions.IdleAdd(0, () =>
            {
                _ = AddPicturesAsync(id, paths);
                return false;
            });
            return true;
        };
        _photosBox.AddController(drop);
    }

    /// <summary>What the markup selection shows: the Photos rows and the inspector field's title ("Note" when
    /// the selection is a site item). Refilled only when the item, its photos or its ability to edit changes.</summary>
    private void ShowPhotoRows(JsonObject? markup)
    {
        // Counts as a site item only when its subject is "Site Item" and it has an object
        // "sequence".
        bool siteItem = markup != null && Markup.Subject(markup) == "Site Item"
            && markup["sequence"] is JsonObject;
        _inspLabel.SetTitle(siteItem ? "Note" : "Label");
        // Hiding clears the id and the key, so drops are refused (id is null) and the next show
        // always refills.
        bool visible = markup != null && _hasSitePhotos && SelectionTakesPhotos;
        _photosGroup.SetVisible(visible);
        if (!visible)
        {
            _photoMarkupId = null;
            _photoRowsFor = null;
            return;
        }
        bool editable = EditionRules.InspectorEditable(Edition.IsPro) && !Markup.Locked(markup);
        string id = Markup.Id(markup);
        string key = id + "\u0001" + markup["photos"]?.ToJsonString() + "\u0001" + editable;
        _photoMarkupId = id;
        _photoEditable = editable;
        // The same key means the rows are already current, so selecting the same unchanged markup
        // again does not refill.
        if (key == _photoRowsFor) return;
        _photoRowsFor = key;
        _ = FillPhotoRowsAsync(id, editable);
    }

    /// <summary>Reads the markup's photos and their thumbnails and replaces the group's rows. A read that
    /// outlives its load (another selection, a new document) drops its rows.</summary>
    private async Task FillPhotoRowsAsync(string id, bool editable)
    {
        // The number is taken before the first await. Any later fill raises it, and then this one
        // stops after whichever await it reaches next.
        int load = ++_photoLoad;
        var rows = await PageAsync("return JSON.parse(window.allelin.photos.list(id));",
            new JsonObject { ["id"] = id });
        if (_closed || load != _photoLoad) return;
        // A failed list read is shown as a markup with no photos.
        var list = rows.Ok ? PhotoList.Parse(rows.Value) : PhotoList.None;

        var textures = new List<Gdk.Texture?>();
        foreach (var p in list.Photos)
        {
            // Thumbnails are fetched one at a time at 160 px. Missing photos skip the call and
            // keep a null texture, which shows an empty picture.
            var reply = p.Missing ? null : await PageAsync(
                "return await window.allelin.photos.thumb(ref, px);",
                new JsonObject { ["ref"] = p.Ref, ["px"] = 160 });
            if (_closed || load != _photoLoad) return;
            Gdk.Texture? texture = null;
            if (reply?.Ok == true && reply.Value.ValueKind == JsonValueKind.String
                && SitePhotos.DataUrlBytes(reply.Value.GetString()!) is { } bytes)
            {
                // A thumbnail that can't be decoded leaves its texture null instead of ending the
                // fill.
                try { texture = Gdk.Texture.NewForPixbuf(ThumbnailTextures.Decode(bytes)); }
                catch (Exception e) when (e is ArgumentException or GLib.GException) { texture = null; }
            }
            // Textures are added in the same order as list.Photos, so textures[i] belongs to
            // list.Photos[i].
            textures.Add(texture);
        }

        while (_photosBox.GetFirstChild() is { } child) _photosBox.Remove(child);
        if (list.Photos.Count == 0)
            _photosBox.Append(DocToolsUi.Muted("No photos. Add pictures, paste one, or drop them here.", 32));
        for (int i = 0; i < list.Photos.Count; i++)
        {
            var p = list.Photos[i];
            // index is the photo's own index that the page calls use, while the loop position i
            // decides whether the row is first or last.
            int index = p.Index;
            var item = Gtk.Box.New(Orientation.Horizontal, FormStyle.Pane.PairGap);
            // The thumbnail opens the full size in the default application.
            var preview = Gtk.Button.New();
            preview.AddCssClass("flat");
            var image = textures[i] is { } texture
                ? Gtk.Picture.NewForPaintable(texture)
                : Gtk.Picture.New();
            image.SetSizeRequest(96, 72);
            image.SetContentFit(Gtk.ContentFit.Contain);
            preview.SetChild(image);
            preview.SetTooltipText(p.Missing ? "This photo isn't in this copy yet."
                : "Open full size");
            A11y.Label(preview, $"Photo {index + 1}");
            preview.OnClicked += (_, _) => _ = OpenPhotoAsync(id, index, p.Ref);
            item.Append(preview);
            var fields = Gtk.Box.New(Orientation.Vertical, FormStyle.Pane.RowSpacing);
            var caption = Gtk.Entry.New();
            caption.SetText(p.Caption);
            caption.SetPlaceholderText("Caption");
            caption.SetSensitive(editable);
            A11y.Label(caption, $"Photo {index + 1} caption");
            // The caption at fill time; Commit compares against it.
            string shown = p.Caption;
            // Commit on Enter and on leaving the field; a caption left unchanged moves nothing.
            Task Commit() => editable && caption.GetText() != shown
                ? ReplacePhotoListAsync(id, list, p.Ref, caption.GetText())
                : Task.CompletedTask;
            caption.OnActivate += (_, _) => _ = Commit();
            var focus = EventControllerFocus.New();
            focus.OnLeave += (_, _) => _ = Commit();
            caption.AddController(focus);
            fields.Append(caption);
            var order = Gtk.Box.New(Orientation.Horizontal, FormStyle.Pane.ButtonSpacing);
            // The first row can't move earlier and the last can't move later. Removal passes -1
            // for from and to so that only the remove branch applies.
            order.Append(PhotoOrderButton("go-up-symbolic", "Move Earlier", editable && i > 0,
                () => _ = ReplacePhotoListAsync(id, list, null, null, index, index - 1)));
            order.Append(PhotoOrderButton("go-down-symbolic", "Move Later", editable && i < list.Photos.Count - 1,
                () => _ = ReplacePhotoListAsync(id, list, null, null, index, index + 1)));
            order.Append(PhotoOrderButton("user-trash-symbolic", "Remove", editable,
                () => _ = ReplacePhotoListAsync(id, list, null, null, -1, -1, index)));
            fields.Append(order);
            item.Append(fields);
            _photosBox.Append(item);
        }

        // Add and Paste come after the rows, so they are there even when the list is empty.
        var controls = Gtk.Box.New(Orientation.Horizontal, FormStyle.Pane.ButtonSpacing);
        var add = Gtk.Button.NewWithLabel("Add…");
        var paste = Gtk.Button.NewWithLabel("Paste");
        add.SetTooltipText("Choose pictures to attach to this markup");
        paste.SetTooltipText("Attach the picture on the clipboard");
        add.SetSensitive(editable);
        paste.SetSensitive(editable);
        add.OnClicked += (_, _) => _ = AddPhotosFromFilesAsync(id);
        paste.OnClicked += (_, _) => _ = PastePhotoAsync(id);
        controls.Append(add);
        controls.Append(paste);
        _photosBox.Append(controls);
    }

    /// <summary>The full image out of the page into a temporary file, opened in the machine's default
    /// application.</summary>
    private async Task OpenPhotoAsync(string markupId, int index, string photoRef)
    {
        // The image data and the suggested file name are asked for before the closed check.
        var full = await PageAsync("return window.allelin.photos.full(ref);", new JsonObject { ["ref"] = photoRef });
        var name = await PageAsync("return window.allelin.photos.fileName(id, index);",
            new JsonObject { ["id"] = markupId, ["index"] = index });
        if (_closed) return;
        // Anything other than a data-URL string that decodes to bytes is treated as a photo
        // missing from this copy.
        byte[]? bytes = full is { Ok: true, Value.ValueKind: JsonValueKind.String }
            ? SitePhotos.DataUrlBytes(full.Value.GetString()!) : null;
        if (bytes == null) { await Dialogs.InfoAsync(Window, "This photo isn't in this copy yet.", ""); return; }
        try
        {
            // When the page gives no name, an empty string goes to TempPath.
            string target = SitePhotos.TempPath(name is { Ok: true, Value.ValueKind: JsonValueKind.String }
                ? name.Value.GetString() ?? "" : "");
            File.WriteAllBytes(target, bytes);
            await FileLauncher.New(Gio.FileHelper.NewForPath(target)).LaunchAsync(Window);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or GLib.GException)
        {
            // Write and launch failures are shown with the system message instead of being thrown.
            await Dialogs.InfoAsync(Window, "The photo couldn't be opened.", e.Message);
        }
    }

    /// <summary>Attaches the pictures whose paths the clipboard text names; says so when there are none.</summary>
    private async Task PastePhotoAsync(string id)
    {
        string? text = null;
        // A failed clipboard read is treated as empty text.
        try { text = await Window.GetClipboard().ReadTextAsync(); }
        catch (GLib.GException) { text = null; }
        if (_closed) return;
        var paths = (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.StartsWith("file://", StringComparison.Ordinal) && Uri.TryCreate(line, UriKind.Absolute, out var uri)
                ? uri.LocalPath : line)
            .Where(p => Path.IsPathRooted(p) && File.Exists(p) && SitePhotos.IsPicture(p))
            .ToList();
        if (paths.Count == 0)
        {
            await Dialogs.InfoAsync(Window, "The clipboard has no picture.", "");
            return;
        }
        await AddPicturesAsync(id, paths);
    }

    /// <summary>A small icon button of a photo row.</summary>
    private static Gtk.Button PhotoOrderButton(string icon, string tip, bool enabled, System.Action act)
    {
        var button = Gtk.Button.NewFromIconName(icon);
        button.AddCssClass("flat");
        button.SetTooltipText(tip);
        // The tooltip doubles as the accessible label of the icon-only button.
        A11y.Label(button, tip);
        button.SetSensitive(enabled);
        button.OnClicked += (_, _) => act();
        return button;
    }

    /// <summary>One change to a markup's photos — a caption, a move, or a removal — then the rows read
    /// again.</summary>
    private async Task ReplacePhotoListAsync(string id, PhotoList list, string? photoRef, string? caption,
        int from = -1, int to = -1, int remove = -1)
    {
        // Editability is checked again at the time of the change, since it may have changed after
        // the rows were built.
        if (_closed || !_photoEditable) return;
        PageCallResult done;
        // The branches are tried in order: caption, then move, then remove. A caption whose ref is
        // no longer in the list falls through, and with the -1 defaults it returns without a call.
        if (caption != null && list.Photos.FirstOrDefault(p => p.Ref == photoRef) is { } photo)
            done = await PageAsync(SitePhotos.CaptionBody, new JsonObject { ["id"] = id, ["index"] = photo.Index, ["text"] = caption.Trim() });
        else if (from >= 0 && to >= 0)
            done = await PageAsync(SitePhotos.MoveBody, new JsonObject { ["id"] = id, ["from"] = from, ["to"] = to });
        else if (remove >= 0)
            done = await PageAsync(SitePhotos.RemoveBody, new JsonObject { ["id"] = id, ["index"] = remove });
        else return;
        if (_closed) return;
        // A failure only rings the bell; the rows are read again either way.
        if (!done.Ok) Window.ErrorBell();
        // The rows are read again, so they show what the page holds now.
        _photoRowsFor = null;
        // Uses the current editability, not the value the rows were built with.
        await FillPhotoRowsAsync(id, _photoEditable);
    }

    /// <summary>The Site Visits entry on the Document menu, added only while Pro.</summary>
    private static Gio.Menu WithSiteVisits(Gio.Menu document, bool pro)
    {
        AppendGated(document, pro,
            Section(("Site Visits…", "site-visits", null)));
        return document;
    }

    /// <summary>Site Visits… (Document menu): shows or hides the panel beside the drawing, gated through the
    /// site report licence.</summary>
    private async Task ToggleSiteVisitsAsync()
    {
        // Site Visits uses the site report's licence check, with no command of its own.
        if (!_hasSiteVisits || _docUrl == null || !Allowed(Command.SiteReport)) return;
        var reply = await PageAsync(
            "return window.allelin.siteVisit.togglePanel(o);",
            new JsonObject
            {
                ["o"] = SiteVisitsText.ShellOptions(StatusNames, AppSettings.Author, AppSettings.ProfileFirm),
            });
        // A failed toggle is written to the error stream only in debug mode and shows no dialog.
        if (!reply.Ok && Program.Debug)
            Console.Error.WriteLine("[site-visits] toggle: " + reply.Error);
    }

    /// <summary>Messages the Site Visits panel raises: the field report's export and the request to attach
    /// photos.</summary>
    private void OnSiteVisitsMessage(string type, JsonElement m)
    {
        // Any other message type is ignored.
        switch (type)
        {
            case "fieldReportExport":
                _ = ExportFieldReportAsync(SiteVisitsText.ParseExport(m));
                break;
            case "siteVisitPhotos":
                string photosFor = SiteVisitsText.PhotosFor(m);
                // An empty id means the panel named no item, and the message is dropped.
                if (photosFor.Length > 0) _ = AddPhotosFromFilesAsync(photosFor);
                break;
        }
    }

    /// <summary>The field report the panel asked for: a save target, then the same renderer write as the site
    /// report, signed with the author and firm.</summary>
    private async Task ExportFieldReportAsync(SiteVisitsText.ExportRequest r)
    {
        // Follows the site report's checks, but the suggested file name comes from the panel's
        // request and there is no listed-items step.
        if (_closed || _docUrl == null || _path is not { } path || r.Options == null
            || !Allowed(Command.SiteReport)) return;
        string? target = await Dialogs.SaveFileAsync(Window, "Save Field Report",
            Path.GetDirectoryName(path), r.Name, Dialogs.PdfFilter());
        if (target == null || _closed || _path != path || _docUrl == null) return;
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed || _path != path || _docUrl == null) return;
        }
        if (AppSettings.SamePath(target, path)
            || _app.Windows.Any(w => w.DocumentPath is { } p && AppSettings.SamePath(p, target)))
        {
            await Dialogs.InfoAsync(Window, "Couldn't make the field report",
                "That is the open document. Choose another name for the report.");
            return;
        }
        // Because this shares WriteSiteReportAsync, the announcement afterwards also goes through
        // OnSiteReportExported and its "Site report saved" dialog.
        await WriteSiteReportAsync(target, SiteVisitsText.Signed(r.Options, AppSettings.Author, AppSettings.ProfileFirm),
            "Couldn't make the field report");
    }

    /// <summary>
    /// One toggle action per snap source, named "snap-" plus its key. The key is copied inside the
    /// loop for the closure, and a toggle changes SnapSources only while the Snap command is
    /// allowed.
    /// </summary>
    private void BuildSnapActions()
    {
        foreach (var source in SnapModel.Sources)
        {
            var key = source.Key;
            Toggle("snap-" + key, () =>
            {
                if (Allowed(Command.Snap)) AppSettings.SnapSources = SnapModel.Toggled(AppSettings.SnapSources, key);
            });
        }
    }

    /// <summary>
    /// With master set, the Snap switch and its shortcut come first; without it, only the sources
    /// and the hint section are listed.
    /// </summary>
    private static Gio.Menu SnapSourcesMenu(bool master)
    {
        var menu = Gio.Menu.New();
        if (master)
            menu.AppendSection(null, Section(("Snap", "snap", "<Control><Alt>n")));
        var kinds = Gio.Menu.New();
        foreach (var source in SnapModel.Sources)
            kinds.AppendItem(Item(source.Title, "snap-" + source.Key));
        menu.AppendSection(null, kinds);
        var hint = Gio.Menu.New();
        hint.AppendItem(Gio.MenuItem.New("Hold Ctrl to Draw Free", "win.none"));
        menu.AppendSection(null, hint);
        return menu;
    }

    private static Gio.Menu SnapToSubmenu() => SnapSourcesMenu(false);

    /// <summary>
    /// The glyph's 30 by 20 size matches the drawing offsets in DrawSnapGlyph. The button goes
    /// right after _bandGlyphsStart in the status bar, and it subscribes to edition changes.
    /// </summary>
    private void BuildSnapBandButton()
    {
        _snapGlyph.SetContentWidth(30);
        _snapGlyph.SetContentHeight(20);
        _snapGlyph.SetDrawFunc((_, cr, width, height) => DrawSnapGlyph(cr, width, height));

        var button = Button.New();
        button.SetChild(_snapGlyph);
        button.AddCssClass("flat");
        button.AddCssClass("rs-band-moon");
        button.SetValign(Align.Center);
        button.SetMarginStart(4);
        button.SetFocusOnClick(false);
        button.SetTooltipText(SnapModel.BandSourcesTooltip);
        A11y.Label(button, "Snap", SnapModel.Value(AppSettings.Snap, AppSettings.SnapSources));
        button.OnClicked += (_, _) => ShowSnapBandMenu(button);
        _statusBar.InsertChildAfter(button, _bandGlyphsStart);
        _snapButton = button;
        Edition.Changed += OnSnapEdition;
        UpdateSnapUi();
    }

    /// <summary>
    /// Unsubscribes itself on the first edition change after the window has closed.
    /// </summary>
    private void OnSnapEdition()
    {
        if (_closed)
        {
            Edition.Changed -= OnSnapEdition;
            return;
        }
        UpdateSnapUi();
    }

    private void ShowSnapBandMenu(Widget parent)
    {
        // Clicks do nothing outside Pro. The popover is created once and parented to the button
        // from the first click.
        if (!Edition.IsPro) return;
        if (_snapBandMenu == null)
        {
            _snapBandMenu = PopoverMenu.NewFromModel(SnapSourcesMenu(true));
            _snapBandMenu.SetParent(parent);
            _snapBandMenu.SetHasArrow(false);
            _snapBandMenu.SetPosition(PositionType.Top);
        }
        _snapBandMenu.Popup();
    }

    private void DrawSnapGlyph(Cairo.Context cr, int width, int height)
    {
        // Falls back to white when Theme.Rgb returns null.
        var color = Theme.Rgb(Theme.For(Chrome.IsDark).BarForeground) ?? (255, 255, 255);
        cr.SetSourceRgb(color.R / 255.0, color.G / 255.0, color.B / 255.0);
        cr.LineCap = Cairo.LineCap.Round;
        cr.LineJoin = Cairo.LineJoin.Round;
        // With width 30 and height 20, the ring is centred at (11.3, 10) with radius 3.6. Each
        // tick runs from 2.2 outside the ring to 0.4 inside it, so the ticks meet the stroke
        // without a gap.
        var snapX = width / 2.0 - 3.7;
        var snapY = height / 2.0;
        const double SnapRadius = 3.6;
        const double SnapTickGap = 2.2;
        cr.LineWidth = 1.2;
        cr.NewPath();
        cr.Arc(snapX, snapY, SnapRadius, 0, Math.PI * 2);
        cr.Stroke();
        cr.MoveTo(snapX, snapY - SnapRadius - SnapTickGap);
        cr.LineTo(snapX, snapY - SnapRadius + 0.4);
        cr.MoveTo(snapX, snapY + SnapRadius - 0.4);
        cr.LineTo(snapX, snapY + SnapRadius + SnapTickGap);
        cr.MoveTo(snapX - SnapRadius - SnapTickGap, snapY);
        cr.LineTo(snapX - SnapRadius + 0.4, snapY);
        cr.MoveTo(snapX + SnapRadius - 0.4, snapY);
        cr.LineTo(snapX + SnapRadius + SnapTickGap, snapY);
        cr.Stroke();
        // The chevron's middle is at x 22.3, and its arms run from 20.1 to 24.5.
        var arrowX = width / 2.0 + 7.3;
        var arrowY = snapY;
        cr.LineWidth = 1.4;
        cr.MoveTo(arrowX - 2.2, arrowY - 1.2);
        cr.LineTo(arrowX, arrowY + 1.2);
        cr.LineTo(arrowX + 2.2, arrowY - 1.2);
        cr.Stroke();
        // With snapping off, a slash is drawn across the crosshair, from (5.5, 15.8) to (17.1,
        // 4.2) at the 30 by 20 size.
        if (!AppSettings.Snap)
        {
            cr.LineWidth = 1.6;
            cr.MoveTo(snapX - SnapRadius - SnapTickGap, snapY + SnapRadius + SnapTickGap);
            cr.LineTo(snapX + SnapRadius + SnapTickGap, snapY - SnapRadius - SnapTickGap);
            cr.Stroke();
        }
    }

    private void UpdateSnapUi()
    {
        // Before BuildSnapBandButton has run there is no button, so this does nothing.
        if (_snapButton == null || _closed) return;
        // Showing or hiding the button changes the band's width, so the band is fitted again and
        // the glyph redrawn to pick up the on/off slash.
        BandOwnerShows(SnapModel.BandVisible(Edition.IsPro),_snapButton);
        QueueFitBand();
        _snapGlyph.QueueDraw();
        A11y.Label(_snapButton, "Snap", SnapModel.Value(AppSettings.Snap, AppSettings.SnapSources));
    }

    private void SyncSnapActions(Action<string, bool> enable, Action<string, bool> check)
    {
        // A source can be toggled only in Pro with Snap on and the snap feature present. Its
        // checked state follows SnapSources even while it is disabled.
        bool allowed = Edition.IsPro && AppSettings.Snap && _hasSnap;
        var kinds = AppSettings.SnapSources;
        foreach (var source in SnapModel.Sources)
        {
            enable("snap-" + source.Key, allowed);
            check("snap-" + source.Key, kinds[source.Key]);
        }
        UpdateSnapUi();
    }
}
