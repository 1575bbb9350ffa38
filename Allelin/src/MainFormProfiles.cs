using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

internal sealed partial class MainForm
{
    internal string PopOutDescription => "properties " + (AppSettings.PropertiesDetached ? "popped out" : "docked")
        + " list " + (AppSettings.ListDetached ? "popped out" : "docked") + " hint " + (_popOutHint != null ? "showing" : "not showing");

    /// "Show Collaborators": a gated toggle; clicking a person in the avatar strip goes to their sheet.
    private ToolStripMenuItem BuildCollaboratorsMenuItem()
    {
        _collaboratorsMenuItem = Gate(Item("Show &Collaborators", Keys.None,
            delegate { ToggleCollaborators(); }), Command.ShowCollaborators);
        _collaboratorsMenuItem.Checked = AppSettings.ShowCollaborators;
        _presenceAvatars.PersonSelected += person =>
        {
            // No page means the person's sheet isn't one this document has, so nothing moves.
            if (Presence.GoToPage(person, _pageIndex, SheetCount) is { } page) GoToSheet(page);
        };
        return _collaboratorsMenuItem;
    }

    private void ToggleCollaborators()
    {
        // When the command is not allowed, the toggle does nothing. The Changed handling elsewhere
        // updates the check and the page.
        if (Allowed(Command.ShowCollaborators)) AppSettings.ShowCollaborators = !AppSettings.ShowCollaborators;
    }

    /// The page reports presence: parse it and show. An empty list is an answer, not an error,
    /// so the row clears.
    private void OnPresence(JsonElement m)
    {
        _presenceClients = Presence.Parse(m);
        UpdatePresence();
    }

    private void ClearPresence()
    {
        // An empty list is left alone, so clearing twice causes no second layout or repaint.
        if (_presenceClients.Count == 0) return;
        _presenceClients = Array.Empty<Collaborator>();
        UpdatePresence();
    }

    /// The menu check, the page's flag and the avatars and dots all follow the setting.
    private void ApplyPresenceVisibility()
    {
        _collaboratorsMenuItem.Checked = AppSettings.ShowCollaborators;
        // Older pages without this function still get the menu check and the avatar row updated.
        if (HasPageFunction("setPresenceVisible"))
            Call("setPresenceVisible", AppSettings.ShowCollaborators);
        UpdatePresence();
    }

    private void UpdatePresence()
    {
        var shown = Presence.Visible(_presenceClients, AppSettings.ShowCollaborators, Edition.IsPro);
        // Enabled state is refreshed on each update, so a licence change shows the next time
        // presence arrives.
        if (_collaboratorsMenuItem != null) _collaboratorsMenuItem.Enabled =
            Allowed(Command.ShowCollaborators);
        _presenceAvatars.SetPeople(shown, Presence.Summary(shown, p => Presence.SheetName(
            SheetLabelOrEmpty(p), p)));
        BandLayout();
        var dots = Presence.Dots(shown);
        // The list repaints only when the set of dots or any dot changed. Presence reports that
        // repeat the same people and sheets cause no flicker.
        if (dots.Count == _presenceDots.Count && dots.All(d => _presenceDots.TryGetValue(d.Key, out var
            drawn) && drawn == d.Value)) return;
        _presenceDots = dots;
        _markupList.Invalidate();
    }

    /// The presence dot on a markup row, in the colour of the person it belongs to.
    private void DrawPresenceDot(Graphics g, Rectangle b, string id)
    {
        if (!_presenceDots.TryGetValue(id, out var dot)) return;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // At 96 dpi the scale is 1. At 144 dpi it is 1.5, which widens both the inset and the rim.
        var scale = DeviceDpi / 96f;
        // The circle is inset by 0.75 px so that the 1.5 px rim stays inside the dot's rectangle.
        var circle = RectangleF.Inflate(PresenceDotRect(b), -0.75f * scale, -0.75f * scale);
        using (var fill = new SolidBrush(Chrome.Hex(dot.Colour))) g.FillEllipse(fill, circle);
        // A thin row-coloured rim keeps the dot readable against any marker, selected or not.
        using (var ring = new Pen(_markupList.BackColor, 1.5f * scale)) g.DrawEllipse(ring, circle);
        // The caller's smoothing mode is restored so that the rest of the row draws as before.
        g.SmoothingMode = smoothing;
    }

