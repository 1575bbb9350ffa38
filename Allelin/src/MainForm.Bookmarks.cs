/*
 * Runs the sidebar's bookmark panel: an owner-drawn tree that mirrors the outline in _outline,
 * with a filter box, a toolbar and an inline rename box. Outlines are fetched from the page
 * script's outlineTree or outline function and passed to OutlineSession. ShowOutline then rebuilds
 * the rows and tree from _outline. Inserts, deletes and renames change _outline, call
 * CommitBookmarks to refresh the rows and commit through the session, and rebuild the tree around
 * a chosen node. The _bookmarkBuilding flag stops expand and collapse events raised during a
 * rebuild from rewriting the nodes' Open state, and _renameEnding stops EndRename from re-entering
 * itself. Clicks, Enter and keyboard selection follow a bookmark to a sheet or a link.
 */
namespace Allelin;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;
using System.Windows.Forms;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Session holding the send hook assigned in BuildBookmarks; it also issues the reload tickets
    /// that OnOutlineChanged hands back to Reload.
    /// </summary>
    readonly OutlineSession _outlineSession;

    /// <summary>
    /// Wires the panel once: sets the session's send hook, sizes rows for the display's DPI, adds
    /// the child controls, hooks every event, and finally applies the current edition's editing
    /// state.
    /// </summary>
    void BuildBookmarks()
    {
        var tree = _bookmarkList;
        // The hook returns false when the page has no setOutline function, so the caller can tell
        // the JSON was not delivered.
        _outlineSession.Send = json =>
        {
            if (!HasPageFunction("setOutline")) return false;
            Call("setOutline", json);
            return true;
        };
        // Used as the node font for depth-zero rows in MakeNode; it is disposed together with the
        // tree.
        _bookmarkBold = new Font(tree.Font, FontStyle.Bold);
        // Row height is the font height plus 8 logical pixels, but never under 24; at 100% scaling
        // a 15-pixel font gives max(23, 24) = 24.
        tree.ItemHeight = Math.Max(tree.Font.Height + LogicalToDeviceUnits(8), LogicalToDeviceUnits(24));
        tree.Indent = LogicalToDeviceUnits(14);
        tree.AllowDrop = Edition.IsPro;
        tree.DrawNode += DrawBookmark;
        // The rename box is a child of the tree, so the Bounds it gets from BookmarkGeometry are
        // in the tree's client coordinates.
        tree.Controls.Add(_bookmarkEdit);
        _bookmarkPage.Controls.Add(tree);
        _bookmarkPage.Controls.Add(_bookmarkFilter);
        _bookmarkPage.Controls.Add(_bookmarkTools);
        BuildBookmarkTools();

        _bookmarkFilter.TextChanged += (_, _) =>
        {
            // A pending rename is committed first, because the rebuild discards the row being
            // edited.
            EndRename(true);
            RebuildBookmarkTree();
        };
        _bookmarkFilter.KeyDown += (_, e) =>
        {
            // Down moves focus from the filter to the list, and picks the first row only when
            // nothing is selected yet.
            if (e.KeyCode == Keys.Down && tree.Nodes.Count > 0)
            {
                e.SuppressKeyPress = true;
                tree.Focus();
                tree.SelectedNode ??= tree.Nodes[0];
            }
            else if (e.KeyCode == Keys.Escape && _bookmarkFilter.Text.Length > 0)
            {
                e.SuppressKeyPress = true;
                _bookmarkFilter.Clear();
            }
        };

        tree.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var tn = tree.GetNodeAt(e.Location);
            if (tn is not { Tag: OutlineNode node }) return;
            // A click inside the chevron box of a row with children only toggles it; a click
            // anywhere else selects the row and follows it.
            if (tn.Nodes.Count > 0 && BookmarkGeometry(tn).Box.Contains(e.Location))
            {
                tn.Toggle();
                return;
            }
            tree.SelectedNode = tn;
            FollowBookmark(node.Row);
        };
        tree.AfterSelect += (_, e) =>
        {
            // The whole tree is repainted because DrawBookmark draws the highlight for both the
            // old and the new row.
            tree.Invalidate();
            UpdateBookmarkCommands();
            // Only keyboard selection follows here; mouse clicks are followed by the MouseClick
            // handler.
            if (e.Action == TreeViewAction.ByKeyboard
                && e.Node?.Tag is OutlineNode node)
                FollowBookmark(node.Row);
        };
        // Moving the selection commits any rename in progress before the row changes.
        tree.BeforeSelect += (_, _) => EndRename(true);
        tree.AfterExpand += (_, e) =>
        {
            // Expansions made by ExpandOpen during a rebuild are ignored, so they do not rewrite
            // the Open flags being read.
            if (_bookmarkBuilding) return;
            if (e.Node?.Tag is OutlineNode node) node.Open = true;
        };
        tree.AfterCollapse += (_, e) =>
        {
            if (_bookmarkBuilding) return;
            if (e.Node?.Tag is OutlineNode node) node.Open = false;
        };
        tree.KeyDown += (_, e) =>
        {
            // While the rename box is open, its own KeyDown handler owns Enter and Escape.
            if (_renamingBookmark != null) return;
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    if (tree.SelectedNode?.Tag is OutlineNode opened)
                    {
                        e.SuppressKeyPress = e.Handled = true;
                        FollowBookmark(opened.Row);
                    }
                    break;
                case Keys.F2:
                    // Rename is refused while a filter is active, matching the same check in
                    // BeginRename.
                    if (CanEditBookmarks && SelectedBookmark is { } named
                        && _bookmarkFilter.Text.Length == 0)
                    {
                        e.SuppressKeyPress = e.Handled = true;
                        BeginRename(named);
                    }
                    break;
                case Keys.Delete:
                // Backspace deletes the selected bookmark just like Delete.
                case Keys.Back:
                    if (CanEditBookmarks && SelectedBookmark != null)
                    {
                        e.SuppressKeyPress = e.Handled = true;
                        DeleteBookmark();
                    }
                    break;
            }
        };
        // Returns true only when a rename was started, which needs editing rights, an empty filter
        // and a row with an outline node.
        tree.RowDoubleClick = tn =>
        {
            if (!CanEditBookmarks || _bookmarkFilter.Text.Length > 0
                || tn.Tag is not OutlineNode n) return false;
            BeginRename(n);
            return true;
        };
        // Scrolling, resizing and wheeling move rows under the fixed rename box, so the edit is
        // committed rather than left floating.
        tree.Scrolled += () => EndRename(true);
        tree.Resize += (_, _) => EndRename(true);

        tree.ContextMenuStrip = _bookmarkMenu;
        _bookmarkMenu.ShowItemToolTips = true;
        _bookmarkMenu.Opening += (_, e) =>
        {
            // When the menu opens by right-click rather than from the More button, the row under
            // the cursor is selected first so the menu acts on it.
            if (!_menuFromButton)
            {
                var point = tree.PointToClient(Cursor.Position);
                var node = tree.GetNodeAt(point);
                if (node != null && tree.SelectedNode != node) tree.SelectedNode = node;
            }
            FillBookmarkMenu(!_menuFromButton && SelectedBookmark != null);
        };
        // Reset so the next opening counts as a right-click unless the More button sets the flag
        // again.
        _bookmarkMenu.Closed += (_, _) => _menuFromButton = false;

        _bookmarkEdit.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = e.Handled = true;
                // Enter commits and Escape discards; both return focus to the list so the arrow
                // keys keep working.
                EndRename(true, true);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = e.Handled = true;
                EndRename(false, true);
            }
        };
        // Leaving the box, for example by clicking elsewhere, commits the edit.
        _bookmarkEdit.Leave += (_, _) => EndRename(true);

        tree.ItemDrag += OnBookmarkDrag;
        tree.DragEnter += (_, e) =>
            e.Effect = _dragBookmarks != null ? DragDropEffects.Move : DragDropEffects.None;
        tree.DragOver += OnBookmarkDragOver;
        // Leaving the tree clears the drop marker.
        tree.DragLeave += (_, _) => ShowBookmarkDrop(null, DropZone.Onto);
        tree.DragDrop += OnBookmarkDrop;
        tree.MouseWheel += (_, _) => EndRename(true);
        Edition.Changed += UpdateBookmarkEditing;
        // On disposal the edition handler is removed and the bold font released.
        tree.Disposed += (_, _) =>
        {
            Edition.Changed -= UpdateBookmarkEditing;
            _bookmarkBold.Dispose();
        };
        UpdateBookmarkEditing();
    }

    void BuildBookmarkTools()
    {
        // Local factory for text-only toolbar buttons; the tooltip text doubles as the accessible
        // name.
        ToolStripButton Glyph(string glyph, string tip, Action run)
        {
            var button = new ToolStripButton(glyph)
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ToolTipText = tip,
                AccessibleName = tip,
                AutoToolTip = false,
            };
            button.Click += (_, _) => run();
            return button;
        }
        // The returned task is discarded; AddBookmarkAsync handles a failed or missing reply by
        // returning or beeping.
        _bookmarkAddButton = Glyph("+", "Add Bookmark", () => _ = AddBookmarkAsync(false));
        _bookmarkChildButton = Glyph("↳", "Add Child Bookmark", () => _ = AddBookmarkAsync(true));
        _bookmarkDeleteButton = Glyph("−", BookmarkText.DeleteItem(1), DeleteBookmark);
        _bookmarkMoreButton = Glyph("⋯", "More", ShowBookmarkMoreMenu);
        // Right alignment puts the More button at the far end of the strip.
        _bookmarkMoreButton.Alignment = ToolStripItemAlignment.Right;
        _bookmarkTools.Items.AddRange(new ToolStripItem[]
            { _bookmarkAddButton, _bookmarkChildButton, _bookmarkDeleteButton, _bookmarkMoreButton });
        _bookmarkTools.Renderer = Chrome.Renderer;
        _bookmarkTools.ShowItemToolTips = true;
    }

    /// <summary>
    /// Re-applies the theme colours and repaints the owner-drawn list, which reads them while
    /// drawing.
    /// </summary>
    void ApplyBookmarkChrome()
    {
        _bookmarkPage.BackColor = Chrome.Canvas;
        _bookmarkList.BackColor = Chrome.Canvas;
        _bookmarkList.ForeColor = Chrome.Text;
        _bookmarkTools.BackColor = Chrome.Canvas;
        _bookmarkTools.ForeColor = Chrome.TextMuted;
        _bookmarkEdit.BackColor = Chrome.Surface;
        _bookmarkEdit.ForeColor = Chrome.Text;
        _bookmarkList.Invalidate();
    }

    void UpdateBookmarkEditing()
    {
        // The toolbar and drag and drop follow the edition; losing Pro discards any rename in
        // progress.
        var editable = Edition.IsPro;
        _bookmarkTools.Visible = editable;
        _bookmarkList.AllowDrop = editable;
        if (!editable) EndRename(false);
    }

    /// True when a document is open and the page and edition allow editing bookmarks.
    bool CanEditBookmarks => _docId != null
        && BookmarkText.CanEdit(HasPageFunction, Edition.IsPro);

    OutlineNode? SelectedBookmark => _bookmarkList.SelectedNode?.Tag as OutlineNode;
    /// <summary>
    /// Searches every root depth-first for the row tagged with this node; null when it is not
    /// shown, for example when the filter hides it.
    /// </summary>
    TreeNode? NodeFor(OutlineNode node)
    {
        foreach (TreeNode root in _bookmarkList.Nodes)
            if (LocateNode(root, node) is { } found) return found;
        return null;
    }

    /// <summary>The tree node showing the outline node, searched from one root down.</summary>
    static TreeNode? LocateNode(TreeNode at, OutlineNode node)
    {
        // Reference equality, so only the same instance matches.
        if (ReferenceEquals(at.Tag, node)) return at;
        foreach (TreeNode child in at.Nodes)
            if (LocateNode(child, node) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Rebuilds every row from the outline and selects the given node, or the current selection
    /// when none is given.
    /// </summary>
    void RebuildBookmarkTree(OutlineNode? select = null)
    {
        var tree = _bookmarkList;
        // Read before Nodes.Clear drops the selected row.
        select ??= SelectedBookmark;
        _bookmarkBuilding = true;
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            // A non-blank filter shows the matches as a flat list without children; otherwise the
            // full hierarchy is built from the roots.
            if (_bookmarkFilter.Text.Trim().Length > 0)
            {
                foreach (var node in _outline.Match(_bookmarkFilter.Text))
                    tree.Nodes.Add(MakeNode(node, false));
            }
            else
            {
                foreach (var root in _outline.Roots)
                    tree.Nodes.Add(MakeNode(root, true));
            }
            // Open the branches the outline records as open.
            foreach (TreeNode node in tree.Nodes) ExpandOpen(node);
            // If the wanted node is not in the rebuilt tree, nothing is selected.
            if (select != null && NodeFor(select) is { } found)
            {
                tree.SelectedNode = found;
                found.EnsureVisible();
            }
        }
        finally
        {
            tree.EndUpdate();
            _bookmarkBuilding = false;
        }
        tree.Invalidate();
    }

    /// <summary>
    /// Creates a row tagged with its outline node; depth-zero nodes get the bold font, and children
    /// are added recursively only when asked.
    /// </summary>
    TreeNode MakeNode(OutlineNode n, bool children)
    {
        var tn = new TreeNode(n.Title)
        {
            Tag = n,
            ToolTipText = n.Title,
            NodeFont = n.Depth == 0 ? _bookmarkBold : null,
        };
        if (children) foreach (var child in n.Children) tn.Nodes.Add(MakeNode(child, true));
        return tn;
    }

    /// <summary>
    /// Children are handled before their parent; a row expands only when it has children and its
    /// outline node is marked Open.
    /// </summary>
    static void ExpandOpen(TreeNode tn)
    {
        foreach (TreeNode child in tn.Nodes) ExpandOpen(child);
        if (tn.Nodes.Count > 0 && tn.Tag is OutlineNode { Open: true }) tn.Expand();
    }

    async Task LoadOutlineAsync()
    {
        // The document id is captured so a reply that arrives after the document changed can be
        // dropped.
        var opened = _docId;
        var preferTree = HasPageFunction("outlineTree");
        // With no document, or a page offering neither outline function, the sidebar is left
        // unchanged.
        if (opened == null || (!preferTree && !HasPageFunction("outline"))) return;
        var result = await PageAsync(preferTree
            ? "return JSON.parse(await window.allelin.outlineTree());"
            : "return JSON.parse(await window.allelin.outline());");
        // The form may have closed, or another document opened, during the await.
        if (IsDisposed || _docId != opened) return;
        // A failed call shows an empty outline rather than keeping the previous document's one.
        SetOutline(result.Ok ? OutlineTree.Parse(result.Value) : new OutlineTree());
    }

    /// Drops the sidebar's outline when it holds anything.
    void ClearOutline()
    {
        // Skips replacing an outline that is already empty and unedited.
        if (_bookmarks.Count > 0 || _outline.Edited || _outline.Count > 0)
            SetOutline(new OutlineTree());
    }

    void SetOutline(OutlineTree outline)
    {
        _outlineSession.Show(outline);
        ShowOutline(null);
    }

    void ShowOutline(IReadOnlyList<OutlineNode>? select)
    {
        // The rename is discarded because the outline it belonged to is being replaced.
        EndRename(false);
        _bookmarks = _outline.Rows();
        // The filter is cleared only when there is nothing to show and no edits are pending.
        if (_bookmarks.Count == 0 && !_outline.Edited) _bookmarkFilter.Clear();
        RebuildBookmarkTree(select?.FirstOrDefault());
        UpdateBookmarkTab();
        RefreshModelSearch();
    }

    /// Reloads the outline after the renderer reports a change, keeping the selection.
    async void OnOutlineChanged(OutlineChanged change)
    {
        var opened = _docId;
        if (opened == null) return;
        // The ticket is taken before any await and handed to Reload; when Reload returns null,
        // nothing is shown.
        var ticket = _outlineSession.BeginReload();
        PageCallResult? result = null;
        // A change without a tree is fetched from the page the same way LoadOutlineAsync does.
        if (change.Tree == null)
        {
            var preferTree = HasPageFunction("outlineTree");
            if (!preferTree && !HasPageFunction("outline")) return;
            result = await PageAsync(preferTree
                ? "return JSON.parse(await window.allelin.outlineTree());"
                : "return JSON.parse(await window.allelin.outline());");
            if (IsDisposed || _docId != opened) return;
        }
        var tree = OutlineSession.TreeFor(change, result);
        if (tree is null) return;
        var selected = _bookmarkList.SelectedNode?.Tag as OutlineNode;
        // The current selection is passed along so it can survive the reload.
        var keep = selected != null ? new[] { selected } : Array.Empty<OutlineNode>();
        if (_outlineSession.Reload(ticket, tree, keep) is { } applied)
            ShowOutline(applied.Selection);
    }

    void UpdateBookmarkTab()
    {
        _tabButtons[3].Visible = BookmarksTabAvailable;
        // When the effective tab for the chosen one differs from the tab shown, the sidebar
        // switches to it.
        if (EffectiveTab(_chosenTab) != _shownTab) ShowSidebarTab(EffectiveTab(_chosenTab));
    }

    void RefreshBookmarkSheets()
    {
        // Sheet labels come from the model, so rows are repainted when the model's labels may have
        // changed.
        if (_bookmarks.Count > 0) _bookmarkList.Invalidate();
    }

    string? SheetLabelForBookmark(int page) => _model.LabelFor(page);

    // ─────────────────────────────────────────────────── follow and draw

    void FollowBookmark(BookmarkRow row)
    {
        // Rows that open a sheet go through the page's goToOutline when present, else straight to
        // the row's sheet; rows that open neither a sheet nor a link beep; links open only after
        // the user confirms.
        if (!_ready || _docId == null) return;
        if (row.OpensSheet)
        {
            if (HasPageFunction("goToOutline")) Call("goToOutline", row.Item);
            else if (row.Page is { } sheet) GoToSheet(sheet);
        }
        else if (!row.OpensLink)
        {
            System.Media.SystemSounds.Beep.Play();
        }
        else if (MessageBox.Show(this, "Open link?\n\n" + row.Url, Edition.DisplayName,
                     MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
        {
            OpenExternal(row.Url);
        }
    }

    (Rectangle Row, Rectangle Box, Rectangle Title, Rectangle Sheet) BookmarkGeometry(TreeNode tn)
    {
        var tree = _bookmarkList;
        var gap = LogicalToDeviceUnits(4);
        var boxSize = LogicalToDeviceUnits(14);
        var row = new Rectangle(0, tn.Bounds.Y, tree.ClientSize.Width, tn.Bounds.Height);
        // At 100% scaling with an Indent of 14, a level-2 node's box starts at 4 + 2 × 14 = 32
        // pixels.
        var indent = gap + tn.Level * tree.Indent;
        var box = new Rectangle(indent, row.Y, boxSize, row.Height);
        var right = row.Right - LogicalToDeviceUnits(8);
        var sheetText = tn.Tag is OutlineNode node ? Bookmarks.SheetText(node.Row, SheetLabelForBookmark) : "";
        // An empty label takes no width, so the title runs to the right margin.
        var sheetWidth = sheetText.Length == 0 ? 0
            : TextRenderer.MeasureText(sheetText, tree.Font, Size.Empty, TextFormatFlags.NoPrefix).Width;
        var sheet = new Rectangle(right - sheetWidth, row.Y, sheetWidth, row.Height);
        var titleRight = sheetWidth > 0 ? sheet.Left - LogicalToDeviceUnits(6) : right;
        var titleLeft = box.Right + LogicalToDeviceUnits(2);
        // The title width is clamped at zero when the tree is too narrow.
        return (row, box,
            new Rectangle(titleLeft, row.Y, Math.Max(0, titleRight - titleLeft), row.Height), sheet);
    }

    void DrawBookmark(object? sender, DrawTreeNodeEventArgs e)
    {
        var tn = e.Node;
        // Rows without an outline node, or with no height, are not drawn.
        if (tn is null || tn.Tag is not OutlineNode node || tn.Bounds.Height <= 0) return;
        var g = e.Graphics;
        var geom = BookmarkGeometry(tn);
        var dpi = _bookmarkList.DeviceDpi;
        var selected = _bookmarkList.SelectedNode == tn;
        using (var backdrop = new SolidBrush(_bookmarkList.BackColor)) g.FillRectangle(backdrop, geom.Row);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var inset = LogicalToDeviceUnits(1);
        // The highlight cell is inset by one logical pixel at top and bottom so it does not touch
        // the neighbouring rows.
        var cell = new RectangleF(geom.Row.X, geom.Row.Y + inset,
            geom.Row.Width, geom.Row.Height - 2 * inset);
        if (selected)
        {
            Chrome.FillRounded(g, Chrome.AccentTint, cell, Chrome.Radius(dpi, 6));
            Chrome.FillSelectionBar(g, cell, dpi);
        }
        var row = node.Row;
        // The selected colour overrides the dimmed one.
        var colour = selected ? Chrome.Accent
            : row.Dimmed ? Chrome.TextFaint : Chrome.Text;
        if (tn.Nodes.Count > 0)
            DrawChevron(g, geom.Box, tn.IsExpanded, selected ? Chrome.Accent : Chrome.TextMuted);
        var font = tn.NodeFont ?? _bookmarkList.Font;
        // No-prefix: a title may hold an ampersand, which must show literally.
        TextRenderer.DrawText(g, node.Title, font, geom.Title,
            colour, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        if (geom.Sheet.Width > 0)
            TextRenderer.DrawText(g, Bookmarks.SheetText(row, SheetLabelForBookmark), _bookmarkList.Font,
                geom.Sheet, selected ? Chrome.Accent : Chrome.TextFaint,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix);
        // The drop marker appears only on the current drop target while a drag is active: a line
        // at the top for Before, at the bottom for After, otherwise a tinted box.
        if (ReferenceEquals(_dropBookmark, node) && _dragBookmarks != null)
        {
            // The pen is dpi / 48 wide but at least 2; at 192 DPI that is 4 pixels.
            using var mark = new Pen(Chrome.Accent, Math.Max(2f, dpi / 48f));
            switch (_dropZone)
            {
                case DropZone.Before:
                    g.DrawLine(mark, cell.Left, geom.Row.Top + 1f, cell.Right, geom.Row.Top + 1f);
                    break;
                case DropZone.After:
                    g.DrawLine(mark, cell.Left, geom.Row.Bottom - 2f, cell.Right, geom.Row.Bottom - 2f);
                    break;
                default:
                    using (var fill = new SolidBrush(Color.FromArgb(48, Chrome.Accent)))
                        g.FillRectangle(fill, Rectangle.Round(cell));
                    g.DrawRectangle(mark, Rectangle.Round(cell));
                    break;
            }
        }
    }

    /// A triangular chevron: down when the branch is open, right when shut.
    static void DrawChevron(Graphics g, Rectangle box, bool expanded, Color colour)
    {
        // Points are laid out on a 14-unit grid scaled to the box; a 14 by 24 box gives a = 1, so
        // the open chevron is 7 wide and 5 tall.
        var a = Math.Min(box.Width, box.Height) / 14f;
        var x = box.X + box.Width / 2f;
        var y = box.Y + box.Height / 2f;
        var points = expanded
            ? new[] { new PointF(x - 3.5f * a, y - 2f * a), new PointF(x + 3.5f * a, y - 2f * a), new PointF(x, y + 3f * a) }
            : new[] { new PointF(x - 2f * a, y - 3.5f * a), new PointF(x - 2f * a, y + 3.5f * a), new PointF(x + 3f * a, y) };
        using var brush = new SolidBrush(colour);
        g.FillPolygon(brush, points);
    }

    // ─────────────────────────────────────────────────── add, rename, delete

    /// Asks the page for a bookmark at the current position and inserts it
    /// beside or below the selected one.
    async Task AddBookmarkAsync(bool child)
    {
        // Needs a ready document, the Pro edition and both page functions; otherwise it returns
        // silently.
        if (!_ready || _docId == null || !RequirePro()) return;
        if (!HasPageFunction("setOutline") || !HasPageFunction("bookmarkHere")) return;
        // A child needs a parent, so with nothing selected it beeps.
        if (child && SelectedBookmark == null) { System.Media.SystemSounds.Beep.Play(); return; }
        // Captured before the await so the bookmark lands where the selection was when the user
        // asked.
        var selected = SelectedBookmark;
        var result = await PageAsync("return JSON.parse(window.allelin.bookmarkHere());");
        if (IsDisposed) return;
        var item = BookmarkText.ItemFrom(result);
        // A reply that BookmarkText.ItemFrom cannot turn into an item beeps instead of inserting.
        if (item == null) { System.Media.SystemSounds.Beep.Play(); return; }
        InsertBookmark(item, selected, child);
    }

    void InsertBookmark(JsonObject item, OutlineNode? selected, bool child)
    {
        EndRename(true);
        // The filter must be empty, because BeginRename refuses to start while it has text.
        if (_bookmarkFilter.Text.Length > 0) _bookmarkFilter.Clear();
        var node = _outline.Insert(item, selected, child);
        CommitBookmarks();
        RevealBookmarks();
        RebuildBookmarkTree(node);
        void StartEditing() => BeginRename(node);
        // The rename is posted with BeginInvoke, so it starts after the current event has
        // finished.
        BeginInvoke(StartEditing);
    }

    void RevealBookmarks()
    {
        RevealSidebar();
        SelectSidebarTab(BookmarksTab);
    }

    /// Refreshes the rows from the outline and commits it to the page.
    void CommitBookmarks()
    {
        // The rows are refreshed before the commit task, which is not awaited.
        _bookmarks = _outline.Rows();
        _ = _outlineSession.Commit();
        UpdateBookmarkTab();
        RefreshModelSearch();
    }

    void DeleteBookmark()
    {
        if (!CanEditBookmarks || _bookmarkList.SelectedNode is not { Tag: OutlineNode node } tn)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        EndRename(false);
        // The next sibling takes the selection, else the previous one, else the parent.
        var successor = (tn.NextNode ?? tn.PrevNode ?? tn.Parent)?.Tag as OutlineNode;
        _outline.Delete(new[] { node });
        CommitBookmarks();
        RebuildBookmarkTree(successor);
    }

    /// <summary>
    /// Lays the edit box over the title area, 2 pixels wider on each side and 1 pixel shorter at
    /// top and bottom, then focuses it and selects all its text.
    /// </summary>
    void BeginRename(OutlineNode node)
    {
        if (!CanEditBookmarks || _bookmarkFilter.Text.Length > 0 || NodeFor(node) is not { } tn) return;
        // Any earlier rename is committed before this one takes the box.
        EndRename(true);
        _bookmarkList.SelectedNode = tn;
        tn.EnsureVisible();
        var row = BookmarkGeometry(tn).Title;
        // Set only after the row is selected, because selecting raises BeforeSelect, which calls
        // EndRename.
        _renamingBookmark = node;
        _bookmarkEdit.Font = tn.NodeFont ?? _bookmarkList.Font;
        _bookmarkEdit.Text = node.Title;
        _bookmarkEdit.Bounds = Rectangle.Inflate(row, LogicalToDeviceUnits(2), -LogicalToDeviceUnits(1));
        _bookmarkEdit.Visible = true;
        _bookmarkEdit.BringToFront();
        _bookmarkEdit.Focus();
        _bookmarkEdit.SelectAll();
    }

    /// Closes the editing box. Enter and Escape give the list its focus back,
    /// so that the arrows keep working; every other exit leaves the new focus alone.
    void EndRename(bool commit, bool refocus = false)
    {
        var editing = _renamingBookmark;
        if (editing == null || _renameEnding) return;
        // Guards against re-entry, since hiding the box or moving focus can raise Leave, which
        // calls EndRename again.
        _renameEnding = true;
        try
        {
            // Cleared before anything else so handlers raised below see no rename in progress.
            _renamingBookmark = null;
            var text = _bookmarkEdit.Text;
            _bookmarkEdit.Visible = false;
            // The row text is updated and the outline committed only when the rename is wanted and
            // Rename reports success.
            if (commit && _outline.Rename(editing, text))
            {
                if (NodeFor(editing) is { } tn)
                {
                    tn.Text = editing.Title;
                    tn.ToolTipText = editing.Title;
                }
                CommitBookmarks();
            }
            if (refocus) _bookmarkList.Focus();
            _bookmarkList.Invalidate();
        }
        finally { _renameEnding = false; }
    }
}
