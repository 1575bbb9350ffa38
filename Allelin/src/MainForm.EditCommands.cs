/*
 * Implements the form's edit commands: clipboard copy, cut and paste of markups, locking, replies,
 * flattening, scale setting and calibration, stacking order, the right-click menu, and the extra
 * edit-operation menu items. Most commands first pass Allowed for the edition and check that the
 * page can do the work (HasPageFunction). They then either call a page function through Call or
 * build one script string for ExecAsync. Several scripts end in " 0" so their result is a plain
 * number rather than the value of the last call. Menu items made by EditItem are kept in
 * _editItems; UpdateEditOpsCommands re-evaluates them each time the Markups or Edit menu opens,
 * and RunEditCommand checks again before running.
 */
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using System.ComponentModel;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Takes the selection from the page rather than from _selection, so the clipboard gets the
    /// page's current markup JSON; with nothing selected the clipboard is left as it was.
    /// </summary>
    private async Task CopyAsync()
    {
        var markups = await SelectionFromPageAsync();
        if (markups.Count == 0) return;
        // The "allelinMarkups" key marks this as the app's own clipboard payload. PasteAsync checks
        // only that the key exists, not its value. "page" lets a later paste tell whether it lands
        // on the same sheet.
        string json = new JsonObject
        {
            ["allelinMarkups"] = 1,
            ["page"] = _pageIndex,
            ["markups"] = new JsonArray(markups.Select(m => m.DeepClone()).ToArray()),
        }.ToJsonString();
        // The same JSON goes under the private format and as plain text, so PasteAsync can still
        // read it when only text survives on the clipboard.
        var data = new DataObject();
        data.SetData(ClipboardFormat, json);
        data.SetText(json);
        // Passing true keeps the data on the clipboard after the app exits; ExternalException
        // (clipboard held by another process) is swallowed, so a failed copy is silent.
        try { Clipboard.SetDataObject(data, true); }
        catch (ExternalException) { }
    }

    private async Task CutAsync()
    {
        // Copies first so the markups are captured before the page deletes them; deletion is
        // skipped when nothing is selected.
        if (!Allowed(Command.Cut)) return;
        await CopyAsync();
        if (_selection.Count > 0) Call("deleteSelection", Array.Empty<object>());
    }

    // Pasting onto the page it was copied from offsets the copies so they don't hide the originals.
    private async Task PasteAsync()
    {
        // Needs a loaded document, because the copies are written onto the current page.
        if (!_ready || _docId == null || !Allowed(Command.Paste)) return;
        string text = null;
        try
        {
            var data = Clipboard.GetDataObject();
            // The private format wins; plain text is the fallback, which lets markup JSON copied
            // as text elsewhere be pasted too.
            text = data?.GetData(ClipboardFormat) as string
                ?? (data != null && data.GetDataPresent(DataFormats.UnicodeText) ? Clipboard.GetText() : null);
        }
        catch (ExternalException) { }
        if (text == null) return;

        JsonObject root;
        // Text that isn't JSON ends the paste; JSON that isn't an object gives a null root, which
        // the next check rejects.
        try { root = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return; }
        if (root?["allelinMarkups"] == null || root["markups"] is not JsonArray array) return;

        // Entries with no type or no geometry object are dropped, so a payload whose entries are
        // all malformed pastes nothing.
        var markups = array.OfType<JsonObject>().Where(m => Markup.Type(m).Length > 0 && m["geometry"] is JsonObject).ToList();
        if (markups.Count == 0) return;

        // Example: copied from sheet 3 and pasted on sheet 3, the offsets are 12 and -12; pasted
        // on any other sheet, both are 0. A missing or non-numeric "page" counts as a different
        // sheet.
        bool samePage = Styles.Number(root["page"]) is double page && (int)page == _pageIndex;
        var copies = Markup.CopiesForPaste(markups, _pageIndex, samePage ? 12 : 0, samePage ? -12 : 0, AppSettings.Author, DateTimeOffset.UtcNow);
        // Each copy becomes a "put" edit; all edits and the selection of the new ids go to the
        // page in one script, so the pasted markups end up selected.
        var edits = new JsonArray(copies.Select(m => (JsonNode)new JsonObject { ["op"] = "put", ["markup"] = m }).ToArray());
        var ids = new JsonArray(copies.Select(m => (JsonNode)Markup.Id(m)).ToArray());
        await ExecAsync(Js.Statement(EditsFunction, new object[] { edits }) + Js.Statement("select", new object[] { ids }) + " 0");
    }

    private Task DuplicateAsync()
    {
        // The page duplicates the selection itself; the completed task only fits the async command
        // shape.
        if (Allowed(Command.Duplicate)) Call("duplicateSelection", Array.Empty<object>());
        return Task.CompletedTask;
    }

    private void SelectAllOnSheet()
    {
        // Ids come from the host's model for the current sheet, so the selection is only as
        // current as _model.
        var ids = _model.OnPage(_pageIndex).Select(m => (JsonNode)Markup.Id(m)).ToArray();
        Call("select", new object[] { new JsonArray(ids) });
    }

    private Task SetLockedAsync(bool locked)
    {
        if (!Allowed(locked ? Command.Lock : Command.Unlock)) return Task.CompletedTask;
        // Applies the same locked flag to every selected markup in one EditMarkupsAsync pass.
        return EditMarkupsAsync(_selection, m => m["locked"] = locked);
    }

    private async Task ReplyAsync()
    {
        if (_selection.Count == 0 || !Allowed(Command.Reply)) return;
        // Only the first selected markup gets the reply; if it is missing from the model, the
        // prompt shows the word "markup" as the subject.
        string id = _selection[0];
        var markup = _model.Find(id);
        string subject = markup != null ? Markup.Subject(markup) : "markup";
        string reply = InputDialog.Ask(this, "Reply", "Reply to \"" + subject + "\":", "", true);
        // An empty or whitespace-only answer adds nothing.
        if (string.IsNullOrWhiteSpace(reply)) return;
        await AddReplyAsync(id, reply);
    }

    private void FlattenSelected()
    {
        if (_selection.Count == 0 || !HasPageFunction("flatten") || !Allowed(Command.FlattenSelected)) return;
        // Passes the selected ids, so only those markups flatten; FlattenAll calls the same
        // function with no arguments.
        Call("flatten", new object[] { new JsonArray(_selection.Select(id => (JsonNode)id).ToArray()) });
    }

    private void FlattenAll()
    {
        if (!HasPageFunction("flatten") || !Allowed(Command.FlattenAll)) return;
        // Flattening everything asks for confirmation first; Cancel leaves the page untouched.
        if (MessageBox.Show(this, "Flatten all markups?\n\nMarkups become part of the drawing and lock. Markups ▸ Unflatten brings them back.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            Call("flatten", Array.Empty<object>());
    }

    private void OnCalibrate(CalibrateRequest request)
    {
        // Calibration needs at least two picked points and a positive measured length; otherwise
        // the request is dropped.
        if (IsDisposed || request.PointsLength <= 0d || request.Points.Count < 2 || !Allowed(Command.Calibrate)) return;
        Scale current = _model.ScaleFor(request.PageIndex);
        var choice = CalibrateDialog.Ask(this, current.WorldUnit, ScopeChoices(request.PageIndex));
        if (choice == null) return;
        var (length, unit, scope) = choice.Value;
        // The page-side calibrateFrom gets the first two points and the chosen scope; without it,
        // the fallback sets a scale on the request's page only, whatever scope was chosen.
        if (HasPageFunction("calibrateFrom"))
        {
            _ = ExecAsync(ScaleScopes.CalibrateFrom(request.PageIndex, request.Points.Take(2), length, unit, scope) + " 0");
            return;
        }
        if (HasPageFunction("setScale"))
        {
            // The current scale is the basis only when its unit matches the chosen one; otherwise
            // the default scale value is used.
            Scale basis = Measure.ForUnit(unit, current.WorldUnit == unit ? current : AppSettings.DefaultScaleValue);
            ApplyScale(new[] { request.PageIndex }, Measure.Calibrate(request.PointsLength, length, unit, basis));
        }
    }

    /// <summary>
    /// The scope choices depend on how many sheets share this sheet's size and on the total sheet
    /// count.
    /// </summary>
    private IReadOnlyList<ScaleScopeChoice> ScopeChoices(int page)
        => ScaleScopes.Choices(ScaleScopes.SameSizeSheets(_model.Pages, page).Count, SheetCount);

    private void SetScaleDialog()
    {
        if (!HasPageFunction("setScale") || _docId == null || !Allowed(Command.SetScale)) return;
        int page = _pageIndex;
        var choice = SetScaleForm.Ask(this, _model.ScaleOrDefault(page, AppSettings.DefaultScaleValue), AppSettings.DefaultScaleValue, ScopeChoices(page));
        SetScaleChosen(page, choice);
    }

    private bool AskScaleBeforeMeasuring(string tool)
    {
        // Returns false with no prompt when the scale can't be set or _scalePrompt decides this
        // tool and sheet don't need asking.
        if (!HasPageFunction("setScale") || _docId == null || !Allowed(Command.SetScale)
            || !_scalePrompt.ShouldAsk(tool, _pageIndex, _model, Edition.IsPro)) return false;
        int page = _pageIndex;
        var choice = SetScaleForm.AskForMeasuring(this, _model.ScaleOrDefault(page, AppSettings.DefaultScaleValue), AppSettings.DefaultScaleValue, ScopeChoices(page), out bool calibrate);
        // The dialog is modal, so the form may have closed by the time it returns.
        if (IsDisposed) return false;
        SetScaleChosen(page, choice);
        // True tells the caller to start calibrating; that needs the user's request and permission
        // for Calibrate.
        return calibrate && Allowed(Command.Calibrate);
    }

    private void SetScaleChosen(int page, (Scale, ScaleScope)? choice)
    {
        // Null means the dialog was cancelled.
        if (choice == null) return;
        var (scale, scope) = choice.Value;
        // Wider scopes go to a page-side function when the page supports them for this scope;
        // otherwise the page list is built here and set one page at a time.
        if (scope != ScaleScope.Sheet && ScaleScopes.Supports(scope, HasPageFunction))
        {
            _ = ExecAsync(ScaleScopes.SetScale(scope, page, scale) + " 0");
            return;
        }
        // Example: with 5 sheets and scope All, pages 0 to 4 each get a setScale statement;
        // SameSize uses the same-size sheets; any other scope means this page only.
        IEnumerable<int> pages = scope == ScaleScope.All
            ? Enumerable.Range(0, SheetCount)
            : scope == ScaleScope.SameSize ? ScaleScopes.SameSizeSheets(_model.Pages, page) : new[] { page };
        ApplyScale(pages, scale);
    }

    private void ApplyScale(IEnumerable<int> pages, Scale scale)
    {
        // Serialised once and reused in every statement; all pages go to the page in a single
        // script.
        var json = scale.ToJson();
        var script = new StringBuilder();
        foreach (int page in pages) script.Append(Js.Statement("setScale", new object[] { page, json }));
        _ = ExecAsync(script.Append(" 0").ToString());
    }

    private async Task ReorderAsync(bool toTop)
    {
        // Fallback for Arrange when the page lacks "arrange".
        if (!HasPageFunction("model.reorder") || _selection.Count == 0) return;
        // Refreshes the model first so the markup order read below matches the page.
        await RefreshModelAsync();
        var selected = new HashSet<string>(_selection, StringComparer.Ordinal);
        // Ids are listed in model order, not selection order, so the selected markups keep their
        // stacking relative to each other.
        var ids = _model.Markups.Select(m => Markup.Id(m)).Where(selected.Contains).ToList();
        await ExecAsync(ShellScripts.Reorder(ids, toTop));
    }

    private void OnContext(ContextRequest request)
    {
        // Stored at once so the text commands see it; the menu itself is built later on the UI
        // thread.
        _selectedText = request.Text;
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            // Plain text under the pointer with no markup gets the text menu; next a link menu
            // gets its chance; otherwise the markup menu is built.
            if (request.Ids.Count == 0 && request.Text.Length > 0)
            {
                UpdateTextCommands();
                ShowTextContextMenu(request);
                return;
            }
            if (ShowLinkContextMenu(request)) return;

            var menu = new ContextMenuStrip();
            bool any = request.Ids.Count > 0;
            // Ids missing from the model are skipped, so only markups that are found decide
            // whether all are locked.
            bool allLocked = any && request.Ids.Select(id => _model.Find(id)).OfType<JsonObject>().All(m => Markup.Locked(m));
            // Null entries in the edition's list stand for separators.
            foreach (Command? entry in EditionRules.ContextMenu(Edition.IsPro, any))
            {
                if (entry is not Command command) { menu.Items.Add(new ToolStripSeparator()); continue; }
                // Only one of Lock and Unlock is shown: Unlock when every hit markup is locked,
                // Lock otherwise.
                if (command == Command.Lock && allLocked) continue;
                if (command == Command.Unlock && !allLocked) continue;
                var item = ContextItem(command, request, any);
                if (item != null) menu.Items.Add(item);
            }
            // Disposal is deferred with BeginInvoke so the menu finishes closing before it is
            // disposed.
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            // Request coordinates are treated as 96-DPI units; at 144 DPI the scale is 1.5, so X =
            // 100 shows the menu at 150 pixels.
            double scale = DeviceDpi / 96d;
            menu.Show(_webView, new Point((int)Math.Round(request.X * scale), (int)Math.Round(request.Y * scale)));
        }));
    }

    private ToolStripItem ContextItem(Command command, ContextRequest request, bool any)
    {
        // `any` enables the items that need a hit markup; Paste and Reply are always enabled and
        // check their own preconditions when run.
        switch (command)
        {
            case Command.Cut: return ActionItem("Cu&t", () => CutAsync(), any);
            case Command.Copy: return ActionItem("&Copy", () => CopyAsync(), any);
            case Command.Paste: return ActionItem("&Paste", () => PasteAsync(), true);
            case Command.Duplicate: return ActionItem("&Duplicate", () => DuplicateAsync(), any);
            case Command.Delete: return ActionItem("De&lete", DeleteSelection, any);
            case Command.SetStatus:
                var status = new ToolStripMenuItem("Set S&tatus");
                foreach (string name in StatusNames)
                {
                    string value = name;
                    // Each handler sets the status on the right-clicked ids from the request, not
                    // on whatever is selected when it runs.
                    status.DropDownItems.Add(new ToolStripMenuItem(name, null, (_, _) => SetStatusAsync(request.Ids, value)));
                }
                return status;
            case Command.Reply: return ActionItem("&Reply…", () => ReplyAsync(), true);
            case Command.AddToToolChest:
                return ActionItem("Add to Tool C&hest…", () => AddSelectionToToolChestAsync(),
                    request.Ids.Count == 1 && HasPageFunction("presetFrom"));
            case Command.Bookmarks:
                return ActionItem("&Bookmark This Markup", () => BookmarkMarkupAsync(),
                    request.Ids.Count > 0 && HasPageFunction("setOutline") && HasPageFunction("bookmarkForMarkup"));
            case Command.Lock: return ActionItem("Loc&k", () => SetLockedAsync(true), true);
            case Command.Unlock: return ActionItem("&Unlock", () => SetLockedAsync(false), true);
            case Command.ShowProperties:
                return ActionItem("Pr&operties", () =>
                {
                    if (!_propertiesShown) ToggleProperties();
                    _subjectBox.Focus();
                }, true);
            // 1.25 and 0.8 are reciprocals, so zooming in and then out returns to the same zoom.
            case Command.ZoomIn: return ActionItem("Zoom &In", () => Call("zoomBy", new object[] { 1.25 }), true);
            case Command.ZoomOut: return ActionItem("Zoom &Out", () => Call("zoomBy", new object[] { 0.8 }), true);
            case Command.FitPage: return ActionItem("&Fit Page", () => Call("fit", Array.Empty<object>()), true);
            case Command.FitWidth: return ActionItem("Fit &Width", () => Call("fitWidth", Array.Empty<object>()), true);
            // Commands not handled here, such as link commands, are built by LinkContextItem.
            default: return LinkContextItem(command, request, false);
        }
    }

    private void PushEditingOptions()
    {
        // Subscribes to the settings event only once, and unsubscribes when the form is disposed,
        // so a disposed form is not called.
        if (!_editingHooked)
        {
            _editingHooked = true;
            AppSettings.CheckSpellingChanged += OnCheckSpellingChanged;
            Disposed += (_, _) => AppSettings.CheckSpellingChanged -= OnCheckSpellingChanged;
        }
        // Only a ready page that has setEditingOptions receives the options.
        if (_ready && HasPageFunction("setEditingOptions")) _ = ExecAsync(EditingOptions.Script());
    }

    private void OnCheckSpellingChanged()
    {
        // The change may be raised off the UI thread, so the push is marshalled; without a handle
        // BeginInvoke can't be used.
        if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(PushEditingOptions));
    }

    private void RestoreOnEscape(TextBox box)
    {
        box.KeyDown += (_, e) =>
        {
            // Escape is swallowed so no other key handling sees it, and the inspector is refreshed
            // through UpdateInspector.
            if (e.KeyCode != Keys.Escape) return;
            e.SuppressKeyPress = true;
            UpdateInspector();
        };
    }

    private void AddEditOpsItems(ToolStripMenuItem markups, ToolStripMenuItem edit)
    {
        var items = markups.DropDownItems;
        // Splice in after Bring to Front, before Send to Back and after Unlock.
        int front = items.IndexOf(items.OfType<ToolStripMenuItem>().First(i => i.Text == "Bring to &Front")) + 1;
        // First() throws if a caption is missing, so these lookups depend on the exact menu text,
        // including the & marks.
        items.Insert(front, EditItem(EditOps.Find("bring-forward")));
        int back = items.IndexOf(items.OfType<ToolStripMenuItem>().First(i => i.Text == "Send to Bac&k"));
        items.Insert(back, EditItem(EditOps.Find("send-backward")));
        int after = items.IndexOf(items.OfType<ToolStripMenuItem>().First(i => i.Text == "&Unlock")) + 1;
        // `after` moves forward with each insert, so the sections keep their order below Unlock.
        void Add(ToolStripItem item) => items.Insert(after++, item);

        foreach (var section in EditOps.MarkupsSections)
        {
            Add(new ToolStripSeparator());
            // Submenus are grouped per section; the same name in two sections makes two submenus.
            var submenus = new Dictionary<string, ToolStripMenuItem>(StringComparer.Ordinal);
            foreach (var command in section)
            {
                if (command.Submenu.Length == 0) { Add(EditItem(command)); continue; }
                if (!submenus.TryGetValue(command.Submenu, out var sub))
                {
                    sub = new ToolStripMenuItem(command.Submenu);
                    sub.DropDown.ShowItemToolTips = true;
                    submenus[command.Submenu] = sub;
                    Add(sub);
                }
                if (command.SeparatorBefore) sub.DropDownItems.Add(new ToolStripSeparator());
                sub.DropDownItems.Add(EditItem(command));
            }
        }

        var dropDown = edit.DropDownItems;
        // Splice into Edit after Deselect.
        int all = dropDown.IndexOf(dropDown.OfType<ToolStripMenuItem>().First(i => i.Text == "Dese&lect")) + 1;
        // The selecting commands go in order straight after Deselect.
        foreach (var command in EditOps.Selecting) dropDown.Insert(all++, EditItem(command));

        // Enabled state and tooltips are refreshed each time either menu opens.
        markups.DropDownOpening += (_, _) => UpdateEditOpsCommands();
        edit.DropDownOpening += (_, _) => UpdateEditOpsCommands();
    }

    private System.Windows.Forms.ToolStripMenuItem EditItem(EditCommand command)
    {
        // Every item is recorded in _editItems; the click runs the command through
        // RunEditCommand's checks.
        var item = new System.Windows.Forms.ToolStripMenuItem(command.Title, null, (_, _) => RunEditCommand(command));
        if (command.Keys.Length > 0)
        {
            // WinKeys throws on a key it can't map, so a bad shortcut text fails while the menu is
            // built.
            item.ShortcutKeys = WinKeys(command.Keys);
            item.ShortcutKeyDisplayString = command.Keys;
        }
        this._editItems.Add((item, command));
        return item;
    }

    // "Ctrl+]" arrives as text; the menu wants WinForms Keys.
    internal static Keys WinKeys(string combo)
    {
        // Example: "Ctrl+Shift+]" gives Control | Shift | OemCloseBrackets. A letter maps by its
        // upper-case character, since Keys.A to Keys.Z share the codes of 'A' to 'Z'; digits,
        // function keys and other names throw ArgumentException.
        var keys = Keys.None;
        foreach (string part in KeyText.Parts(combo))
            switch (part)
            {
                case "Ctrl":  keys |= Keys.Control; break;
                case "Shift": keys |= Keys.Shift;   break;
                case "Alt":   keys |= Keys.Alt;     break;
                case "[":     keys |= Keys.OemOpenBrackets; break;
                case "]":     keys |= Keys.OemCloseBrackets; break;
                default:
                    if (part == null || part.Length != 1 || !char.IsLetter(part[0])) throw new ArgumentException($"Not a key in {combo}: {part}");
                    keys |= (Keys)char.ToUpperInvariant(part[0]);
                    break;
            }
        return keys;
    }

    /// <summary>
    /// A snapshot of edition, readiness, selection count, selected markups and whether a style has
    /// been copied, used to decide each command's state.
    /// </summary>
    private EditContext EditContextNow()
        => EditContext.From(Edition.IsPro, _ready && _docId != null, _selection.Count, SelectedMarkups(), StyleClipboard.Has);

    // Runs as a menu opens.
    private void UpdateEditOpsCommands()
    {
        // Nothing to refresh before AddEditOpsItems has created items.
        if (_editItems.Count == 0) return;
        var current = EditContextNow();
        foreach (var (item, command) in _editItems)
        {
            bool hasFunctions = command.Functions.All(f => HasPageFunction(f));
            item.Enabled = EditOps.Enabled(command, current) & hasFunctions;
            // Tooltip order: no Pro edition shows the purchase text, not ready shows nothing, a
            // missing page function is named, otherwise EditOps.Why gives the reason or nothing.
            item.ToolTipText = !current.Pro
                ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings."
                : !current.Ready ? ""
                : hasFunctions ? EditOps.Why(command, current) ?? ""
                : "Needs the drawing view's " + command.Functions.First(f => !HasPageFunction(f)) + "(), which this version doesn't have yet.";
        }
    }

    private void RunEditCommand(EditCommand command)
    {
        if (!_ready || _docId == null || !Allowed(Command.EditOps)) return;
        // The state is checked again at run time instead of trusting the item's Enabled flag; a
        // refusal beeps.
        if (!EditOps.Enabled(command, EditContextNow()) || !command.Functions.All(f => HasPageFunction(f))) { SystemSounds.Beep.Play(); return; }
        // These four commands need host-side work; every other command just runs its own script on
        // the page.
        switch (command.Id)
        {
            case "copy-style": _ = CopyStyleAsync(); return;
            case "paste-style": PasteStyle(); return;
            case "set-tool-default": _ = SetToolDefaultAsync(); return;
            case "move-to-layer": _ = MoveToLayerAsync(); return;
            default: _ = ExecAsync(command.Script); return;
        }
    }

    private void Arrange(bool toTop)
    {
        if (_selection.Count == 0 || !Allowed(toTop ? Command.BringToFront : Command.SendToBack)) return;
        // Uses the page's arrange when present; otherwise falls back to reordering the model.
        if (HasPageFunction("arrange")) { _ = ExecAsync(EditOps.ArrangeScript(EditOps.ArrangeKind(toTop))); return; }
        _ = ReorderAsync(toTop);
    }

    // Held as-is: styling lives page-side, so there is no record shape to interpret here.
    private async Task CopyStyleAsync()
    {
        // The page returns the style as a JS string, which is decoded before it is stored.
        string json = Js.DecodeString(await ExecAsync(EditOps.CopyStyleExpression));
        if (IsDisposed) return;
        // A refused style beeps; the menus are refreshed either way so Paste Style matches the
        // clipboard.
        if (!StyleClipboard.Set(json)) SystemSounds.Beep.Play();
        UpdateEditOpsCommands();
    }

    /// <summary>
    /// Does nothing unless the stored style is a JSON object; the script's task is not awaited.
    /// </summary>
    private void PasteStyle() { if (StyleClipboard.Copied is JsonObject values) ExecAsync(EditOps.PasteStyleScript(values)); }
}