    private Rectangle PresenceDotRect(Rectangle row)
        => new(row.X + Px(27), row.Y + row.Height / 2 - Px(5) - Px(4), Px(8), Px(8));

    /// The hover text for the dot, when the point is on it.
    private string PresenceDotTip(Rectangle row, string id, Point at)
    {
        if (!_presenceDots.TryGetValue(id, out var dot)
            || !Rectangle.Inflate(PresenceDotRect(row), Px(2), Px(2)).Contains(at)) return null;
        return dot.Tooltip;
    }

    /// One composer per window, created on first use; it composes print copies through the page.
    private PrintComposer Composer => _printComposer ??= new PrintComposer(
        options => PageAsync("return await window.allelin.exportForPrint(options);",
            PrintText.ComposeArgs(options), PrintText.ComposeTimeout));

    /// Every copy the composer lands comes here. A set collects its copies; a copy the composer
    /// doesn't take opens in a print window.
    private void OnPrintCopy(string copy)
    {
        // After a close there is no window to own a print window, so a late copy is dropped here.
        if (IsDisposed) return;     // the composer may answer after a close
        // A print set takes precedence over the composer. Its copies are moved aside and kept in
        // order, and they never reach a print window one by one.
        if (_printSetCopies != null) { _printSetCopies.Add(PrintComposer.MoveAside(copy)); return; }
        if (Composer.OnCopy(copy)) return;
        PrintWindow.Open(this, copy, WebViewDataFolder);
    }

    /// Opens the print dialog, one at a time; a confirmed print goes on to PrintCopyAsync.
    private void ShowPrintDialog()
    {
        // Nothing can be printed without an open document and id. The flag keeps a second click
        // from stacking another modal dialog, and the finally block clears it even when the dialog
        // throws.
        if (_path == null || _docId == null || _printDialogOpen) return;
        _printDialogOpen = true;
        try
        {
        var model = new PrintModel(BuildPrintContext(_path), PrintStore.Get, null,
            lastPrinter: PrintStore.LastPrinter);
        using var dialog = new PrintDialog(model, Composer.ComposeAsync, PrintProgressAsync,
            path => AppSettings.SamePath(path, _path) || _context.WindowFor(path) != null, _path,
            PrintPreviewAsync);
        // Cancel, or an OK that carries no result, prints nothing. Printing is fire-and-forget,
        // and only starts if the window survived the modal dialog.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is not { } result) return;
        if (result.Action == PrintDialogAction.Print && !IsDisposed)
            _ = PrintCopyAsync(result.Path, model, Path.GetFileNameWithoutExtension(_path));
        }
        finally { _printDialogOpen = false; }
    }

    /// The composer's progress line, one page message away; a dead page answers nothing
    /// and the dialog presses on without one.
    private async Task<string> PrintProgressAsync()
    {
        var answer = await PageAsync("return window.allelin.printProgress();", new JsonObject(), TimeSpan.FromSeconds(5));
        // A failed or timed-out answer gives null, and the dialog shows no progress line.
        return answer.Ok ? PrintText.ProgressText(answer.Value) : null;
    }

    /// What the print dialog needs to know about the open document and this machine: the
    /// sheet labels, the installed printers and the default printer.
    private PrintContext BuildPrintContext(string path)
    {
        var total = PageTotal;
        var labels = new System.Collections.Generic.Dictionary<int, string>();
        for (var i = 0; i < total; i++)
        {
            var label = SheetLabelOrEmpty(i);
            if (label is { Length: > 0 }) labels[i] = label;
        }
        string defaultName = null;
        try
        {
            var settings = new PrinterSettings();
            // Only a valid default printer is named. Otherwise the dialog gets null.
            if (settings.IsValid && settings.IsDefaultPrinter) defaultName = settings.PrinterName;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception) { }  // no printer installed, or it won't be asked
        var printers = InstalledPrinters();
        return new PrintContext
        {
            FileTitle = Path.GetFileNameWithoutExtension(path),
            SheetCount = total, CurrentIndex = _pageIndex, Labels = labels,
            SelectedSheets = SelectedSheets, FormFields = _form.Fields, Printers = printers,
            DefaultPrinter = defaultName,
            // The machine-truth reader: paper sizes and the hard margin.
            PrinterDetails = PrinterDetailsOf,
            CopiesCarried = DrivesPrinters(printers),
            DialogFollows = !DrivesPrinters(printers),
            DeliveryNote = PrintDeliveryNote(printers),
            FallbackPaper = RegionInfo.CurrentRegion.IsMetric
                ? (595.28, 841.89) : (612, 792),
        };
    }

