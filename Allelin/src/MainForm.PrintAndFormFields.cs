using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>
/// Allelin's main window: hosts the WebView2 drawing view of a PDF and runs its menus, dialogs,
/// exports, printing and form tools.
/// </summary>
internal sealed partial class MainForm : Form
{
    private List<string> DroppedMarkupFiles(DragEventArgs e)
    {
        // Anything other than a file list, including a null data object, yields an empty list
        // rather than an exception.
        return e.Data?.GetData(DataFormats.FileDrop) is not string[] paths ? new List<string>()
            : paths.Where(MarkupExchange.IsImportable).ToList();
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Copy is offered only when the drawing view is ready, a document is open and at least one
        // dropped file is an importable markup file; otherwise the drop cursor shows none.
        e.Effect = _ready && _docId != null && DroppedMarkupFiles(e).Count > 0
            ? DragDropEffects.Copy : DragDropEffects.None;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        var files = DroppedMarkupFiles(e);
        // The drop handler rechecks readiness because the document can close between drag enter
        // and drop.
        if (files.Count == 0 || !_ready || _docId == null) return;
        // One file at a time, each awaited: the page gets no second import before it finished the first.
        BeginInvoke(new Action(async () =>
        {
            if (!Allowed(Command.Exchange))
            {
                UpgradePrompt.Show(this);
                return;
            }
            if (!HasPageFunction("importMarkups")) return;
            foreach (var file in files)
            {
                // A window closed during an earlier import stops the loop before the next file
                // reaches a disposed view.
                if (IsDisposed) return;
                await ImportMarkupFileAsync(file);
            }
        }));
    }

    private void ManageToolChest()
    {
        if (!CanManageToolChest) return;
        ToolChestManagerForm.Show(this,
            (body, args, timeout) => PageAsync(body, args, timeout),  HasPageFunction("exportToolSet"), HasPageFunction("importToolSet"), _path != null ? Path.GetDirectoryName(_path) : null, () => new ProjectToolsContext(_syncLink != null, _syncLink?.ProjectName ?? "", _projectTools.Tools));
    }

