/*
 * Builds the window's menu bar and wires each item to this form's commands, and holds the Find
 * stepping and redaction commands that some of those items call. BuildMenu assembles the top-level
 * menus in bar order. Most items pass through Item and are then wrapped in Doc, Sel, Feature, Gate
 * or FormAside. Some items are kept in fields so other members of the form can reach them after
 * the menu is built. Redaction runs in three steps: confirm through a task dialog, optionally pick
 * a copy's file name, then make one page call, guarded by _redactBusy.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin
{
    /// <summary>
    /// One document window: an embedded Allelin (WebView2) plus the native menu
    /// bar around it.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Adds the menus in this order: File, Edit, View, Sheets, Tools, Markups, then the Forms,
        /// Document and Sync menus from their builders, then Window and Help. Several Add… helpers
        /// append their items at the point where they are called, so moving a call moves those
        /// items in the menu.
        /// </summary>
        private MenuStrip BuildMenu()
        {
            MenuStrip menu = new MenuStrip();

            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            // New Window goes to _context rather than to this form.
            file.DropDownItems.Add(Item("&New Window", Keys.Control | Keys.N,
                (_, _) => _context.OpenWindow()));
            file.DropDownItems.Add(Item("&Open…", Keys.Control | Keys.O, OnOpen));
            file.DropDownItems.Add(Item("Open &Folder as Set…", Keys.Control | Keys.Shift | Keys.O,
                (_, _) => OpenFolderAsSetAsync()));
            file.DropDownItems.Add(BuildRecentMenu());
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(Gate(Doc(Item("&Save", Keys.Control | Keys.S,
                (_, _) => SaveAsync())), Command.Save));
            file.DropDownItems.Add(Gate(Doc(Item("Save &As…", Keys.Control | Keys.Shift | Keys.S,
                (_, _) => SaveAs())), Command.SaveAs));
            // Compact File is stored in _compactItem and gated on Command.Save, the same command
            // as Save.
            file.DropDownItems.Add(_compactItem = Gate(Doc(Item("Co&mpact File", Keys.None,
                (_, _) => CompactFileAsync())), Command.Save));
            file.DropDownItems.Add(Gate(Doc(Item("Re&vert", Keys.None,
                (_, _) => Revert())), Command.Revert));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(Gate(Doc(Feature(Item("Sl&ip-Sheet from Newer Issue…", Keys.None,
                (_, _) => SlipSheetFromNewerIssueAsync()), "matchSheets")), Command.SlipSheet));
            // Unlike the single-file slip-sheet above, this item is not wrapped in Doc. Its
            // tooltip names the step that must come first.
            _slipSetMenuItem = Gate(Item("Slip-Sheet Set from Fol&der…", Keys.None,
                (_, _) => SlipSheetSetAsync()), Command.SlipSheetSet);
            _slipSetMenuItem.ToolTipText = "Open a folder as a set first (File ▸ Open Folder as Set…).";
            file.DropDownItems.Add(_slipSetMenuItem);
            file.DropDownItems.Add(BuildSetMenuItem());
            file.DropDownItems.Add(new ToolStripSeparator());
            AddPageFileItems(file);
            AddDocToolsFileItems(file);
            AddPageToolsFileItems(file);
            ToolStripMenuItem export = new ToolStripMenuItem("&Export");
            // Export is not in the tooltip loop at the end of BuildMenu, so it turns on its own
            // item tooltips.
            export.DropDown.ShowItemToolTips = true;
            export.DropDownItems.Add(Gate(Doc(Item("&Markups CSV…", Keys.None,
                (_, _) => ExportCsv())), Command.ExportCsv));
            export.DropDownItems.Add(BuildExcelFileItem());
            export.DropDownItems.Add(BuildTakeoffFileItem());
            // Replace puts the access-key marker before DXF, so the item reads "Export Markups to
            // &DXF…" and its mnemonic is D. The item is gated on Command.ExportCsv, the same
            // command as the CSV export.
            export.DropDownItems.Add(Gate(Doc(Feature(Item("Export Markups to DXF…".Replace("DXF", "&DXF"), Keys.None,
                (_, _) => ExportDxfAsync()), "exportDxf")), Command.ExportCsv));
            // The Flattened Copy and Summary PDF items both call ExportCopy and differ only in the
            // flag: false for the flattened copy, true for the summary.
            export.DropDownItems.Add(Gate(Doc(Feature(Item("&Flattened Copy…", Keys.None,
                (_, _) => ExportCopy(false)), "exportFlattened")), Command.ExportFlattened));
            export.DropDownItems.Add(Gate(Doc(Feature(Item("Markups &Summary PDF…", Keys.None,
                (_, _) => ExportCopy(true)), "exportSummary")), Command.ExportSummary));
            AddPageToolsExportItem(export);
            AddPdfAExportItem(export);
            file.DropDownItems.Add(export);
            AddProfilesMenu(file);
            file.DropDownItems.Add(Doc(Item("&Print…", Keys.Control | Keys.P,
                (_, _) => Print())));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(Item("Op&tions…", Keys.Control | Keys.Oemcomma,
                (_, _) => SettingsForm.ShowShared(this)));
            file.DropDownItems.Add(new ToolStripSeparator());
            // Close acts on this window's tab; Exit asks _context to quit every window.
            file.DropDownItems.Add(Item("&Close", Keys.Control | Keys.W, (_, _) => CloseTab()));
            file.DropDownItems.Add(Item("E&xit", Keys.None, (_, _) => _context.QuitAll()));
            menu.Items.Add(file);

            ToolStripMenuItem edit = new ToolStripMenuItem("&Edit");
            edit.DropDownItems.Add(Gate(Doc(Item("&Undo", Keys.Control | Keys.Z,
                (_, _) => Undo())), Command.Undo));
            edit.DropDownItems.Add(Gate(Doc(Item("&Redo", Keys.Control | Keys.Y,
                (_, _) => Redo())), Command.Redo));
            edit.DropDownItems.Add(new ToolStripSeparator());
            edit.DropDownItems.Add(Gate(Doc(Item("Cu&t", Keys.Control | Keys.X,
                async (_, _) =>
                {
                    // EditFocusedText returns true when a focused text control handled the action.
                    // Only when it did not is the page cut run.
                    if (!EditFocusedText(t => t.Cut())) await CutAsync();
                })), Command.Cut));
            edit.DropDownItems.Add(Doc(Item("&Copy", Keys.Control | Keys.C,
                async (_, _) =>
                {
                    // Copy has three fallbacks in order: the focused text control, then page text,
                    // then the page copy. Unlike Cut and Paste, it is not wrapped in Gate.
                    if (EditFocusedText(t => t.Copy()) || CopyPageText()) return;
                    await CopyAsync();
                })));
            edit.DropDownItems.Add(Gate(Doc(Item("&Paste", Keys.Control | Keys.V,
                async (_, _) =>
                {
                    if (!EditFocusedText(t => t.Paste())) await PasteAsync();
                })), Command.Paste));
            edit.DropDownItems.Add(Gate(Sel(Item("&Duplicate", Keys.Control | Keys.D,
                (_, _) => DuplicateAsync())), Command.Duplicate));
            ToolStripMenuItem delete = Gate(Sel(Item("&Delete", Keys.None,
                (_, _) => DeleteSelection())), Command.Delete);
            // The item registers no shortcut key (Keys.None). ShortcutKeyDisplayString only
            // changes the hint text shown beside the item.
            delete.ShortcutKeyDisplayString = "Del";
            edit.DropDownItems.Add(delete);
            edit.DropDownItems.Add(new ToolStripSeparator());
            edit.DropDownItems.Add(FormAside(Doc(Item("Select &All", Keys.Control | Keys.A,
                (_, _) => { if (!EditFocusedText(t => t.SelectAll())) SelectAllOnSheet(); })), Command.SelectAll));
            edit.DropDownItems.Add(FormAside(Doc(Item("Dese&lect", Keys.None,
                (_, _) => Call("select", new System.Text.Json.Nodes.JsonArray()))), Command.Deselect));
            edit.DropDownItems.Add(new ToolStripSeparator());
            edit.DropDownItems.Add(Item("&Find…", Keys.Control | Keys.F, (_, _) => ShowSearch()));
            AddSearchMenuItems(edit);
            AddTextItems(edit);
            AddRedactionEditItem(edit);
            menu.Items.Add(edit);

            ToolStripMenuItem view = new ToolStripMenuItem("&View");
            // The factors 1.25 and 0.8 multiply to 1, so one Zoom In followed by one Zoom Out
            // returns to the starting zoom. The last argument gives the hint text for the
            // shortcut.
            view.DropDownItems.Add(Doc(Item("Zoom &In", Keys.Control | Keys.Oemplus,
                (_, _) => Call("zoomBy", 1.25), "Ctrl++")));
            view.DropDownItems.Add(Doc(Item("Zoom &Out", Keys.Control | Keys.OemMinus,
                (_, _) => Call("zoomBy", 0.8), "Ctrl+-")));
            view.DropDownItems.Add(Doc(Item("&Fit Page", Keys.Control | Keys.D0,
                (_, _) => Call("fit"))));
            view.DropDownItems.Add(Doc(Item("Fit &Width", Keys.Control | Keys.D1,
                (_, _) => Call("fitWidth"))));
            view.DropDownItems.Add(Doc(Item("Actual Si&ze", Keys.Control | Keys.D2,
                (_, _) => Call("zoomTo", ActualSize))));
            view.DropDownItems.Add(new ToolStripSeparator());
            // Targets are computed from _pageIndex. For example, on index 2 Next asks for 3 and
            // Previous asks for 1; Last asks for SheetCount - 1.
            view.DropDownItems.Add(Doc(Item("&Next Sheet", Keys.Control | Keys.Down,
                (_, _) => GoToSheet(_pageIndex + 1))));
            view.DropDownItems.Add(Doc(Item("&Previous Sheet", Keys.Control | Keys.Up,
                (_, _) => GoToSheet(_pageIndex - 1))));
            view.DropDownItems.Add(Doc(Item("F&irst Sheet", Keys.Control | Keys.Home,
                (_, _) => GoToSheet(0))));
            view.DropDownItems.Add(Doc(Item("&Last Sheet", Keys.Control | Keys.End,
                (_, _) => GoToSheet(SheetCount - 1))));
            view.DropDownItems.Add(Doc(Item("&Go to Sheet…", Keys.Control | Keys.Alt | Keys.G,
                (_, _) => AskGoToSheet())));
            view.DropDownItems.Add(new ToolStripSeparator());
            _sidebarMenuItem = Item("Show &Sheets", Keys.Control | Keys.Alt | Keys.S,
                (_, _) => ToggleSidebar());
            _listMenuItem = Item("Show &Markups List", Keys.Control | Keys.Alt | Keys.M,
                (_, _) => ToggleMarkupsList());
            _propertiesMenuItem = Item("Show P&roperties", Keys.Control | Keys.Alt | Keys.P,
                (_, _) => ToggleProperties());
            _paletteMenuItem = Item("Tool &Palette", Keys.Control | Keys.Shift | Keys.T,
                (_, _) => ToolPalette.Toggle(this));
            // The handler flips _markupsShown, copies it to the check mark and sends it to the
            // page, so the menu and the page are set from the same value.
            _showMarkupsMenuItem = Doc(Item("Show Mar&kups", Keys.None, (_, _) =>
            {
                _markupsShown = !_markupsShown;
                _showMarkupsMenuItem.Checked = _markupsShown;
                Call("setMarkupsVisible", _markupsShown);
            }));
            // The check mark starts set; from then on it only changes through the handler above.
            _showMarkupsMenuItem.Checked = true;
            _layersMenuItem = Doc(Feature(BuildLayersMenu(), "setLayerVisible"));
            // The six view toggles go in first, because the inserts below locate their positions
            // with IndexOf on these items.
            view.DropDownItems.AddRange(new ToolStripItem[]
            {
                _sidebarMenuItem, _listMenuItem, _propertiesMenuItem,
                _paletteMenuItem, _showMarkupsMenuItem, _layersMenuItem,
            });
            // The detach items go directly after Properties. The invert item is then placed after
            // Show Markups. IndexOf is evaluated again for each insert, so the first insert does
            // not shift the second position.
            AddDetachMenuItems(view, view.DropDownItems.IndexOf(_propertiesMenuItem) + 1);
            view.DropDownItems.Insert(view.DropDownItems.IndexOf(_showMarkupsMenuItem) + 1,
                BuildInvertDrawingItem());
            AddLinkViewItems(view);
            AddOcrViewItem(view);
            view.DropDownItems.Add(BuildCollaboratorsMenuItem());
            AddLayoutMenuItems(view);
            AddSplitViewMenu(view);
            view.DropDownItems.Add(new ToolStripSeparator());
            view.DropDownItems.Add(Gate(Doc(Feature(Item("Compare &With…", Keys.Control | Keys.Shift | Keys.K,
                (_, _) => CompareWithAsync()), "compare.open")), Command.Compare));
            view.DropDownItems.Add(BuildCompareDocumentsItem());
            view.DropDownItems.Add(BuildOverlayPagesItem());
            // The three compare-navigation items are built from a table. Each is gated on
            // Command.Compare and collected in _compareItems.
            foreach (var (text, run) in new (string Text, Action Run)[]
            {
                ("Compare: Pre&vious Sheet", () => CompareStep(-1)),
                ("Compare: Ne&xt Sheet", () => CompareStep(1)),
                ("S&top Comparing", StopComparing),
            })
            {
                // Each iteration's run is its own variable, so each item's handler calls its own
                // action.
                var item = Gate(Item(text, Keys.None, (_, _) => run()), Command.Compare);
                _compareItems.Add(item);
                view.DropDownItems.Add(item);
            }
            view.DropDownItems.Add(new ToolStripSeparator());
            _fullScreenMenuItem = Item("Enter &Full Screen", Keys.F11, (_, _) => ToggleFullScreen());
            view.DropDownItems.Add(_fullScreenMenuItem);
            menu.Items.Add(view);

            ToolStripMenuItem sheets = BuildSheetsMenu();
            AddPageToolsSheetsItem(sheets);
            AddBookmarkSheetItems(sheets);
            menu.Items.Add(sheets);

            ToolStripMenuItem tools = new ToolStripMenuItem("&Tools");
            // The Tools menu follows the order of Tools.All, except for the three tools named
            // here, which are skipped.
            foreach (var tool in Tools.All)
            {
                // AddRevisionToolItem and AddLinkToolItems place these.
                if (tool.Name is "revcloud" or "link" or "space") continue;
                // A separator goes before calibrate. Another goes after pan and after snapshot,
                // which splits the list into groups.
                if (tool.Name == "calibrate")
                    tools.DropDownItems.Add(new ToolStripSeparator());
                string name = tool.Name;
                // The handler captures the local name rather than the loop object, so it passes
                // only the name to SelectTool.
                var item = Doc(Item(tool.MenuText, Keys.None, (_, _) => SelectTool(name)));
                item.ShortcutKeyDisplayString = tool.Key;
                // Items are keyed by tool name.
                _toolMenuItems[name] = item;
                tools.DropDownItems.Add(item);
                // the Stamp tool is followed by its stamp, sequence and signature items
                if (name == "stamp") AddStampItems(tools);
                if (name == "stamp") AddSequenceItem(tools);
                if (name == "stamp") AddSignatureItems(tools);
                // the cloud tool is followed by its revision settings
                if (name == "cloud") AddRevisionToolItem(tools);
                if (name == "pan" || name == "snapshot") tools.DropDownItems.Add(new ToolStripSeparator());
            }
            AddLinkToolItems(tools);
            tools.DropDownItems.Add(Gate(Doc(Feature(Item("Set &Scale…", Keys.None,
                (_, _) => SetScaleDialog()), "setScale")), Command.SetScale));
            tools.DropDownItems.Add(Gate(Doc(Feature(Item("R&emove Scale Regions on This Sheet", Keys.None,
                (_, _) => RemoveScaleRegions()), "removeViewports")), Command.ScaleRegions));
            tools.DropDownItems.Add(new ToolStripSeparator());
            tools.DropDownItems.Add(Gate(Doc(Feature(Item("Lin&k Sheet References…", Keys.None,
                (_, _) => LinkSheetReferencesAsync()), "autoLink")), Command.AutoLink));
            AddCopySpacesItem(tools);
            tools.DropDownItems.Add(Gate(Doc(Feature(Item("Detect Sheet &Numbers…", Keys.None,
                (_, _) => DetectSheetNumbersAsync()), "detectSheetNumbers")), Command.DetectSheetNumbers));
            AddSheetIndexItem(tools);
            tools.DropDownItems.Add(Gate(Doc(Feature(Item("&Import Bluebeam Tool Set…", Keys.None,
                (_, _) => ImportToolSetAsync()), "importToolSet")), Command.ToolChest));
            tools.DropDownItems.Add(BuildManageToolChestItem());
            _snapMenuItem = Gate(Doc(Feature(Item("Snap to &Drawing", Keys.Control | Keys.Alt | Keys.N,
                (_, _) => ToggleSnap()), "setSnap")), Command.Snap);
            // The check mark starts from AppSettings.Snap.
            _snapMenuItem.Checked = AppSettings.Snap;
            tools.DropDownItems.Add(_snapMenuItem);
            tools.DropDownItems.Add(BuildSnapToItem());
            menu.Items.Add(tools);

            ToolStripMenuItem markups = new ToolStripMenuItem("&Markups");
            AddLegendItems(markups);
            AddCutOutItem(markups);
            AddRevisionItems(markups);
            AddRedactionMarkupItems(markups);
            AddLinkMarkupItem(markups);
            AddBookmarkMarkupItem(markups);
            markups.DropDownItems.Add(Gate(Sel(Feature(Item("Bring to &Front", Keys.None,
                (_, _) => Arrange(true)), "model.reorder")), Command.BringToFront));
            markups.DropDownItems.Add(Gate(Sel(Feature(Item("Send to Bac&k", Keys.None,
                (_, _) => Arrange(false)), "model.reorder")), Command.SendToBack));
            markups.DropDownItems.Add(new ToolStripSeparator());
            markups.DropDownItems.Add(Gate(Sel(Item("&Lock", Keys.None,
                (_, _) => SetLockedAsync(true))), Command.Lock));
            markups.DropDownItems.Add(Gate(Sel(Item("&Unlock", Keys.None,
                (_, _) => SetLockedAsync(false))), Command.Unlock));
            markups.DropDownItems.Add(new ToolStripSeparator());
            markups.DropDownItems.Add(Gate(Sel(Feature(Item("Flatten &Selected", Keys.None,
                (_, _) => FlattenSelected()), "flatten")), Command.FlattenSelected));
            markups.DropDownItems.Add(Gate(Doc(Feature(Item("Flatten &All", Keys.None,
                (_, _) => FlattenAll()), "flatten")), Command.FlattenAll));
            markups.DropDownItems.Add(Gate(Doc(Feature(Item("U&nflatten", Keys.None,
                (_, _) => Call("unflatten")), "unflatten")), Command.Unflatten));
            markups.DropDownItems.Add(new ToolStripSeparator());
            // Set Status is wrapped like a selection command. Its subitems are plain items taken
            // from StatusNames.
            ToolStripMenuItem status = Gate(Sel(new ToolStripMenuItem("Set S&tatus")), Command.SetStatus);
            foreach (string name in StatusNames)
            {
                // value holds this iteration's name for the handler. _selection is a field, so it
                // is read when the item is clicked, not when the menu is built.
                string value = name;
                status.DropDownItems.Add(new ToolStripMenuItem(name, null,
                    (_, _) => SetStatusAsync(_selection, value)));
            }
            markups.DropDownItems.Add(_statusMenu = status);
            markups.DropDownItems.Add(Gate(Sel(Item("&Reply…", Keys.None,
                (_, _) => ReplyAsync())), Command.Reply));
            markups.DropDownItems.Add(new ToolStripSeparator());
            markups.DropDownItems.Add(BuildRemoveCloudsItem());
            AddHistoryMarkupItems(markups);
            AddExchangeItems(markups);
            // the Markup menu carries the document-editing cluster — see AddEditOpsItems
            AddEditOpsItems(markups, edit);
            menu.Items.Add(markups);

            menu.Items.Add(BuildFormsMenu());
            // The Document menu is passed through the helpers from the innermost call outward:
            // page tools, digital signatures, OCR, then revision detection. The menu added is the
            // one the outermost call returns.
            menu.Items.Add(AddDetectRevisionsItem(AddOcrDocumentItems(AddDigitalSignatureItems(
                AddPageToolsDocumentItems(BuildDocumentMenu())))));
            menu.Items.Add(BuildSyncMenu());

            ToolStripMenuItem window = new ToolStripMenuItem("&Window");
            window.DropDownItems.Add(Item("&Welcome", Keys.Control | Keys.Shift | Keys.D1,
                (_, _) => _context.ShowWelcome(), "Ctrl+Shift+1"));
            AddTabItems(window);
            menu.Items.Add(window);

            ToolStripMenuItem help = new ToolStripMenuItem("&Help");
            AddHelpItems(help);
            help.DropDownItems.Add(Item("&Keyboard Shortcuts", Keys.Control | Keys.Oem2,
                (_, _) => ToggleKeyboardShortcuts(), "Ctrl+/"));
            help.DropDownItems.Add(BuildCommandPaletteItem());
            help.DropDownItems.Add(new ToolStripSeparator());
            AddHelpLinkItems(help);
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add(Item("Check for &Updates…", Keys.None,
                async (_, _) => await _context.CheckForUpdatesAsync(this)));
            help.DropDownItems.AddRange(BuildLicenseItems(help));
            help.DropDownItems.Add(new ToolStripSeparator());
            // The About item is created with empty text. Clicking it opens the shared About form
            // owned by this window.
            _aboutMenuItem = Item("", Keys.None, (_, _) => AboutForm.ShowShared(this));
            help.DropDownItems.Add(_aboutMenuItem);
            menu.Items.Add(help);

            // Only these five menus turn on item tooltips here; the Export submenu does its own.
            foreach (ToolStripMenuItem top in new[] { file, edit, view, tools, markups })
                top.DropDown.ShowItemToolTips = true;
            return menu;
        }

        private void AddSearchMenuItems(ToolStripMenuItem edit)
        {
            // Find Next and Find Previous both go through FindStep, with +1 and -1 as the step.
            _findNextItem = Doc(Item("Find &Next", Keys.Control | Keys.G, (_, _) => FindStep(1)));
            _findPreviousItem = Doc(Item("Find Pre&vious", Keys.Control | Keys.Shift | Keys.G, (_, _) => FindStep(-1)));
            edit.DropDownItems.Add(_findNextItem);
            edit.DropDownItems.Add(_findPreviousItem);
            // Replace asks for the Pro level itself.
            edit.DropDownItems.Add(_replaceMenuItem = Doc(Feature(Item("&Replace in Markups…", Keys.None,
                (_, _) => _ = ReplaceInMarkupsAsync()), "replaceInMarkups")));
        }

        /// <summary>Find Next/Previous walks the hits; with none to step to, Find Next goes to a
        /// sheet and Find Previous beeps.</summary>
        private void FindStep(int delta)
        {
            // A jump happens only when the search panel is shown and Step yields a hit index.
            // Otherwise Find Next opens Go to Sheet and Find Previous beeps. For example, with no
            // search open, Ctrl+G asks for a sheet.
            if (_search.Shown && _search.Step(delta) is int hit) JumpToHit(hit);
            else if (delta > 0) AskGoToSheet();
            else System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>A step lands on the hit: in the open file the page goes to it, in another file
        /// of the set that file is opened first and the hit shown when it arrives.</summary>
        private void JumpToHit(int index)
        {
            // An index outside Hits is ignored before anything is changed.
            if (index < 0 || index >= _search.Hits.Count) return;
            _search.Jump(index);
            ShowSearchResults();
            var hit = _search.Hits[index];
            // A hit counts as being in this file when its key is empty, or when it matches OpenKey
            // (or _path if OpenKey is null) under SetPaths.Comparer. If both are null and the key
            // is not empty, the hit is opened in the other file.
            if (hit.Key.Length == 0 || (OpenKey ?? _path) is { } open && SetPaths.Comparer.Equals(hit.Key, open))
            {
                // The page's goToHit function gets the whole hit when the page has it; otherwise
                // only the page number is used.
                if (HasPageFunction("goToHit")) Call("goToHit", hit.ToJson());
                else Call("goTo", hit.Page);
            }
            else _ = OpenHitInOtherFileAsync(hit);
        }

        // ===== Redaction: marks over text or areas, then applied to the file or a copy =====

        private bool _redactBusy;

        private void AddRedactionEditItem(ToolStripMenuItem edit)
        {
            var item = Gate(Doc(Feature(Item("Mark Text for Re&daction", Keys.None,
                (_, _) => MarkSelectedTextForRedaction()), "redact.markText")), Command.Redaction);
            // The redaction items are stored by RedactionItem so they can be looked up again after
            // the menu is built.
            _redactMenuItems[RedactionItem.MarkText] = item;
            edit.DropDownItems.Add(item);
        }

        private void AddRedactionMarkupItems(ToolStripMenuItem markups)
        {
            var area = Gate(Doc(Feature(Item("Mark Area for Re&daction", Keys.None,
                (_, _) => _ = MarkAreaForRedactionAsync()), "redact.markArea")), Command.Redaction);
            // The Apply item's title is first built with a count of 0.
            var apply = Gate(Doc(Feature(Item(Redaction.ApplyMenuTitle(0), Keys.None,
                (_, _) => _ = ApplyRedactionsAsync()), "redact.apply")), Command.Redaction);
            _redactMenuItems[RedactionItem.MarkArea] = area;
            _redactMenuItems[RedactionItem.Apply] = apply;
            markups.DropDownItems.Add(area);
            markups.DropDownItems.Add(apply);
            markups.DropDownItems.Add(new ToolStripSeparator());
        }

        /// <summary>The mark style the redaction rows show: overlay text and fill colour.</summary>
        private System.Text.Json.Nodes.JsonObject RedactStyle() => Redaction.MarkStyle(Styles.Merge(
            RedactionProperties.OverlayPatch(_redactShown.OverlayText), RedactionProperties.ColourPatch(_redactShown.ColourIndex)));

        private async Task MarkAreaForRedactionAsync()
        {
            // Returns without doing anything when there is no document, an apply is running, the
            // command is not allowed, or the page lacks the function.
            if (_docId == null || _redactBusy || !Allowed(Command.Redaction) || !HasPageFunction("redact.markArea")) return;
            // The selection is cleared before the area tool starts.
            if (_selection.Count > 0) Call("select", new System.Text.Json.Nodes.JsonArray());
            await ExecAsync(Redaction.MarkAreaScript(RedactStyle()));
        }

        /// <summary>Removes what lies under every mark and paints the areas, in the open file or in
        /// a copy under a new name.</summary>
        private async Task ApplyRedactionsAsync()
        {
            // docId and path are captured here. After each await or dialog, _docId is compared
            // with docId, so a document swapped out in the meantime stops the flow.
            if (_docId is not { } docId || _path is not { } path || _redactBusy
                || !Allowed(Command.Redaction) || !HasPageFunction("redact.apply")) return;
            var marks = Redaction.Marks(_model.Markups);
            // With no redaction marks there is nothing to confirm, and the method returns without
            // a message.
            if (marks.Count == 0) return;
            // The plan depends on whether the file was backed up. Its label becomes the replace
            // button's text, and the plan is passed to the summary.
            var plan = ReplacePlan.For(path, SafeWriter.WasBackedUp(path));
            // A single page call returns both the embedded files and the searches. If it fails,
            // RedactionExtras.None is used so the dialog can still be shown.
            var counted = await PageAsync(
                "return JSON.stringify({ files: JSON.parse(window.allelin.redact.embeddedFiles()), " +
                "searches: JSON.parse(window.allelin.redact.searches()) });");
            var extras = counted.Ok ? RedactionExtras.Parse(counted.Value) : RedactionExtras.None;
            // The window may have closed during the await.
            if (IsDisposed) return;
            var copyButton = new TaskDialogButton("Save as a New File…");
            var replaceButton = new TaskDialogButton(plan.Label);
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = Redaction.ConfirmTitle(marks.Count, Redaction.SheetCount(marks)),
                Text = Redaction.ConfirmText(extras),
                Icon = TaskDialogIcon.Warning,
                AllowCancel = true,
                Verification = new TaskDialogVerificationCheckBox("Also remove document metadata (title, author, keywords, XMP)"),
            };
            page.Buttons.Add(copyButton);
            page.Buttons.Add(replaceButton);
            page.Buttons.Add(TaskDialogButton.Cancel);
            // Enter picks the copy button rather than replacing the open file.
            page.DefaultButton = copyButton;
            var answer = TaskDialog.ShowDialog(this, page);
            // Cancel or closing the dialog returns any other result, and so does a window or
            // document that changed while the dialog was open; all of these end the flow.
            if ((answer != copyButton && answer != replaceButton) || IsDisposed || _docId != docId) return;
            // The choice records whether to replace and whether the metadata checkbox was ticked.
            var choice = new RedactionChoice(answer == replaceButton, page.Verification.Checked);

            string? copy = null;
            if (!choice.Replace)
            {
                using var dialog = new SaveFileDialog
                {
                    Title = "Save the redacted copy",
                    Filter = "PDF documents (*.pdf)|*.pdf",
                    FileName = Redaction.CopyName(path),
                    InitialDirectory = Path.GetDirectoryName(path) ?? "",
                    OverwritePrompt = true,
                };
                // The same checks are repeated after the modal save dialog.
                if (dialog.ShowDialog(this) != DialogResult.OK || IsDisposed || _docId != docId) return;
                copy = Redaction.WithPdfExtension(dialog.FileName);
                // The redacted bytes never land on the document or on a file open in a window.
                if (Redaction.CopyNameProblem(copy, path, p => _context.WindowFor(p) != null) is { } problem)
                {
                    MessageBox.Show(this, "Choose another name\n\n" + problem, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The export target points the apply at the copy for this document; the finally
                // block clears it again.
                _docs.SetExportTarget(docId, copy, false);
            }
            // The busy flag, wait cursor and command states are set before the long page call, so
            // the redaction commands are blocked during it.
            _redactBusy = true;
            UseWaitCursor = true;
            UpdateRedactionCommands();
            PageCallResult result;
            try
            {
                // The page call runs with the choice's arguments and Redaction.ApplyTimeout.
                result = await PageAsync("return await window.allelin.redact.apply(o);", Redaction.ApplyArgs(choice), Redaction.ApplyTimeout);
            }
            finally
            {
                // Clearing the flag in finally means an exception thrown by the call still leaves
                // redaction commands usable.
                _redactBusy = false;
                // A later save must not write into the copy.
                if (copy != null) _docs.SetExportTarget(docId, null, false);
            }
            // After a failed or successful call, the cursor and commands are only touched while
            // the window still exists.
            if (IsDisposed) return;
            UseWaitCursor = false;
            UpdateRedactionCommands();
            if (!result.Ok)
            {
                MessageBox.Show(this, "The redactions couldn't be applied\n\n" + Redaction.FailedBody(result.Error),
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The summary combines the parsed report, the choice and the plan.
            MessageBox.Show(this, Redaction.SummaryTitle(choice) + "\n\n" + Redaction.SummaryBody(RedactionReport.Parse(result.Value), choice, plan),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The copy is revealed only when the file exists on disk.
            if (copy != null && File.Exists(copy)) Reveal(copy);
        }
    }
}