    private static IReadOnlyList<string> InstalledPrinters()
    {
        try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
        // No printer stack at all.
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception) { return []; }
    }

    private static PrinterInfo PrinterDetailsOf(string name)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = name };
            if (!settings.IsValid) return null;
            // Paper sizes use the same 0.72 factor from hundredths of an inch to points, so every
            // size the dialog sees is in PDF points.
            var papers = settings.PaperSizes.Cast<System.Drawing.Printing.PaperSize>()
                .Select(p => new PrinterPaper(p.PaperName, p.Width * 0.72, p.Height * 0.72)).ToList();
            var page = settings.DefaultPageSettings;
            // Printer settings measure in hundredths of an inch, and a point is 1/72 inch, so each
            // value is multiplied by 0.72. A hard margin of 25 becomes 18 pt, and a Letter width
            // of 850 becomes 612 pt. The larger of the two hard margins is kept so that neither
            // edge clips.
            var margin = Math.Max(page.HardMarginX, page.HardMarginY) * 0.72;   // hundredths of an inch to points
            return new PrinterInfo(name, papers,
                page.PaperSize.Width * 0.72, page.PaperSize.Height * 0.72, margin);
        }
        // No driver loads for it, or a port with no printer behind it.
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception or ArgumentException)
        { return null; }
    }

    private static bool DrivesPrinters(IReadOnlyList<string> printers) => printers.Count > 0;

    /// Says what the dialog will do when no printer is installed.
    private static string PrintDeliveryNote(IReadOnlyList<string> printers)
        => !DrivesPrinters(printers)
            ? "No printer is installed: Print… opens the copy in a print window, whose dialog can save it as a PDF."
            : "";

    /// The whole document's sheet labels, for a print set; sheets without one are absent.
    private Dictionary<int, string> PrintSetLabels()
    {
        var labels = new Dictionary<int, string>();
        if (_path == null) return labels;
        for (var i = 0; i < PageTotal; i++)
        {
            var label = SheetLabelOrEmpty(i);
            if (label is { Length: > 0 }) labels[i] = label;
        }
        return labels;
    }

    private async Task<PrintPageImage> PrintPreviewAsync(JsonObject options)
    {
        var answer = await PageAsync("return await window.allelin.printPreview(options, maxPx);",
            PrintPreview.Args(options, 600), TimeSpan.FromMinutes(2));
        return answer.Ok ? PrintPageImage.Parse(answer.Value) : null;
    }

    /// The printer's resolution in dpi, or 0 when there is no printer to ask.
    private static int PrinterDpi(string printer)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printer };
            // A negative resolution stands for a quality level, not dpi, so it is read as 0, the
            // same as no printer.
            return settings.IsValid ? Math.Max(0, settings.DefaultPageSettings.PrinterResolution.X) : 0;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception) { return 0; }
    }

    /// Delivery for one composed copy: the printer is driven with one page picture at a time;
    /// when it can't be driven, or driving fails, the copy goes to a print window whose own
    /// dialog prints it. A printed copy is deleted.
    private async Task PrintCopyAsync(string copy, PrintModel model, string title, bool wait = false)
    {
        if (IsDisposed) { PrintComposer.TryDelete(copy); return; }
        // A printer that can't be driven goes straight to a print window without registering the
        // copy.
        if (!PicturePrintJob.CanDrive(model.Printer)) { await OpenPrintWindowAsync(copy, wait); return; }
        // The page renders the copy through its document URL while it stays registered.
        var documentId = _docs.Register(copy);
        var pictures = new List<PrintPicture>();
        string error = null;
        UseWaitCursor = true;
        try
        {
            // Pages arrive one at a time and their PNGs go to disk rather than memory.
            var dpi = PrintPictures.Dpi(PrinterDpi(model.Printer));
            var total = 1;
            for (var index = 0; index < total && error == null; index++)
            {
                var answer = await PageAsync("return await window.allelin.printPageImage(url, index, options);",
                    PrintPictures.Args(DocumentBase + documentId, index, dpi), TimeSpan.FromMinutes(5));
                if (IsDisposed) { error = ""; break; }          // the window closed mid-drive
                if (!answer.Ok) { error = answer.Error; break; }
                var image = PrintPageImage.Parse(answer.Value);
                if (image == null) { error = "a page couldn't be drawn"; break; }
                total = image.Pages;
                var file = Path.Combine(Path.GetTempPath(),
                    "Allelin PDF print page " + Guid.NewGuid().ToString("N") + ".png");
                await File.WriteAllBytesAsync(file, image.Png);
                pictures.Add(new PrintPicture(file, image.PaperWidth, image.PaperHeight));
            }
            // The job runs off the UI thread, and its return value is the error text, with null
            // meaning printed.
            if (error == null) error = await Task.Run(new PicturePrintJob(pictures, model.Choices,
                model.Printer, PrintPictures.PaperName(model.Choices, model.Info), title).Run);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { error = ex.Message; }
        finally
        {
            _docs.Unregister(documentId);
            // The page pictures are deleted whether the job printed or failed. Only the copy
            // itself can outlive this method.
            foreach (var picture in pictures)   // drawing (including the error path) ends the files' useful life
                PrintComposer.TryDelete(picture.Path);
            if (!IsDisposed) UseWaitCursor = false;
        }
        // A successful print, or a closed window, ends the copy's use, so the copy is deleted.
        // Only a failure while the window is still open falls through to the message and a print
        // window, which then takes over the copy.
        if (error == null || IsDisposed) { PrintComposer.TryDelete(copy); return; }
        MessageBox.Show(this, "The printer couldn't be driven\n\n" + PrintText.WindowsFallbackBody(
            model.Printer, error.Length > 0 ? error : "no answer"),
            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        await OpenPrintWindowAsync(copy, wait);
    }

    /// Hands the copy to a print window, whose own dialog prints it; waits for it when asked.
    private async Task OpenPrintWindowAsync(string copy, bool wait)
    {
        // A window closed before the hand-off owns nothing, so the copy is deleted here.
        if (IsDisposed) { PrintComposer.TryDelete(copy); return; }
        if (wait) await PrintWindow.OpenAndWaitAsync(this, copy, WebViewDataFolder);
        else PrintWindow.Open(this, copy, WebViewDataFolder);
    }

    /// Profiles sit in the File menu; the list is rebuilt each time it drops down.
    private void AddProfilesMenu(ToolStripMenuItem file)
    {
        _profilesMenu = new ToolStripMenuItem("Pro&files");
        _profilesMenu.DropDown.ShowItemToolTips = true;
        var list = _profilesMenu.DropDownItems;
        var none = new ToolStripMenuItem("No Saved Profiles");     // replaced when the menu first drops down
        none.Enabled = false;
        list.Add(none);
        _profilesMenu.DropDownOpening += delegate { RebuildProfilesMenu(); };
        file.DropDownItems.Add(_profilesMenu);

        // These baselines are taken before the settings handler is attached, so the first change
        // is compared against what was built. The handler is detached on close so the shared
        // settings no longer hold this form.
        _statusNamesBuilt = string.Join("\n", StatusNames);
        _modifiedByBuilt = AppSettings.ListShowModifiedBy;
        AppSettings.Changed += OnProfileSettingsChanged;
        FormClosed += delegate { AppSettings.Changed -= OnProfileSettingsChanged; };

        InstallStandards();
    }

    private void RebuildProfilesMenu()
    {
        var pro = Edition.IsPro;
        var service = ProfileService.Default;
        var list = _profilesMenu.DropDownItems;
        // Every item is Pro and says so when locked.
        list.Clear();
        list.Add(Item("&Export Profile…", Keys.None, delegate { ExportProfile(); }));
        list.Add(Item("&Import Profile…", Keys.None, delegate { ImportProfile(); }));
        list.Add(new ToolStripSeparator());
        var active = AppSettings.ActiveProfile;
        // The automatic "Previous Settings" snapshot shows only while it is the active profile.
        var entries = service.Library.Entries().Where(e
            => e.Name != "Previous Settings" || e.Name == active).ToList();
        if (entries.Count == 0) list.Add(new ToolStripMenuItem("No Saved Profiles") { Enabled = false });
        foreach (var entry in entries)
        {
            // Each item keeps its own entry, so every click names the profile it was built for.
            var chosen = entry;
            list.Add(new ToolStripMenuItem(MenuText(entry.Name), null,
                delegate { ChooseProfile(chosen.Name); })
            { Checked = entry.Name == active, ToolTipText = entry.Firm });
        }
        list.Add(new ToolStripSeparator());
        _addProfileColumnsItem = Item("&Add Profile Columns to Document", Keys.None, delegate { AddProfileColumns(); });
        list.Add(_addProfileColumnsItem);
        list.Add(Item("&Manage Profiles…", Keys.None, delegate { ManageProfiles(); }));
        // Only items that are enabled here, plus the columns item, get the Pro gate. The disabled
        // "No Saved Profiles" placeholder stays disabled in Pro. The columns item is then narrowed
        // again below to documents that can take columns.
        foreach (var item in list.OfType<ToolStripMenuItem>().Where(i => i.Enabled || i == _addProfileColumnsItem))
        {
            item.Enabled = pro;
            if (!pro) item.ToolTipText = "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        }
        // The columns item needs saved profile columns, an open document and a page that can set
        // columns.
        if (pro) _addProfileColumnsItem.Enabled =
            AppSettings.ProfileColumns.Count > 0 && _docId != null && HasPageFunction("setColumns");
        if (!pro) _profilesMenu.ToolTipText = "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
    }

    /// The open document's own columns as profile column definitions (deep clones, so the live columns
    /// never lend out their nodes).
    internal System.Collections.Generic.List<JsonObject> DocumentProfileColumns()
        => CustomColumns.ToJson(_model.Columns).OfType<JsonObject>()
            .Select(c => (JsonObject)c.DeepClone()).ToList();

    private void ExportProfile()
    {
        if (!RequirePro()) return;
        var service = ProfileService.Default;
        var choice = ExportProfileDialog.Ask(this, service.ExportName(null), AppSettings.ProfileFirm);
        if (choice == null) return;
        var profile = service.Capture(choice.Name, choice.Firm, choice.IncludeSignatures,
            DocumentProfileColumns(), choice.IncludeStandards);
        using var dialog = new SaveFileDialog
        {
            Title = "Export Profile",
            Filter = "Allelin PDF profiles (*.allelin-profile.json)|*.allelin-profile.json|JSON files (*.json)|*.json",
            FileName = ProfileFile.FileName(choice.Name),
            // Overwrite is the point: re-exporting refreshes the file a firm already distributes.
            OverwritePrompt = true, AddExtension = false,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A name the user ends in .json is kept as typed. Otherwise the profile extension is
        // added, so "Firm" is saved as "Firm.allelin-profile.json". A name already ending
        // .allelin-profile.json is left as it is, since it also ends in .json.
        var path = dialog.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? dialog.FileName : dialog.FileName + ".allelin-profile.json";
        try { ProfileFile.Write(path, profile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ProfileFail("Couldn't export the profile", ex.Message); }
    }

    private void ImportProfile()
    {
        if (!RequirePro()) return;
        using var dialog = new OpenFileDialog
        {
            Title = "Choose a Allelin PDF profile (.allelin-profile.json) or a Revu profile (.bpx).",
            Filter = "Profiles (*.allelin-profile.json;*.bpx)|*.allelin-profile.json;*.json;*.bpx"
                + "|Allelin PDF profiles (*.allelin-profile.json)|*.allelin-profile.json"
                + "|Revu profiles (*.bpx)|*.bpx|All files|*.*",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (RevuProfile.IsRevuProfile(dialog.FileName))
        {
            _ = ImportRevuProfileAsync(dialog.FileName);
            return;
        }
        JsonObject profile;
        try { profile = ProfileFile.Read(dialog.FileName); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { ProfileFail("Couldn't import the profile", ex.Message); return; }
        InstallProfile(profile);
    }

    /// A Revu profile is read by the page, so it needs an open drawing; a slow read shows a busy
    /// dialog.
    private async System.Threading.Tasks.Task ImportRevuProfileAsync(string file)
    {
        var name = Path.GetFileName(file);
        if (_docId == null || !HasPageFunction("importRevuProfile"))
        { ProfileFail("Couldn't import the profile", "Open a drawing first: Allelin PDF reads a Revu profile's tool sets in the drawing view."); return; }
        JsonObject profile;
        try
        {
            var bytes = await Task.Run(() => File.ReadAllBytes(file));
            var reading = PageAsync("return await window.allelin.importRevuProfile(data, name);",
                RevuProfile.PageArgs(bytes, name), TimeSpan.FromMinutes(3));
            // A fast answer skips the busy dialog entirely. A slow one blocks modally until the
            // read ends, and the await below then only collects the finished result.
            if (!reading.IsCompleted) BusyDialog.Run(this, "Reading Revu profile…", reading);
            profile = RevuProfile.FromAnswer(await reading, name);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { ProfileFail("Couldn't import the profile", ex.Message); return; }
        // The window may have closed while the page was reading, and the import dialog needs a
        // live owner.
        if (IsDisposed) return;
        InstallProfile(profile);
    }

    private void InstallProfile(JsonObject profile)
    {
        var options = ImportProfileDialog.Ask(this, profile);
        if (options == null) return;
        var result = ProfileService.Default.Import(profile, options);
        MessageBox.Show(this, ProfileText.ImportedBody(result.Report), ProfileText.ImportedTitle(
            ProfileFile.Name(profile)), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    internal bool ChooseProfile(string name)
    {
        if (!RequirePro()) return false;
        var service = ProfileService.Default;
        JsonObject profile;
        // The profile is read before asking, so the prompt shows the name stored in the file. A
        // file that can't be read fails before any switch is offered.
        try { profile = service.Library.Read(name); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { ProfileFail("Couldn't read the profile", ex.Message); return false; }
        // Always ask before a switch.
        if (!AskSync(ProfileText.SwitchTitle(ProfileFile.Name(profile)), ProfileText.SwitchBody,
            "Switch", "Cancel")) return false;
        service.SwitchTo(profile);
        return true;
    }

    /// Adds the profile columns the open document doesn't have yet.
    private void AddProfileColumns()
    {
        // The same conditions as the menu item are checked again, because the page may change
        // after the menu was built.
        if (!RequirePro() || (_docId == null || !HasPageFunction("setColumns"))) return;
        var (missing, count) = ProfileService.Default.ColumnsForDocument(DocumentProfileColumns());
        // A count of zero means every profile column is already on the document, so nothing is
        // sent to the page.
        if (count == 0)
        { MessageBox.Show(this, "The document has every profile column already",
            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // setColumns takes the whole list: the document's own columns, then the profile's it lacks.
        Call("setColumns", [new JsonArray(DocumentProfileColumns().Concat(missing).Select(c => c as JsonNode).ToArray())]);
    }

    private void ManageProfiles()
    {
        if (!RequirePro()) return;
        ProfilesManagerForm.ShowShared(this);
    }

    private void ProfileFail(string title, string message)
        => MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// The status names and the modified-by setting follow a settings change at once, wherever
    /// it was made.
    private void OnProfileSettingsChanged()
    {
        if (IsDisposed) return;
        // Manage's Apply and Revert write the same names back: an unchanged list must not rebuild and
        // drop the selection.
        var names = string.Join("\n", StatusNames);
        // Names are compared as one newline-joined string, so both a reorder and a rename trigger
        // a rebuild. An identical list leaves the selection alone.
        if (names != _statusNamesBuilt) { _statusNamesBuilt = names; RebuildStatusLists(); UpdateInspector(); }
        if (AppSettings.ListShowModifiedBy != _modifiedByBuilt)
        { _modifiedByBuilt = AppSettings.ListShowModifiedBy; RefreshList(true, null); }
    }

    /// The Markups menu's Set Status, refilled when the profile's status names change.
    private ToolStripMenuItem? _statusMenu;

    /// The status choices follow the profile's names: the inspector's box and the Markups menu's
    /// Set Status. UpdateInspector picks the selection again afterwards.
    private void RebuildStatusLists()
    {
        _syncingInspector = true;
        try { _statusBox.Items.Clear(); _statusBox.Items.AddRange(StatusNames); }
        finally { _syncingInspector = false; }
        if (_statusMenu == null) return;
        _statusMenu.DropDownItems.Clear();
        foreach (string name in StatusNames)
            _statusMenu.DropDownItems.Add(new ToolStripMenuItem(name, null, (_, _) => SetStatusAsync(_selection, name)));
    }
}