    // Export a flattened copy or a markups summary PDF beside the source file, straight from the view.
    private void ExportCopy(bool summary)
    {
        var action = summary ? "exportSummary" : "exportFlattened";
        if (_path == null || _docId == null || !Allowed(summary ? Command.ExportSummary : Command.ExportFlattened) || !HasPageFunction(action)) return;
        using var dialog = new SaveFileDialog
        {
            Title = summary ? "Export Markups Summary PDF" : "Export Flattened Copy",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = summary ? Exports.SummaryName(_path) : Exports.FlattenedName(_path),
            InitialDirectory = Path.GetDirectoryName(_path),
            // A name addressing this document or an open one is rejected below, with its reason spoken.
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The dialog's overwrite prompt has already run, so a name naming this document or one
        // open in another window is refused here rather than exported over a file the app holds
        // open.
        if (AppSettings.SamePath(dialog.FileName, _path) || _context.WindowFor(dialog.FileName) != null)
        {
            MessageBox.Show(this, "\"" + Path.GetFileName(dialog.FileName) + "\" is open. Choose another name for the export.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The target is recorded before the script runs, because the view's copy streams back to
        // whatever path is registered for this document.
        _docs.SetExportTarget(_docId, dialog.FileName);
        // Both fields are reset before each export so a reason or path left by an earlier attempt
        // is never reported for this one.
        _exportedPath = null;
        _copyError = null;
        ExecAsync(ShellScripts.Copy(action));
    }

    // The markups exported as DXF drawings, one per sheet or in one file. Model units come per sheet
    // from its scale; a sheet without a scale is written in points.
    private async Task ExportDxfAsync()
    {
        if (_docId == null || !Allowed(Command.ExportCsv) || !HasPageFunction("exportDxf")) return;
        var thisSheet = new TaskDialogButton("This Sheet…", true, true);
        var everySheet = new TaskDialogButton("Every Sheet…", true, true);
        var layerPerSubject = new TaskDialogVerificationCheckBox("One layer per subject (else one per Allelin PDF layer)", false);
        var page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = "Export Markups to DXF",
            Text = "Markups in each sheet's model units from its scale (feet, inches, metres…), origin at the sheet's lower-left corner. A sheet without a scale is written in points.",
            Verification = layerPerSubject,
        };
        page.Buttons.Add(thisSheet);
        page.Buttons.Add(everySheet);
        page.Buttons.Add(TaskDialogButton.Cancel);
        page.DefaultButton = thisSheet;
        page.AllowCancel = true;
        var which = TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
        // Cancel, Escape or closing the task dialog returns neither sheet button and ends the
        // export.
        if (which != thisSheet && which != everySheet) return;
        var all = which == everySheet;
        using var dialog = new SaveFileDialog
        {
            Title = "Export Markups to DXF",
            Filter = "DXF drawings (*.dxf)|*.dxf",
            FileName = DxfExport.FileName(_path, _model.LabelFor(_pageIndex), all),
            InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var script = DxfExport.Args(all, layerPerSubject.Checked, DxfExport.SheetNames(_model));
        // ensureLabels first: a label pass in flight can hold back a markup without its Author,
        // and the export must not ship what the pane and the save show differently.
        var campaign = PageAsync(
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportDxf(o);",
                script);
        // The busy dialog is shown only while the page call is still running; a call that finished
        // synchronously skips it.
        if (!campaign.IsCompleted) BusyDialog.Run(this, "Exporting to DXF…", campaign);
        var result = await campaign;
        // The form may close while the page call runs; nothing is written or shown after that.
        if (IsDisposed) return;
        List<DxfExport.DxfFile>? files = DxfExport.Parse(result, out var problem);
        // Parse failure leaves files null and skips Write; either failure reports the problem it
        // set.
        if (files == null || !DxfExport.Write(dialog.FileName, files, all, out var skipped, out problem))
        {
            MessageBox.Show(this, "Couldn't export to DXF\n\n" + problem, Edition.DisplayName, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        var report = DxfExport.Report(files, skipped, all);
        // A null report means nothing worth telling, so a clean export ends silently.
        if (report != null)
            MessageBox.Show(this, report.Value.Item1 + "\n\n" + report.Value.Item2, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // The export went through; forget the pending target.
    private void OnExported(int bytes)
    {
        _exportedPath = null;
    }

    // The export failed; say why.
    private void OnExportFailed(int status, string? text = null)
    {
        // A reason recorded earlier for this export wins over the view's text, and either wins
        // over the bare status code.
        var reason = _copyError ?? (text is { Length: > 0 }
            ? text
            : FormattableString.Invariant($"The drawing view reported error {status}."));
        // Cleared after use so the next export starts without a stale reason.
        _copyError = null;
        BeginInvoke(new Action(() =>
        {
            if (!IsDisposed)
                MessageBox.Show(this, "Couldn't export\n\n" + reason, Edition.DisplayName, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
        }));
    }

    // Print through the drawing view when it can, unsaved changes included where allowed.
    private void Print()
    {
        if (_path == null) return;
        // The drawing view prints when it can; unsaved changes go through it only where the
        // edition allows printing them, otherwise the saved file is printed.
        if (_docId != null && HasPageFunction("exportForPrint") && (!_dirty || Allowed(Command.PrintUnsaved)))
        {
            ShowPrintDialog();
            return;
        }
        // Otherwise the file is printed as saved: offer to save first.
        if (_dirty)
        {
            var choice = MessageBox.Show(this,
                "Save the markups you changed in \"" + DisplayName +
                "\" before printing?\n\nPrinting uses the file as saved.",
                Edition.DisplayName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Yes with a save that does not complete cancels the print, since the printed file
            // would not hold the changes.
            if (choice == DialogResult.Cancel || (choice == DialogResult.Yes && !SaveAndWait())) return;
        }
        PrintWindow.Open(this, _path, WebViewDataFolder);
    }

    // Printing failed: a print in composition hears of it first, else say why.
    private void OnPrintFailed(int status, string? text = null)
    {
        var reason = _copyError ?? (text is { Length: > 0 }
            ? text
            : FormattableString.Invariant($"The drawing view reported error {status}."));
        _copyError = null;
        // A print being composed takes the failure itself; only an uncomposed print gets the
        // message box here.
        if (Composer.OnFailed(reason)) return;
        BeginInvoke(new Action(() =>
        {
            if (!IsDisposed)
                MessageBox.Show(this, "Couldn't print\n\n" + reason, Edition.DisplayName, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
        }));
    }
    private async Task LinkSheetReferencesAsync()
    {
        if (_docId == null || _path == null || !Allowed(Command.AutoLink) || !HasPageFunction("autoLink")) return;
        // The set's other documents, when a set folder is loaded.
        var documents = _setFolder != null
            ? AutoLink.External(_setFiles, _path, AppSettings.SamePath)
            : new Dictionary<string, string>();
        if (MessageBox.Show(this, "Link sheet references?\n\n" + AutoLink.ConfirmBody(documents.Count > 0),
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        // Labels first, as in the DXF export.
        var campaign = PageAsync(
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
                "return JSON.parse(await window.allelin.autoLink({ external: external }));",
                AutoLink.Args(documents));
        if (!campaign.IsCompleted) BusyDialog.Run(this, "Linking sheet references…", campaign);
        var result = await campaign;
        if (IsDisposed) return;
        if (!result.Ok)
        {
            MessageBox.Show(this, "Couldn't link\n\n" + result.Error, Edition.DisplayName, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        var linked = AutoLinkResult.Parse(result.Value);
        MessageBox.Show(this, AutoLink.DoneTitle(linked) + "\n\n" + AutoLink.DoneBody(linked), Edition.DisplayName,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // Open the file a sheet reference names and go to its page once it has opened; a file that
    // isn't found says where it was looked for.
    private async Task OpenLinkedFileAsync(string file, int filePage = 0)
    {
        if (_path == null || IsDisposed) return;
        var resolved = AutoLink.LinkedFile(_path, file);
        if (resolved == null || !File.Exists(resolved))
        {
            MessageBox.Show(this, "Sheet not found\n\n" + AutoLink.MissingBody(file), Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Page jumps within the same file happen after the open call; for another file the jump is
        // queued in _afterOpen to run once it has loaded.
        bool same = AppSettings.SamePath(resolved, _path);
        if (filePage > 0 && !same) _afterOpen = (resolved, () => Call("goTo", filePage));
        // A failed open drops the queued jump so it can't fire on a later, unrelated open.
        if (!await OpenSetFileAsync(resolved)) _afterOpen = null;
        else if (same && filePage > 0) Call("goTo", filePage);
    }

    // A drawn scale region came back from the page: ask its scale and add it. Cancelled with
    // Calibrate chosen, the Calibrate tool takes over.
    private void OnViewport(ViewportRequest region)
    {
        if (IsDisposed || !region.Valid || !Allowed(Command.ScaleRegions) || !HasPageFunction("addViewport")) return;
        var scale = SetScaleForm.AskRegion(this, _model.ScaleOrDefault(region.PageIndex, AppSettings.DefaultScaleValue),
            AppSettings.DefaultScaleValue, out var calibrate);
        if (scale != null)
        {
            // The trailing " 0" is appended to the script ScaleRegions.Add builds; it is passed as
            // given.
            ExecAsync(ScaleRegions.Add(region, scale) + " 0");
            return;
        }
        // Only a cancelled scale prompt reaches here; Calibrate takes over just when it was chosen
        // and the edition allows it.
        if (calibrate && Allowed(Command.Calibrate))
            SelectTool("calibrate", false);
    }

    // Removes the drawn scale regions of the current page.
    private void RemoveScaleRegions()
    {
        if (_docId == null || !Allowed(Command.ScaleRegions) || !HasPageFunction("removeViewports")) return;
        ExecAsync(ScaleRegions.Remove(_pageIndex) + " 0");
    }

    // The Forms menu.
    private System.Windows.Forms.ToolStripMenuItem BuildFormsMenu()
    {
        var menu = new ToolStripMenuItem("F&orms");
        AddItem(FormItem.Highlight, "&Highlight Fields", ToggleFormHighlight);
        _formMenuItems[FormItem.Highlight].Checked = AppSettings.FormHighlight;
        menu.DropDownItems.Add(new ToolStripSeparator());
        AddItem(FormItem.Clear, "&Clear Form…", ClearForm);
        AddItem(FormItem.Flatten, "&Flatten Form…", () => _ = FlattenFormAsync());
        menu.DropDownItems.Add(new ToolStripSeparator());
        AddItem(FormItem.Export, "&Export Form Data…", () => _ = ExportFormDataAsync());
        AddItem(FormItem.Import, "&Import Form Data…", () => _ = ImportFormDataAsync());
        menu.DropDown.ShowItemToolTips = true;
        return menu;

        void AddItem(FormItem item, string text, Action click)
        {
            // Every item starts disabled; UpdateFormCommands enables it once a document and the
            // page function are known.
            var mi = new ToolStripMenuItem(text) { ToolTipText = FormMenu.Tooltip(item, Edition.IsPro), Enabled = false };
            mi.Click += (_, _) => click();
            menu.DropDownItems.Add(mi);
            _formMenuItems[item] = mi;
        }
    }

    private T FormAside<T>(T item, Command command) where T : ToolStripItem
    {
        // Items recorded here are later disabled while a form field is focused or edited, when
        // their command stands aside for typing.
        _formAsideItems.Add((item, command));
        return item;
    }

    private void UpdateFormCommands()
    {
        var ready = _ready && _docId != null;
        var paid = Edition.IsPro;
        foreach (var (item, mi) in _formMenuItems)
        {
            var supported = HasPageFunction(FormMenu.Function(item));
            // Enabled and tooltip are recomputed together so a disabled item always explains why.
            mi.Enabled = FormMenu.Enabled(item, ready, paid, supported, _form.Fields);
            mi.ToolTipText = FormMenu.Tooltip(item, paid, supported, _form.Fields);
            if (item == FormItem.Highlight) mi.Checked = AppSettings.FormHighlight;
        }
        // While a form field has the focus or is being edited, the commands that stand aside for
        // typing are disabled.
        var typing = _form.FieldFocused || _formEditing;
        // This pass runs after the enable pass and only ever disables, so typing overrides
        // anything enabled above.
        foreach (var (item, command) in _editionItems.Concat(_formAsideItems))
            if (FormMenu.StandsAside(command, typing)) item.Enabled = false;
    }

    // Highlight Fields is an app setting, toggled only with a document open.
    private void ToggleFormHighlight()
    {
        if (_docId == null) return;
        // The setting change is expected to reach ApplyFormHighlight elsewhere; this only flips
        // the stored value.
        AppSettings.FormHighlight = !AppSettings.FormHighlight;
    }

    // Brings the menu check and the page's field highlight in line with the setting.
    private void ApplyFormHighlight()
    {
        if (_formMenuItems.TryGetValue(FormItem.Highlight, out var mi)) mi.Checked = AppSettings.FormHighlight;
        // A page without the highlight function still gets its menu check synced.
        if (HasPageFunction(FormMenu.Function(FormItem.Highlight)))
            Call(FormMenu.Function(FormItem.Highlight), AppSettings.FormHighlight);
    }

    // A form action needs an open document with a form, the page function that carries it and the
    // paid edition.
    private bool CanFillForm(FormItem item)
    {
        // RequirePro comes last so the upgrade prompt only shows when the action could otherwise
        // run.
        return _docId != null && HasPageFunction(FormMenu.Function(item)) && _form.HasForm && RequirePro();
    }

    // Clear Form…: empties every field's value in the view after a confirmation.
    private void ClearForm()
    {
        if (!CanFillForm(FormItem.Clear)) return;
        if (MessageBox.Show(this,
                "Clear every field of this form?\n\nText fields are emptied, check boxes and choices turned off. Read-only fields keep their values. Save to keep the cleared form; until then Revert brings the values back.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        Call(FormMenu.Function(FormItem.Clear));
    }

    // Flatten Form…: after a confirmation, the view flattens the form into the page.
    private async Task FlattenFormAsync()
    {
        if (!CanFillForm(FormItem.Flatten)) return;
        if (MessageBox.Show(this, "Flatten the form?\n\n" + FormText.FlattenBody(_form.Fields),
                Edition.DisplayName,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        var result = await PageAsync("return await window.allelin.flattenForm();", FormScripts.NoArgs());
        if (IsDisposed || result.Ok) return;
        MessageBox.Show(this, "The form couldn't be flattened\n\n" + result.Error, Edition.DisplayName,
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // Export Form Data…: the format follows the save dialog's filter and the chosen name's extension.
    // The view builds the data; this side writes the file.
    private async Task ExportFormDataAsync()
    {
        if (!CanFillForm(FormItem.Export)) return;
        using var dialog = new SaveFileDialog
        {
            Title = "Export Form Data",
            Filter = FormFiles.SaveFilter,
            FilterIndex = 1,
            FileName = FormFiles.DefaultName(_path),
            InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "json",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // FilterIndex is one-based in the dialog; FormatFor takes a zero-based index.
        var format = FormFiles.FormatFor(dialog.FileName, dialog.FilterIndex - 1);
        // The written path may differ from the chosen one when its extension doesn't match the
        // format.
        var target = FormFiles.WithExtension(dialog.FileName, format);
        var result = await PageAsync("return window.allelin.exportFormData(format);",
            FormScripts.ExportArgs(format));
        if (IsDisposed) return;
        // A successful call that returns no text is reported as no data rather than writing an
        // empty file.
        if (!result.Ok || FormText.ExportedText(result.Value) is not { } text)
        {
            ShowFormError("The form data couldn't be exported", result.Ok ? "The drawing view sent no data." : result.Error);
            return;
        }
        try
        {
            File.WriteAllBytes(target, FormFiles.Encode(text, format));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ShowFormError("The form data couldn't be exported", e.Message);
        }
    }

    // Import Form Data…: the view fills what it recognizes and reports how many fields it filled.
    private async Task ImportFormDataAsync()
    {
        if (!CanFillForm(FormItem.Import)) return;
        using var dialog = new OpenFileDialog
        {
            Title = "Import Form Data",
            Filter = "Form data (*.json;*.fdf)|*.json;*.fdf|All files (*.*)|*.*",
            InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string? source;
        try
        {
            // Files over 16 MiB (16 × 1024 × 1024 = 16,777,216 bytes) are refused before being
            // read, and the refusal shares the IOException path so one message box reports it.
            if (new FileInfo(dialog.FileName).Length > 16L * 1024 * 1024)
                throw new IOException("This isn't a form data file: it is too large.");
            source = FormFiles.Decode(await File.ReadAllBytesAsync(dialog.FileName));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ShowFormError("The form data couldn't be imported", e.Message);
            return;
        }
        // The file read is awaited, so the window may have closed before the page call.
        if (IsDisposed) return;
        var result = await PageAsync("return window.allelin.importFormData(text);", FormScripts.ImportArgs(source));
        if (IsDisposed) return;
        if (!result.Ok)
        {
            ShowFormError("The form data couldn't be imported", result.Error);
            return;
        }
        // A zero count means the file parsed but matched no field; any other count is left
        // unreported.
        if (FormText.ImportedCount(result.Value) == 0)
            MessageBox.Show(this, "Nothing to fill in\n\n" + FormText.NothingBody(Path.GetFileName(dialog.FileName)), Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowFormError(string title, string message)
    {
        MessageBox.Show(this, title + "\n\n" + message, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void OnFormMessage(FormMessage m)
    {
        var (forceRichText, fieldRead) = _form.Apply(m);
        if (forceRichText)
        {
            // The form was read anew: field editing ends and the highlight setting is applied again.
            _formEditing = false;
            ApplyFormHighlight();
        }
        // A changed field value dirties the document (Revert and closing prompt to save); a parse or
        // refresh only reads the form state, nothing in the markups changed.
        if (fieldRead) SetDirty(true);
        UpdateStatusBar();
        UpdateCommands();
        UpdateInspector();
    }

    // An alert from a form script in the page, shown as a plain OK message box.
    private void OnFormAlert(FormAlertMessage m)
    {
        if (IsDisposed) return;
        MessageBox.Show(this, m.Body, m.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // A field message from the page: refresh the field inspector and the commands.
    private void OnFormFieldMessage(FormFieldMessage m)
    {
        _form.Apply(m);
        UpdateInspector();
        UpdateCommands();
    }

    // The page started or stopped editing: tool keys pause while it edits, and editing a form field
    // sets the form commands aside.
    private void OnPageEditing(JsonElement m)
    {
        var editing = PageMessage.Editing(m);
        _pageEditing = editing.SuspendsToolKeys;
        var formEditing = _pageEditing && FormMenu.IsFieldEditing(editing.Id);
        // Commands are refreshed only when the form-editing state actually changes.
        if (formEditing == _formEditing) return;
        _formEditing = formEditing;
        UpdateCommands();
    }

    // Back to no form read.
    private void ResetForm()
    {
        _form.Reset();
        _formEditing = false;
        UpdateStatusBar();
    }

    // The form status line, hidden while empty.
    private void UpdateFormStatus(bool doc)
    {
        _formStatus.Text = doc ? _form.StatusText : "";
        // An empty status, including when no document is open, hides the label so it takes no
        // room.
        _formStatus.Visible = _formStatus.Text.Length > 0;
    }

    // The form field rows of the inspector, their labels wrapping at a DPI-scaled width.
    private void BuildFormRows()
    {
        _formValueFont = new Font(_inspector.Font, FontStyle.Bold);
        _formValueLabel.Font = _formValueFont;
        // Logical widths are scaled to device units so wrapping stays the same at any DPI; 170
        // logical pixels are 255 at 150% scaling.
        var wrap = LogicalToDeviceUnits(170);
        foreach (var l in new[] { _formTypeLabel, _formValueLabel, _formOptionsLabel, _formFlagsLabel, _formSheetLabel })
            l.MaximumSize = new Size(wrap, 0);
        _inspectorHint.MaximumSize = new Size(LogicalToDeviceUnits(220), 0);
        AddSection("Form field");
        AddRow("Type:", _formTypeLabel);
        AddRow("Value:", _formValueLabel);
        AddRow("Options:", _formOptionsLabel);
        AddRow("Flags:", _formFlagsLabel);
        AddRow("Sheet:", _formSheetLabel);
        // The bold font is created here and owned by the form, so it is disposed with the form,
        // once the controls using it are gone.
        Disposed += (_, _) => { _formValueFont?.Dispose(); };
    }

    // The value labels of the form field rows.
    private Control[] FormRowControls => new Control[]
        { _formTypeLabel, _formValueLabel, _formOptionsLabel, _formFlagsLabel, _formSheetLabel };
}
