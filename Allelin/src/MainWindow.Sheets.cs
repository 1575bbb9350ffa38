/*
 * Runs the main window's sidebar tabs and sheet list, signatures, compaction and signed-file
 * saves, and adding site photos. Sheet rows are rebuilt only when the page count changes, and
 * their labels, counts and accessible names are refreshed on every call from `_model`. Thumbnail
 * priorities, signatures, compaction and photos all reach the page through `Call`,
 * `RunScriptAsync` or `PageAsync`. After each await the code checks `_closed` and `_docUrl` again.
 * Signature menu items carry a tool chest index that `UseSignatureTargetAsync` parses back. Photos
 * come from files or from a page-side drop token, and both paths share one remembered size
 * setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GdkPixbuf;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Checked by `SendThumbnailPriority`; while it is false, no priority list is sent to the page.
    /// </summary>
    private bool _hasPrioritizeThumbnails;

    // The Set tab only applies inside a set and the Bookmarks tab only where `BookmarksTabAvailable`;
    // a tab that can't apply falls back to the first one.
    private int EffectiveTab(int tab)
    {
        // Tabs 0 and 1 always pass through. For example, tab 2 with no set folder open becomes 0.
        var available = SidebarModes.Available(_setFolder != null, BookmarksTabAvailable);
        return tab switch
        {
            2 when !available.Contains(SidebarMode.Set) => 0,
            3 when !available.Contains(SidebarMode.Bookmarks) => 0,
            _ => tab,
        };
    }

    private void ShowSidebarTab(int tab)
    {
        // Any sheet rename in progress is committed before the visible tab changes.
        EndSheetRename(commit: true);
        _shownTab = tab;
        _sidebarStack.SetVisibleChildName(SidebarTabNames[tab]);
        // Only tabs 0 and 1 are remembered in settings, because the Set and Bookmarks tabs depend
        // on the conditions in `EffectiveTab`.
        if (tab < 2)
        {
            AppSettings.SidebarTab = tab;
        }

        // `_syncingToolbar` is raised only while `SetActive` runs and is cleared in `finally`,
        // even if activation throws.
        _syncingToolbar = true;
        try { _sidebarTabs[tab].SetActive(true); }
        finally { _syncingToolbar = false; }
        // Opening the search tab puts the keyboard focus in the search box.
        if (tab == 1)
        {
            _searchBox.GrabFocus();
        }
    }

    private void RefreshSheets()
    {
        var pages = PageTotal;
        // Rows are rebuilt only when their count differs from `PageTotal`; otherwise only the text
        // in the existing rows is updated below.
        if (_sheetRows.Count != pages)
        {
            // The open rename is committed first, because its editor is about to be discarded with
            // the old rows.
            EndSheetRename(commit: true);
            var child = _sheetList.GetFirstChild();
            while (child != null)
            {
                // The next sibling is read before `Remove`, because the removed child no longer
                // links to it.
                var next = child.GetNextSibling();
                A11y.Forget(child);
                _sheetList.Remove(child);
                child = next;
            }

            // `_sheetRows`, `_sheetEditors` and `_sheetTitleLabels` are cleared together and
            // refilled in page order, so index i means page i in each.
            _sheetRows.Clear();
            _sheetEditors.Clear();
            _sheetTitleLabels.Clear();
            for (var page = 0; page < pages; page++)
            {
                var row = Box.New(Orientation.Horizontal, 6);
                row.AddCssClass("rs-sheet-row");

                var thumb = Picture.New();
                thumb.AddCssClass("rs-thumb");
                thumb.SetSizeRequest(SidebarThumbWidth, SidebarThumbHeight);
                thumb.SetCanShrink(true);
                thumb.SetContentFit(ContentFit.Contain);
                thumb.SetValign(Align.Center);
                thumb.SetVisible(!AppSettings.NamesOnlyStrip);
                // A texture already rendered for this page is reused; other pages start with an
                // empty picture.
                if (_thumbnails.TryGetValue(page, out var texture))
                {
                    thumb.SetPaintable(texture);
                }

                var name = Label.New("");
                name.AddCssClass("rs-sheet-name");
                name.SetXalign(0);
                name.SetHexpand(true);
                name.SetEllipsize(Pango.EllipsizeMode.End);
                // With hexpand and ellipsizing, a one-character maximum width keeps long sheet
                // names from widening the sidebar.
                name.SetMaxWidthChars(1);
                var count = Label.New("");
                count.AddCssClass("rs-dim");
                count.AddCssClass("rs-sheet-count");
                count.SetValign(Align.Center);

                row.Append(thumb);

                var title = Label.New("");
                title.SetXalign(0);
                title.SetEllipsize(Pango.EllipsizeMode.End);
                title.SetMaxWidthChars(1);
                title.SetHexpand(true);
                title.AddCssClass("rs-sheet-detail");
                title.AddCssClass("rs-dim");
                // The title line stays hidden until the refresh loop below gives it non-empty
                // text.
                title.SetVisible(false);

                var numbers = Box.New(Orientation.Horizontal, 6);
                var nameCell = MakeSheetNameEditor(page, name);
                nameCell.SetValign(Align.Center);
                numbers.Append(nameCell);
                numbers.Append(count);
                var info = Box.New(Orientation.Vertical, 0);
                info.SetHexpand(true);
                info.SetValign(Align.Center);
                info.Append(numbers);
                info.Append(title);

                row.Append(info);
                _sheetTitleLabels.Add(title);

                _sheetList.Append(row);
                _sheetRows.Add((thumb, name, count));
            }
        }

        // Pages missing from `counts` are treated as having no markups.
        var counts = _model.CountsByPage();
        for (var i = 0; i < pages; i++)
        {
            var (_, name, count) = _sheetRows[i];
            name.SetLabel(_model.LabelFor(i));
            var title = _model.TitleFor(i);
            // `_sheetTitleLabels` is rebuilt with the rows, so normally it has `pages` entries;
            // the guard only protects the index.
            if (i < _sheetTitleLabels.Count)
            {
                _sheetTitleLabels[i].SetLabel(title);
                _sheetTitleLabels[i].SetVisible(title.Length > 0);
            }
            var n = counts.GetValueOrDefault(i, 0);
            // A zero count shows an empty label, but the tooltip below still reads "0 markups".
            count.SetLabel(n > 0 ? n.ToString(CultureInfo.CurrentCulture) : "");
            count.SetTooltipText(n == 1 ? "1 markup" : $"{n} markups");
            _sheetList.GetRowAtIndex(i)?.SetTooltipText(title.Length > 0
                    ? SheetIndexText.Tooltip(_model.LabelFor(i), title)
                    : _model.LabelFor(i));
            if (_sheetList.GetRowAtIndex(i) is { } listRow)
            {
                // For a page labelled "A1" with title "Plan" and no markups, the accessible name
                // is "A1, Plan, no markups".
                A11y.Label(listRow, _model.LabelFor(i)
                        + (title.Length > 0 ? ", " + title : "")
                        + ", " + (n switch { 1 => "1 markup", 0 => "no markups", _ => $"{n} markups" }), null);
            }
        }

        // The pending selection and the highlight are applied after the rows exist, since both
        // index into the list.
        ApplyPendingSheetSelection();
        ApplySheetHighlight();
        RefreshBookmarkSheets();
    }

    private void PrioritizeSheetListThumbnails()
    {
        // Returns early when the rows don't yet match the pages, when another tab is shown, or
        // when there is no first row to measure.
        if (_sheetRows.Count == 0 || _sheetRows.Count != PageTotal ||
            _shownTab != 0 || _sheetList.GetRowAtIndex(0) is not { } row)
        {
            return;
        }

        var rowHeight = row.GetHeight();
        // A row that hasn't been allocated yet reports height 0, which would break the division
        // below.
        if (rowHeight <= 0)
        {
            return;
        }

        var adj = _sheetScroll.GetVadjustment();
        // The first visible row is the scroll offset over the row height. For example, an offset
        // of 450 with 60 px rows gives 7.5, truncated to row 7.
        PrioritizeThumbnails(ThumbnailPriority.VisibleRows((int)(adj.GetValue() / rowHeight), (int)adj.GetPageSize(), rowHeight, _sheetRows.Count));
    }

    private void PrioritizeThumbnails(IReadOnlyList<int> sheets)
    {
        // An empty list is ignored, so the previous priority stays in place.
        if (sheets.Count == 0)
        {
            return;
        }

        // Only the latest list is kept. The timer sends it later through `SendThumbnailPriority`.
        _thumbnailPriority = sheets;
        _thumbnailPriorityTimer!.Start();
    }

    private void SendThumbnailPriority()
    {
        // Sends nothing until the document is loaded, thumbnails have been requested, and the page
        // offers `prioritizeThumbnails`.
        if (!_loaded || _thumbnailPriority.Count == 0 || !_thumbnailsRequested ||
            !_hasPrioritizeThumbnails)
        {
            return;
        }
        Call("prioritizeThumbnails(" + Js(_thumbnailPriority) + ")");
    }

    private void UpdateCurrentSheet()
    {
        // The sheet list is rebuilt first if the page count changed since the last refresh.
        if (_sheetRows.Count != PageTotal)
        {
            RefreshSheets();
        }
        SheetShown();
        SyncFilmstrip();
    }

    private void ShowSearch()
    {
        RevealSidebar();
        SelectSidebarTab(1);
    }

    private void BuildSignatureActions()
    {
        // The action target is the string "chest:N" built in `RebuildSignaturesMenu`; the async
        // work is started without being awaited.
        StringAction("use-signature", target => _ = UseSignatureTargetAsync(target));
        Toggle("signature-date", () =>
        {
            AppSettings.SignatureDateBeside = !AppSettings.SignatureDateBeside;
            SyncActionStates();
        });
        DocAction("add-signature", Gated(Command.Signatures, () => _ = AddSignatureAsync()));
    }

    private void SyncSignatureActions(Action<string, bool> enable, Action<string, bool> check)
    {
        // Using or adding a signature needs a loaded document; the date toggle is always
        // available.
        enable("use-signature", _loaded);
        enable("add-signature", _loaded);
        enable("signature-date", true);
        check("signature-date", AppSettings.SignatureDateBeside);
    }

    private void RebuildSignaturesMenu()
    {
        // The menu is rebuilt from scratch on every call, from the tool chest entries currently
        // saved.
        _signaturesMenu.RemoveAll();
        var saved = Signatures.Saved(AppSettings.ToolChestEntries);
        var list = Gio.Menu.New();
        if (saved.Count == 0)
        {
            // When no signature is saved, a placeholder item bound to `win.none` is shown.
            list.AppendItem(Gio.MenuItem.New("No Signatures Yet", "win.none"));
        }

        foreach (var entry in saved)
        {
            var preset = entry.Item2;
            // Underscores are doubled so GTK shows them literally instead of reading them as
            // mnemonics. `Item1` is the chest index that `UseSignatureTargetAsync` parses back.
            var item = Item(preset.Name.Replace("_", "__"), "use-signature::chest:" + entry.Item1.ToString());
            if (SignatureIcon(preset) is { } icon)
            {
                item.SetIcon(icon);
            }
            list.AppendItem(item);
        }

        _signaturesMenu.AppendSection(null, list);
        _signaturesMenu.AppendSection(null, Section(new[] { ("Date Beside Signature", "signature-date", (string?)null) }));
        _signaturesMenu.AppendSection(null, Section(new[] { ("Add Signature…", "add-signature", (string?)null) }));
    }

    private static Gio.Icon? SignatureIcon(ToolPreset preset)
    {
        // Signatures without a picture, or whose picture fails to render, get no icon.
        if (SignatureTexture(preset) is not { } texture)
        {
            return null;
        }
        return Gio.BytesIcon.New(texture.SaveToPngBytes());
    }

    // The signature, fitted into 28 px and centred on a 32 px white square.
    private static Gdk.Texture? SignatureTexture(ToolPreset preset)
    {
        var bytes = Signatures.Picture(preset);
        if (bytes == null)
        {
            return null;
        }

        try
        {
            var source = ThumbnailTextures.Decode(bytes);
            // Only the fitted size is used. With upscale on, a small signature is enlarged to fill
            // the 28 px box.
            var (_, _, width, height) = FilmstripLayout.FitPixels(28, 28, source.GetWidth(), source.GetHeight(), upscale: true);
            // ScaleSimple can return null. The unscaled source is used then, and width and height
            // still come from FitPixels.
            var scaled = source.ScaleSimple(width, height, InterpType.Hyper) ?? source;
            var canvas = Pixbuf.New(Colorspace.Rgb, true, 8, 32, 32) ?? throw new InvalidOperationException("no pixbuf");
            // `uint.MaxValue` sets all four RGBA bytes to 0xFF, giving opaque white.
            canvas.Fill(uint.MaxValue);
            // The fitted image is centred: 28 by 14 lands at x = 2, y = 9.
            var x = (32 - width) / 2;
            var y = (32 - height) / 2;
            scaled.Composite(canvas, x, y, width, height, x, y, 1, 1, InterpType.Bilinear, 255);
            return Gdk.Texture.NewForPixbuf(canvas);
        }
        catch (Exception e) when (e is GLib.GException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private async Task UseSignatureTargetAsync(string target)
    {
        var colon = target.IndexOf(':');
        // Everything after the first colon must be an integer, so "chest:3" gives 3; any other
        // target is ignored.
        if (colon < 0 || !int.TryParse(target[(colon + 1)..], out var index))
        {
            return;
        }

        // When no entry has that index, `FirstOrDefault` yields a default tuple whose `Item2` is
        // null, and nothing happens.
        var preset = Signatures.Saved(AppSettings.ToolChestEntries).FirstOrDefault(e => e.Item1 == index).Item2;
        if (preset != null)
        {
            await UseSignatureAsync(preset);
        }
    }

    private async Task UseSignatureAsync(ToolPreset preset)
    {
        if (!_pageReady || !_loaded)
        {
            return;
        }
        // Without the Pro edition, the upgrade prompt is shown instead of applying the signature.
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command", null);
            return;
        }

        await RunScriptAsync(Signatures.ApplyScript(preset, AppSettings.SignatureDateBeside));
        // After the signature script runs, the tool returns to "snapshot" with no sticky mode or
        // preset, and the toolbar, style strip, inspector and action states are re-synced to
        // match.
        _tool = "snapshot";
        _sticky = false;
        _preset = null;
        SyncToolButtons();
        UpdateStyleStrip();
        UpdateInspector();
        SyncActionStates();
    }

    private async Task AddSignatureAsync()
    {
        if (!_loaded)
        {
            return;
        }
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command", null);
            return;
        }

        var entries = await SignatureDialog.AskAsync(Window, AppSettings.Author);
        // A cancelled dialog, an empty answer, or a window closed while the dialog was open all
        // stop here.
        if (entries == null || entries.Count == 0 || _closed)
        {
            return;
        }

        // The new entries are merged into the tool chest, and the first entry is then applied
        // straight away as the active signature.
        AppSettings.SetToolChestEntries(Signatures.Replacing(AppSettings.ToolChestEntries, entries));
        var preset = ToolPreset.Parse(entries[0].ToJsonString());
        if (preset != null)
        {
            await UseSignatureAsync(preset);
        }
    }

    private async Task CompactFileAsync()
    {
        if (_closed || _docUrl == null)
        {
            return;
        }

        // If the page has no `savePlan`, the script returns null, the plan parses to null, and the
        // user is told there is nothing to compact.
        var result = await PageAsync("return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;",
            new JsonObject(), TimeSpan.FromSeconds(10));
        var plan = result.Ok ? Compaction.ParsePlan(result.Value) : null;
        // The window may have closed or the document changed during the 10-second page call.
        if (_closed || _docUrl == null)
        {
            return;
        }

        if (plan == null || !plan.Ok)
        {
            await Dialogs.InfoAsync(Window, Compaction.RefusedTitle(_path != null ? DisplayName : null),
                plan?.Reason ?? "There is nothing to compact.");
            return;
        }

        Console.Error.WriteLine($"[compact] compacting {plan.Updates} appended saves, about {plan.Overhead} bytes");
        // The compaction script reports a thrown error back to the window as a `saveFailed`
        // message with status 0.
        await RunScriptAsync(Compaction.CompactScript("window.webkit.messageHandlers.allelin.postMessage",
            "{ type: 'saveFailed', status: 0, message: String(e) }"));
    }

    private async Task<SavePlan?> ReadSavePlanAsync()
    {
        // This is the same page query as in `CompactFileAsync`, but the result is parsed as a
        // signed-save plan.
        var result = await PageAsync("return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;",
            new JsonObject(), TimeSpan.FromSeconds(10));
        return result.Ok ? SignedSave.ParsePlan(result.Value) : null;
    }

    private async void OnSignedRefusal(SavePlan refusal)
    {
        if (_closed || _docUrl == null)
        {
            return;
        }

        // The save is never to a new file here, so a copy always goes through the path prompt in
        // `AskSignedAsync`.
        var (proceed, copy) = await AskSignedAsync(refusal, false);
        if (!proceed)
        {
            if (_docUrl != null)
            {
                // Declining clears any pending save target and completes `_saveWaiter` with false,
                // so whatever awaits the save sees it fail.
                DocumentScheme.SetSaveTarget(_docUrl, null);
            }
            _saveWaiter?.TrySetResult(false);
            return;
        }

        await RunScriptAsync(copy ? SignedSave.SaveCopyLinux : SignedSave.SaveAnywayLinux);
    }

    // Answers whether to go on with the save and whether it goes to another file.
    // A certified file can't be saved over, only copied.
    private async Task<(bool, bool)> AskSignedAsync(SavePlan plan, bool toNewFile)
    {
        var reasons = plan.Reasons;
        var certified = plan.CertifiedRefusal;
        string? copyPath = null;
        SignedChoice choice;
        // An answer in ALLELIN_SIGNED_ANSWER replaces the dialog. It may also carry the copy path.
        if (SignedSave.Answer(Environment.GetEnvironmentVariable("ALLELIN_SIGNED_ANSWER")) is { } answer)
        {
            (choice, copyPath) = answer;
            // A certified file can't be saved over, so a scripted "save anyway" is turned into
            // Cancel.
            if (certified && choice == SignedChoice.SaveAnyway)
            {
                choice = SignedChoice.Cancel;
            }
            Console.Error.WriteLine(certified
                ? $"[save] certified file (P={plan.Certified}) can't take these changes ({plan.CertifiedMessage}): {choice}"
                : $"[save] signed file would be rewritten{SignedSave.Why(reasons)}: {choice}");
        }
        else
        {
            var name = _path != null ? DisplayName : null;
            // The certified dialog leaves out "Save Anyway". Dismissing either dialog falls
            // through to Cancel below.
            var picked = certified
                ? await Dialogs.ChooseAsync(Window, SignedSave.CertifiedTitle(name), SignedSave.CertifiedBody(plan.CertifiedMessage),
                    new[] { ("copy", "Save a Copy…"), ("cancel", "Cancel") }, "copy", null, null)
                : await Dialogs.ChooseAsync(Window, SignedSave.Title(name), SignedSave.Body(reasons),
                    new[] { ("copy", "Save a Copy…"), ("save", "Save Anyway"), ("cancel", "Cancel") }, "copy", null, null);
            choice = picked switch
            {
                "save" => SignedChoice.SaveAnyway,
                "copy" => SignedChoice.SaveCopy,
                _ => SignedChoice.Cancel,
            };
        }

        switch (choice)
        {
            case SignedChoice.SaveAnyway:
                return (true, false);
            case SignedChoice.SaveCopy:
                // When the caller already saves to a new file, no path is asked for here.
                if (toNewFile)
                {
                    return (true, true);
                }

                // A copy path from the environment answer wins. Without one, an untitled document
                // gives no path, so the save is cancelled.
                var target = copyPath ?? (_path == null
                    ? null
                    : await Dialogs.SaveFileAsync(Window, "Save PDF As", Path.GetDirectoryName(_path), Path.GetFileName(_path),
                        new[] { Dialogs.PdfFilter() }));
                // The save dialog is awaited, so the window or document may be gone by now.
                if (target == null || _docUrl == null || _closed)
                {
                    return (false, false);
                }
                // A name without ".pdf" that doesn't exist as typed gets the extension, so "plan"
                // becomes "plan.pdf". The replace prompt is then shown only when the path came
                // from the dialog. Because `&&` binds before `||`, a closed window or a missing
                // document URL still cancels in both cases.
                if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
                {
                    target += ".pdf";
                    if (copyPath == null && !await Dialogs.ReplaceAddedAsync(Window, target) || _docUrl == null || _closed)
                    {
                        return (false, false);
                    }
                }
                // The chosen copy path is registered for this document's URL before the caller
                // runs the save.
                DocumentScheme.SetSaveTarget(_docUrl, target);
                return (true, true);
            default:
                return (false, false);
        }
    }

    private void DetectSitePhotoFeatures(HashSet<string> names)
    {
        // Each flag records whether the page offers that command. `SyncSitePhotoActions` combines
        // the flags with the other conditions.
        _hasSitePhotos = names.Contains("photos.add");
        _hasSiteItems = names.Contains("siteItem.create");
        _hasSiteReport = names.Contains("siteReport.export");
        _hasSiteVisits = names.Contains("siteVisit.togglePanel");
        SyncActionStates();
    }

    private bool SelectionTakesPhotos =>
        _selection.Length == 1 && _summary is { } s && SitePhotos.Bool(s, "takesPhotos");

    private void BuildSitePhotoActions()
    {
        DocAction("add-photo", Gated(Command.AddPhoto, () => _ = AddPhotosFromFilesAsync(null)));
        DocAction("export-site-report", Gated(Command.SiteReport, () => _ = ExportSiteReportAsync()));
        DocAction("site-visits", Gated(Command.SiteReport, () => _ = ToggleSiteVisitsAsync()));
    }

    private void SyncSitePhotoActions(Action<string, bool> enable)
    {
        // All three actions need a saved document path and a ready page, as well as being allowed
        // by the edition.
        var ready = _path != null && _pageReady;
        enable("add-photo", ready && _hasSitePhotos && SelectionTakesPhotos && Allowed(Command.AddPhoto));
        enable("export-site-report", ready && _hasSiteReport && Allowed(Command.SiteReport));
        enable("site-visits", ready && _hasSiteVisits && Allowed(Command.SiteReport));
    }

    private static Gio.Menu? PhotoSection(bool pro, bool photo)
    {
        // The section exists only when both the edition and the photo condition allow it;
        // otherwise there is no section.
        if (!pro || !photo)
        {
            return null;
        }
        var menu = Gio.Menu.New();
        menu.AppendItem(Item("Add Photo…", "add-photo"));
        return menu;
    }

    // A saved size is used as it stands; otherwise the user is asked and the answer is remembered.
    // Cancel leaves the setting unset and returns null.
    private async Task<string?> PhotoSizeOrAskAsync()
    {
        // An unset or unrecognised saved value falls through to asking the user.
        if (PhotoSizes.Parse(AppSettings.PhotoSize) is { } saved)
        {
            return saved;
        }

        var choice = await Dialogs.ChooseAsync(Window, "Add photos at a smaller size?", SitePhotosText.SizeAskBody("Settings"),
            new[] { ("cancel", "Cancel"), ("full", "Keep Full Size"), ("smaller", "Smaller") }, "smaller", null, null);
        // Cancel or a dismissed dialog returns null and leaves the setting unset, so the user is
        // asked again next time.
        if (choice != "smaller" && choice != "full")
        {
            return null;
        }

        AppSettings.PhotoSize = choice;
        return choice;
    }

    private Task<List<string>> ChoosePicturesAsync() =>
        Dialogs.OpenFilesAsync(Window, "Choose Photos", _path != null ? Path.GetDirectoryName(_path) : null, new[]
        {
            Dialogs.Filter("Pictures", SitePhotosText.Patterns.SelectMany(p => new[] { p, p.ToUpperInvariant() }).ToArray()),
            Dialogs.Filter("All files", new[] { "*" }),
        });

    // Files over 64 MB, or that can't be read or prepared, are listed by name instead of being added.
    private static (List<(string, byte[])>, List<string>) ReadPictures(IEnumerable<string> paths)
    {
        var items = new List<(string, byte[])>();
        var unreadable = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                // 64 MB here is 67,108,864 bytes; a file just one byte larger is refused.
                if (new FileInfo(path).Length > 64L * 1024 * 1024)
                {
                    unreadable.Add(Path.GetFileName(path));
                    continue;
                }

                // Only the first 12 bytes are read to decide whether the page can use the file as
                // it is. A shorter file leaves the remaining bytes zero.
                var head = new byte[12];
                using (var stream = File.OpenRead(path))
                {
                    stream.Read(head, 0, head.Length);
                }

                if (SitePhotos.PageReads(head))
                {
                    items.Add((Path.GetFileName(path), File.ReadAllBytes(path)));
                    continue;
                }

                // Other formats go through `PrepareImage`, and the bytes of the file at its
                // returned path are added under the original name.
                if (PrepareImage(path) is { } prepared)
                {
                    items.Add((Path.GetFileName(path), File.ReadAllBytes(prepared.Item1)));
                }
                else
                {
                    unreadable.Add(Path.GetFileName(path));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                unreadable.Add(Path.GetFileName(path));
            }
        }

        return (items, unreadable);
    }

    private async Task AddPhotosFromFilesAsync(string? id)
    {
        // When no id is given, the single selected item is used; with zero or several selected
        // items, nothing happens.
        id ??= _selection.Length == 1 ? _selection[0] : null;
        if (id == null || _closed || !_hasSitePhotos || !Allowed(Command.AddPhoto))
        {
            return;
        }

        var paths = await ChoosePicturesAsync();
        if (paths.Count == 0 || _closed)
        {
            return;
        }

        await AddPicturesAsync(id, paths);
    }

    private async Task AddPicturesAsync(string id, IReadOnlyList<string> paths)
    {
        var (items, unreadable) = ReadPictures(paths);
        // Unreadable files are reported first, and the readable ones are still attached
        // afterwards.
        if (unreadable.Count > 0)
        {
            await Dialogs.InfoAsync(Window, ImagePagesFiles.UnreadableTitle(unreadable.Count),
                ImagePagesFiles.UnreadableBody(unreadable, items.Count > 0));
        }

        if (items.Count > 0 && !_closed)
        {
            await AttachPicturesAsync(id, items);
        }
    }

    private async Task AttachPicturesAsync(string id, List<(string, byte[])> items)
    {
        // The size is asked only after the files have been read, so cancelling at this point
        // discards them.
        var size = await PhotoSizeOrAskAsync();
        if (size == null || _closed)
        {
            return;
        }

        var result = await PageAsync("return JSON.parse(await window.allelin.photos.add(id, items, options));", new JsonObject
        {
            ["id"] = id,
            ["items"] = SitePhotos.Items(items),
            ["options"] = PhotoSizes.Options(size),
        }, SitePhotos.PrepareTimeout);
        if (_closed)
        {
            return;
        }

        // A failed page call becomes a failed result carrying the call's error text.
        var added = result.Ok ? PhotoAddResult.Parse(result.Value) : new PhotoAddResult(false, 0, result.Error);
        // A reason is shown even on success, so partly added sets are reported too.
        if (!added.Ok || added.Reason.Length > 0)
        {
            await Dialogs.InfoAsync(Window, "Couldn't add the photos",
                Capitalised(added.Reason.Length > 0 ? added.Reason : result.Error));
        }

        // `_photoRowsFor` is cleared and an inspector update is scheduled, whether or not the add
        // succeeded.
        _photoRowsFor = null;
        UpdateInspectorSoon();
    }

    private static string Capitalised(string s)
    {
        // Empty text stays empty. Otherwise "timed out" becomes "Timed out.", and text already
        // ending in a period gets no second one.
        if (s.Length <= 0)
        {
            return s;
        }
        return char.ToUpperInvariant(s[0]) + s[1..] + (s.EndsWith('.') ? "" : ".");
    }

    // The page holds the dropped photos under a token; they're either taken at the chosen size or released.
    private async Task OnPhotosDroppedAsync(PhotosDropped d)
    {
        // Without a token, there is nothing on the page to take or release.
        if (_closed || d.Token.Length == 0)
        {
            return;
        }

        string? size = null;
        // When adding photos isn't allowed, the drop is released without asking for a size.
        var cancel = !Allowed(Command.AddPhoto);
        if (!cancel)
        {
            size = await PhotoSizeOrAskAsync();
            cancel = size == null;
        }

        if (cancel)
        {
            // The release isn't awaited; the method returns right after asking the page to drop
            // the held photos.
            _ = PageAsync("return window.allelin.photos.cancelDropped(token);", new JsonObject
            {
                ["token"] = d.Token,
            }, null);
            return;
        }

        var result = await PageAsync("return JSON.parse(await window.allelin.photos.takeDropped(token, options));", new JsonObject
        {
            ["token"] = d.Token,
            ["options"] = PhotoSizes.Options(size!),
        }, SitePhotos.PrepareTimeout);
        if (_closed)
        {
            return;
        }

        var added = result.Ok ? PhotoAddResult.Parse(result.Value) : new PhotoAddResult(false, 0, result.Error);
        // Unlike `AttachPicturesAsync`, a reason on a successful result is not shown here.
        if (!added.Ok)
        {
            await Dialogs.InfoAsync(Window, "Couldn't add the photos",
                Capitalised(added.Reason.Length > 0 ? added.Reason : result.Error));
        }

        _photoRowsFor = null;
        UpdateInspectorSoon();
    }
}
