using Gdk;
using GdkPixbuf;
using Gtk;
using Pango;

namespace Allelin;

/// <summary>The sheets strip along the bottom of the window or down a side
/// panel: a fixed-position tile per sheet, scrolled along its length. A
/// thin grip along its edge drags the thumbnail size.</summary>
internal sealed class Filmstrip
{
    public event Action<int>? SheetChosen;
    public event Action<int, double, double>? TileMenuRequested;
    /// <summary>A step asked for from the keyboard.</summary>
    public event Action<int>? StepRequested;
    /// <summary>The strip's thumbnail height, as the panel's total height.
    /// Committed asks the settings to store it.</summary>
    public event Action<double, bool>? HeightDragged;
    /// <summary>The thumbnails' width in a column strip, as the panel's
    /// total width. Committed asks the settings to store it.</summary>
    public event Action<double, bool>? WidthDragged;
    public event Action<double, double>? BackgroundMenuRequested;
    public event Action<IReadOnlyList<int>>? NeedThumbnails;
    /// <summary>
    /// The sheet, then whether Control and Shift were held.
    /// </summary>
    public event Action<int, bool, bool>? TileClicked;
    public event Action<SheetSelectionKey>? SelectionKeyPressed;
    public void SetSelection(IReadOnlyCollection<int> sheets)
    {
        // A collection with duplicates never matches by count, so it is rebuilt, which changes
        // nothing.
        if (sheets.Count == _selected.Count && sheets.All(_selected.Contains)) return;
        _selected = sheets.ToHashSet();
        UpdateClasses();
    }
    /// <summary>
    /// Given the pressed sheet, returns the sheets to move, or null to refuse the drag.
    /// </summary>
    public Func<int, IReadOnlyList<int>>? DragSheets { get; set; }
    /// <summary>
    /// The moved sheets and the slot they were dropped at.
    /// </summary>
    public event Action<IReadOnlyList<int>, int>? TilesDropped;

    public void Reveal(int index)
    {
        var adj = Adj;
        var viewport = adj.GetPageSize();
        // Before layout there is no viewport, and unlike QueueScroll this does nothing later.
        if (viewport <= 0) return;
        if (FilmstripLayout.Find(_tiles, index) is { } t)
            adj.SetValue(FilmstripLayout.ScrollToShow(t, adj.GetValue(), viewport, FilmstripLayout.ContentWidth(_tiles), 40));
    }

    void Choose(int index)
    {
        // TileClicked is raised even for the current tile, though Select then does nothing.
        TileClicked?.Invoke(index, false, false);
        Select(index);
    }

    void CancelTileDrag()
    {
        _tileDrag = null;
        _dropSlot = -1;
        _pressTile = -1;
        _pressDeferred = false;
        _dropMark.SetVisible(false);
    }

    void ShowDropMark(int slot)
    {
        _dropSlot = slot;
        // One pixel back, so the 2 px mark is centred on the slot's edge.
        var along = SheetSelection.DropMarkerAlong(_tiles, slot) - 1;
        double x, y;
        // An 8 px inset; the mark's length is the row or column less 16, so it stops 8 px short at
        // both ends.
        if (!_column) { x = along; y = 8; }
        else { x = 8; y = along; }
        if (_column && _lanes > 1 && !_namesOnly)
        {
            var (center, from, to) = DockLayout.GridDropMarker(_tiles, slot, ColumnLaneLeft(0), _colPaper);
            x = center - 1;
            y = from;
            _dropMark.SetSizeRequest(2, (int)Math.Max(2, to - from));
        }
        else if (_column) _dropMark.SetSizeRequest((int)(ColumnContentWidth - 16), 2);
        else _dropMark.SetSizeRequest(2, (int)(RowHeight - 16));
        // A hidden mark is taken out and put back rather than moved. It may still be a child from
        // an earlier drag, and putting it in twice would fail.
        if (!_dropMark.GetVisible())
        {
            if (_dropMark.GetParent() is not null) _fixed.Remove(_dropMark);
            _fixed.Put(_dropMark, x, y);
            _dropMark.SetVisible(true);
        }
        else _fixed.Move(_dropMark, x, y);
    }

    void BuildSelectionGestures(GestureClick click)
    {
        _dropMark.AddCssClass("rs-strip-drop");
        _dropMark.SetCanTarget(false);
        _dropMark.SetVisible(false);
        A11y.Role(_dropMark, AccessibleRole.Presentation);
        click.OnReleased += (_, e) =>
        {
            // A press on a tile inside a multi-selection is deferred, so dragging it can carry the
            // whole selection. The tile is only chosen on release, and only if no drag began and
            // the pointer is still over that tile.
            if (_pressTile >= 0 && _pressDeferred && _tileDrag is null
                && TileAt(e.X, e.Y) == _pressTile) Choose(_pressTile);
            // Once a drag has begun, the press state stays for the drag's end, which clears it
            // through CancelTileDrag.
            if (_tileDrag is null) { _pressTile = -1; _pressDeferred = false; }
        };
        var drag = GestureDrag.New();
        drag.SetButton(1);
        drag.OnDragUpdate += (g, e) =>
        {
            if (_pressTile < 0) return;
            g.GetStartPoint(out var startX, out var startY);
            if (_tileDrag is null)
            {
                // A 4 px threshold, summed across both axes, so a shaky click never starts a drag.
                if (Math.Abs(e.OffsetX) + Math.Abs(e.OffsetY) < 4) return;
                // The owner decides which sheets move with the pressed one. Null refuses the drag,
                // and the press is forgotten, so no deferred choose follows.
                _tileDrag = DragSheets?.Invoke(_pressTile);
                if (_tileDrag is null) { _pressTile = -1; return; }
                SetHover(-1);
            }
            var along = Along(startX + e.OffsetX, startY + e.OffsetY);
            // Scroll first, then work out the slot from where the cursor is
            // now, so holding still over the end keeps advancing the strip.
            var adj = Adj;
            var viewport = adj.GetPageSize();
            // Each update moves the strip 16 px per autoscroll step. The upper bound never falls
            // below the lower, so content shorter than the viewport stays at the start.
            var step = SheetSelection.Autoscroll(along - adj.GetValue(), viewport);
            if (step != 0) adj.SetValue(Math.Clamp(adj.GetValue() + step * 16, adj.GetLower(),
                Math.Max(adj.GetLower(), adj.GetUpper() - viewport)));
            // A thumbnail column can have several lanes, so its slot also depends on the
            // cross-axis x. Name cards and the row are a single line of tiles.
            var slot = _column && !_namesOnly
                ? DockLayout.GridDropSlot(_tiles, along, startX + e.OffsetX, ColumnLaneLeft(0), _colPaper, _lanes)
                : SheetSelection.DropSlot(_tiles, along);
            if (slot != _dropSlot || !_dropMark.GetVisible()) ShowDropMark(slot);
        };
        drag.OnDragEnd += (_, _) =>
        {
            if (_tileDrag is null) return;
            // Copied before CancelTileDrag clears them.
            var sheets = _tileDrag;
            var at = _dropSlot;
            CancelTileDrag();
            if (sheets is not null && at >= 0) TilesDropped?.Invoke(sheets, at);
        };
        // A cancelled drag never drops.
        drag.OnCancel += (_, _) => { if (_tileDrag is not null) CancelTileDrag(); };
        _fixed.AddController(drag);
    }

    public Func<double>? MaxHeight { get; set; }
    public Widget Widget => _revealer;
    public double Paper => _paper;

    /// <summary>Stacked in a side panel, the strip runs down its side. The
    /// bottom strip's edges do not move.</summary>
    public bool IsColumn => _column;
    /// <summary>The thumbnail width in a column strip.</summary>
    public double ColumnPaper => _colPaper;
    Adjustment Adj => _column ? _scroll.GetVadjustment()! : _scroll.GetHadjustment()!;
    double Along(double x, double y) => _column ? y : x;

    /// <summary>The tile under a point in the strip. A column's name card
    /// leaves a margin at either side that reads as no tile.</summary>
    int? TileAt(double x, double y)
    {
        // The 6 px margins at each side of a name card count as no tile.
        if (_column && _namesOnly)
            return x < 6 || x > ColumnContentWidth - 6 ? null : FilmstripLayout.HitTest(_tiles, y);
        return _column ? DockLayout.ColumnHitTest(_tiles, y, x, ColumnLaneLeft(0), _colPaper)
            : FilmstripLayout.HitTest(_tiles, x);
    }

    IReadOnlyList<StripTile> LayTiles() =>
        !_namesOnly ? (!_column ? StripGeometry.Tiles(_sheets, _paper)
                : DockLayout.ColumnTiles(_sheets, (int)_colPaper, _lanes))
            : SheetsStrip.NameTiles(_sheets, _column);

    /// <summary>Names mode tiles share one fixed height.</summary>
    double RowHeight => !_namesOnly ? StripGeometry.ContentHeight(_paper) : 49;

    public void SetNamesOnly(bool on)
    {
        if (on == _namesOnly) return;
        _namesOnly = on;
        _grip.SetVisible(_column || !on);
        // Name cards and thumbnails need different row heights. A column's size is its width, so
        // it keeps it.
        if (!_column) _scroll.SetSizeRequest(-1, (int)RowHeight);
        _tiles = LayTiles();
        Rebuild();
        UpdateClasses();
        QueueScroll();
    }

    public void SetInverted(bool on)
    {
        if (on) _fixed.AddCssClass("rs-inverted"); else _fixed.RemoveCssClass("rs-inverted");
    }

    void BuildGrip()
    {
        _grip.AddCssClass("rs-strip-grip");
        _grip.SetSizeRequest(-1, 7);
        _grip.SetValign(Align.Start);
        _grip.SetHalign(Align.Fill);
        _grip.SetCursorFromName("ns-resize");
        A11y.Role(_grip, AccessibleRole.Separator);
        A11y.Label(_grip, DockLayout.HeightGripName, "Drag to make the thumbnails bigger or smaller; double-click for the default");
        var dragging = false;
        var motion = EventControllerMotion.New();
        motion.OnEnter += (_, _) => _grip.AddCssClass("rs-hot");
        motion.OnLeave += (_, _) => { if (!dragging) _grip.RemoveCssClass("rs-hot"); };
        _grip.AddController(motion);
        // The size when the drag began.
        var startHeight = 0d;
        // Measured in window coordinates: the cursor can move between the
        // panel and the window while the strip's layout size follows the
        // drag, so a point in the strip itself would chase its own motion.
        var startPointer = 0d;
        var last = 0d;
        var widthDrag = false;
        var drag = GestureDrag.New();
        drag.SetButton(1);
        drag.OnDragBegin += (_, e) =>
        {
            dragging = true;
            _grip.AddCssClass("rs-hot");
            widthDrag = _column;
            // The events carry the panel's total size, so a row's paper is offset by 32. For
            // example, 120 px paper starts the drag at 152.
            startHeight = widthDrag ? _colWidth : _paper + 32;
            startPointer = widthDrag ? WindowX(e.StartX) : WindowY(e.StartY);
            last = startHeight;
        };
        drag.OnDragUpdate += (g, e) =>
        {
            g.GetStartPoint(out var startX, out var startY);
            if (widthDrag)
            {
                var pointer = WindowX(startX + e.OffsetX) - startPointer;
                // Dragging outward widens, whichever edge the panel sits on.
                last = startHeight + (_columnLeft ? pointer : -pointer);
                WidthDragged?.Invoke(last, false);
                return;
            }
            var downward = WindowY(startY + e.OffsetY) - startPointer;
            // The grip is on the row's top edge, so dragging up makes it taller. Dragging up 30 px
            // from 152 asks for 182.
            last = startHeight - downward;
            HeightDragged?.Invoke(last, false);
        };
        drag.OnDragEnd += (_, _) =>
        {
            dragging = false;
            _grip.RemoveCssClass("rs-hot");
            // A click with no motion commits the starting size unchanged.
            if (widthDrag) WidthDragged?.Invoke(last, true);
            else HeightDragged?.Invoke(last, true);
        };
        _grip.AddController(drag);
        var double_ = GestureClick.New();
        double_.OnPressed += (g, e) =>
        {
            if (e.NPress != 2) return;
            // Claimed, so the second press is taken as the reset rather than passed on.
            g.SetState(EventSequenceState.Claimed);
            if (_column) WidthDragged?.Invoke(DockLayout.DefaultStripWidth, true);
            else HeightDragged?.Invoke(ThumbnailSizes.DefaultStrip, true);
        };
        _grip.AddController(double_);
        _overlay.AddOverlay(_grip);
    }

    /// <summary>The pointer x in window coordinates, unchanged without one.</summary>
    double WindowX(double x)
    {
        // Before the grip has a window, the point is used as it stands.
        if (_grip.GetAncestor(Window.GetGType()) is not Widget window) return x;
        var point = Graphene.Point.Alloc();
        point.Init((float)x, 0);
        return _grip.ComputePoint(window, point, out var mapped) ? mapped.X : x;
    }

    double WindowY(double y)
    {
        if (_grip.GetAncestor(Window.GetGType()) is not Widget window) return y;
        var point = Graphene.Point.Alloc();
        point.Init(0, (float)y);
        return _grip.ComputePoint(window, point, out var mapped) ? mapped.Y : y;
    }

    public void Show(bool show, bool animate)
    {
        // The reveal is instant when animation is not asked for or is turned off.
        _revealer.SetTransitionDuration((uint)(animate && Chrome.AnimationsEnabled ? 140 : 0));
        _revealer.SetRevealChild(show);
        // Back to the default duration for the next change.
        _revealer.SetTransitionDuration(140);
        if (show) QueueScroll();
    }

    /// <summary>Resize the thumbnails and their row. Called while dragging
    /// the grip, so it only moves what it has to.</summary>
    public void SetPaper(double paper)
    {
        // Clamped to 72 to 320 px and rounded, so drag updates that differ by a fraction of a
        // pixel do nothing. For example, 150.4 becomes 150.
        paper = Math.Round(Math.Clamp(paper, 72, 320));
        if (paper == _paper) return;
        _paper = paper;
        // The paper is still stored, ready for when the strip returns to the bottom.
        if (_column) return; // A column sizes by its width instead.
        _scroll.SetSizeRequest(-1, (int)RowHeight);
        _tiles = LayTiles();
        // The same tile count lets the existing widgets move; any other count needs new ones.
        if (_tileWidgets.Count == _tiles.Count) Relayout();
        else Rebuild();
        UpdateClasses();
        QueueScroll();
    }

    public void SetSheets(IReadOnlyList<StripSheet> sheets)
    {
        if (sheets.SequenceEqual(_sheets)) return;
        // Same count and shapes keep the tiles laid out; only their
        // contents are refilled.
        var sameShape = sheets.Count == _sheets.Count
            && sheets.Select(s => s.Aspect).SequenceEqual(_sheets.Select(s => s.Aspect));
        // Titles move the thumbnail and its labels, so gaining or losing the first title means a
        // new layout.
        var titled = sheets.Any(s => s.Title.Length > 0);
        _sheets = sheets;
        if (!sameShape || titled != _hasTitles)
        {
            _hasTitles = titled;
            _tiles = LayTiles();
            Rebuild();
        }
        else for (var i = 0; i < _tileWidgets.Count; i++) Fill(_tileWidgets[i], sheets[i]);
        // A hover on a tile that no longer exists is dropped.
        if (_hover >= sheets.Count) _hover = -1;
        UpdateClasses();
    }

    public void SetCurrent(int index)
    {
        if (index == _current) return;
        var old = _current;
        _current = index;
        UpdateClasses();
        // The accessible label says whether a tile is current, so both
        // tiles whose status changed are relabelled.
        RelabelTiles(old, index);
        QueueScroll();
    }

    /// <summary>The widget that receives arrows and Return: the strip itself.</summary>
    public Widget FocusWidget => _fixed;

    void LabelTile(Tile tile, StripSheet sheet) =>
        A11y.Label(tile.Cell, AccessibleText.Tile(sheet, sheet.Index == _current),
                   AccessibleText.TileHelp(sheet, _sheets.Count));

    /// <summary>Re-read the accessible labels of the tiles for the given sheets.</summary>
    void RelabelTiles(params int[] indexes)
    {
        foreach (var t in _tileWidgets)
            if (indexes.Contains(t.Place.Index)
                && _sheets.FirstOrDefault(s => s.Index == t.Place.Index) is { } sheet)
                LabelTile(t, sheet);
    }


    /// <summary>Show a sheet's thumbnail, or hold it until its tile exists.</summary>
    public void SetThumbnail(int index, Pixbuf pixels)
    {
        if (FilmstripLayout.Find(_tiles, index) is not { } place)
        {
            // A later thumbnail for the same sheet replaces the held one.
            _pending[index] = pixels;
            return;
        }
        _pending.Remove(index);
        var fitted = Fit(pixels, place);
        // Storing one thumbnail can push others out of the byte budget, counted outward from the
        // sheet the strip is pivoting at. Their textures go too.
        foreach (var dropped in _scaled.Set(index, fitted, Near(), ThumbnailSizes.BudgetBytes)) DropTexture(dropped);
        // The store may decline this one as well. Names mode keeps the pixels but never paints
        // them.
        if (!_scaled.Has(index) || _namesOnly) return;
        var texture = Texture.NewForPixbuf(fitted);
        _textures[index] = texture;
        foreach (var t in _tileWidgets)
            if (t.Place.Index == index) t.Thumb.SetPaintable(texture);
    }

    /// <summary>The thumbnail is drawn at its displayed size, in physical
    /// pixels, so it stays sharp instead of being scaled from full size.</summary>
    Pixbuf Fit(Pixbuf pixels, StripTile place)
    {
        var scale = Math.Max(1, _fixed.GetScaleFactor());
        var width = pixels.GetWidth();
        var height = pixels.GetHeight();
        var (_, _, outWidth, outHeight) = FilmstripLayout.FitPixels(
            (int)Math.Round((_column ? _colPaper : place.ThumbWidth)) * scale,
            (int)Math.Round(_column ? place.ThumbWidth : _paper) * scale,
            width, height, upscale: true);
        return outWidth == width && outHeight == height
            ? pixels : pixels.ScaleSimple(outWidth, outHeight, InterpType.Hyper) ?? pixels;
    }

    /// <summary>The sheet the strip is pivoting at: the middle of what shows,
    /// or the current sheet until there is a viewport to see.</summary>
    int Near()
    {
        IReadOnlyList<int> visible = VisibleSheets();
        // Before any viewport exists, the pivot is the current sheet, or the first sheet when none
        // is current.
        return visible.Count > 0 ? visible[visible.Count / 2] : Math.Max(0, _current);
    }

    /// <summary>Drop a sheet's texture and clear it from its tile.</summary>
    void DropTexture(int index)
    {
        _textures.Remove(index);
        foreach (var t in _tileWidgets)
            if (t.Place.Index == index) t.Thumb.SetPaintable(null);
    }

    public void ClearThumbnails()
    {
        _pending.Clear();
        _scaled.Clear();
        _textures.Clear();
        foreach (var t in _tileWidgets) t.Thumb.SetPaintable(null);
    }

    /// <summary>
    /// Re-key cached thumbnails after the sheet list changes shape.
    /// Entries whose sheet kept its place are carried over;
    /// the rest are dropped, as are any pending ones.
    /// <paramref name="kept"/> pairs old index with new index.
    /// </summary>
    public void RemapThumbnails(IEnumerable<(int Old, int New)> kept)
    {
        // Indexed by old index, with null for a sheet that was dropped. For example, kept pairs
        // (0,0) and (3,1) give [0, null, null, 1].
        var mapping = new List<int?>();
        foreach (var (oldIndex, newIndex) in kept)
        {
            while (mapping.Count <= oldIndex) mapping.Add(null);
            mapping[oldIndex] = newIndex;
        }
        _scaled.Remap(mapping, new HashSet<int>());
        // Held thumbnails are keyed by old indexes, so none of them can be placed any more.
        _pending.Clear();
        _textures.Clear();
        foreach (var t in _tileWidgets)
        {
            // Textures are rebuilt only for tiles that exist; every other tile's picture is
            // cleared.
            if (_scaled.Get(t.Place.Index) is { } pixels) _textures[t.Place.Index] = Texture.NewForPixbuf(pixels);
            t.Thumb.SetPaintable(_namesOnly ? null : _textures.GetValueOrDefault(t.Place.Index));
        }
    }

    void Rebuild()
    {
        foreach (var old in _tileWidgets)
        {
            A11y.Forget(old.Cell);
            foreach (var w in new Widget[] { old.Cell, old.Thumb, old.Label, old.Badge, old.Title }) _fixed.Remove(w);
        }
        _tileWidgets.Clear();
        // Tiles and sheets are paired by position, so only as many tiles are built as both lists
        // have.
        for (var i = 0; i < _tiles.Count && i < _sheets.Count; i++)
        {
            var place = _tiles[i];
            var cell = Box.New(Orientation.Horizontal, 0);
            A11y.Role(cell, AccessibleRole.Button);
            cell.AddCssClass("rs-strip-tile");
            _fixed.Put(cell, place.X, 2);
            var thumb = Picture.New();
            A11y.Role(thumb, AccessibleRole.Presentation);
            thumb.AddCssClass(_namesOnly ? "rs-strip-card" : "rs-strip-thumb");
            thumb.SetCanShrink(true);
            thumb.SetContentFit(ContentFit.Contain);
            thumb.SetCanTarget(false);
            thumb.SetOverflow(Overflow.Hidden);
            if (!_namesOnly && _textures.TryGetValue(place.Index, out var tex)) thumb.SetPaintable(tex);
            _fixed.Put(thumb, place.X, 0);
            var label = Label.New("");
            A11y.Role(label, AccessibleRole.Presentation);
            label.AddCssClass("rs-strip-label");
            label.SetEllipsize(EllipsizeMode.End);
            label.SetSingleLineMode(true);
            label.SetXalign(_namesOnly ? 0 : 0.5f);
            if (_namesOnly) label.AddCssClass("rs-in-card");
            label.SetCanTarget(false);
            _fixed.Put(label, place.X, 0);
            var title = Label.New("");
            A11y.Role(title, AccessibleRole.Presentation);
            title.AddCssClass("rs-strip-title");
            title.SetEllipsize(EllipsizeMode.End);
            title.SetSingleLineMode(true);
            title.SetXalign(_namesOnly ? 0 : 0.5f);
            title.SetCanTarget(false);
            title.SetVisible(false);
            _fixed.Put(title, place.X, 0);
            var badge = Label.New("");
            A11y.Role(badge, AccessibleRole.Presentation);
            badge.AddCssClass("rs-strip-badge");
            badge.SetCanTarget(false);
            _fixed.Put(badge, place.X, 0);
            _tileWidgets.Add(new Tile(cell, thumb, label, badge, place, title));
        }
        // Relayout runs before Fill because Fill places badges and name cards from each tile's
        // Place.
        Relayout();
        for (var i = 0; i < _tileWidgets.Count; i++) Fill(_tileWidgets[i], _sheets[i]);
        // A copy, because SetThumbnail removes entries from the held thumbnails as it goes.
        foreach (var (index, pixels) in _pending.ToList())
            if (FilmstripLayout.Find(_tiles, index) is not null) SetThumbnail(index, pixels);
    }

    void Relayout()
    {
        if (_namesOnly) { RelayoutNames(); return; }
        if (_column) { RelayoutColumn(); return; }
        var top = StripGeometry.PaperTop(_paper, _hasTitles, _fixed.GetScaleFactor());
        // Cells sit 2 px down and are 4 px shorter than the row, which leaves 2 px above and
        // below.
        var tileH = (int)RowHeight - 4;
        for (var i = 0; i < _tileWidgets.Count && i < _tiles.Count; i++)
        {
            var tile = _tiles[i];
            // Place is replaced through a copy of the record. Later hit tests and badge placement
            // read it from here.
            _tileWidgets[i] = _tileWidgets[i] with { Place = tile };
            var t = _tileWidgets[i];
            t.Cell.SetSizeRequest((int)tile.Width, tileH);
            _fixed.Move(t.Cell, tile.X, 2);
            t.Thumb.SetSizeRequest((int)tile.ThumbWidth, (int)_paper);
            _fixed.Move(t.Thumb, tile.X + (tile.Width - tile.ThumbWidth) / 2, top);
            t.Label.SetSizeRequest((int)tile.Width - 4, -1);
            // The name sits 2 px lower when there is no title line under it.
            PutOnBaseline(t.Label, tile.X + 2, top + _paper + (_hasTitles ? 11 : 13));
            t.Title.SetSizeRequest((int)tile.Width - 4, -1);
            PutOnBaseline(t.Title, tile.X + 2, top + _paper + 21);
            PlaceBadge(t, top);
        }
        // The strip's size request is what gives the scroller its extent.
        _fixed.SetSizeRequest((int)Math.Ceiling(FilmstripLayout.ContentWidth(_tiles)), (int)RowHeight);
    }

    /// <summary>Name cards: side by side along the row, or one per row down
    /// the panel.</summary>
    void RelayoutNames()
    {
        var cardTop = NameCardTop;
        for (var i = 0; i < _tileWidgets.Count && i < _tiles.Count; i++)
        {
            _tileWidgets[i] = _tileWidgets[i] with { Place = _tiles[i] };
            PlaceNameTile(_tileWidgets[i], cardTop);
        }
        if (_column) _fixed.SetSizeRequest((int)ColumnContentWidth, (int)Math.Ceiling(FilmstripLayout.ContentWidth(_tiles)));
        else _fixed.SetSizeRequest((int)Math.Ceiling(FilmstripLayout.ContentWidth(_tiles)), (int)RowHeight);
    }

    double NameCardTop => SheetsStrip.CardTop(RowHeight + 1, Math.Max(1, _fixed.GetScaleFactor())) - 1;

    void PlaceNameTile(Tile t, double cardTop)
    {
        var place = t.Place;
        var width = ColumnContentWidth;
        var (cardX, cardY, thumbWidth) = NameCard(place, cardTop, width);
        if (_column)
        {
            t.Cell.SetSizeRequest((int)(width - 4), (int)place.Width);
            _fixed.Move(t.Cell, 2, place.X);
        }
        else
        {
            t.Cell.SetSizeRequest((int)place.Width, (int)RowHeight - 4);
            _fixed.Move(t.Cell, place.X, 2);
        }
        t.Thumb.SetSizeRequest((int)thumbWidth, 34);
        _fixed.Move(t.Thumb, cardX, cardY);
        // The labels leave room for the badge.
        var labelWidth = Math.Max(10, thumbWidth - 16 - BadgeRoom(t));
        // The name's baseline depends on whether a title shows, so Fill must set the title's
        // visibility before placing the card.
        var shows = t.Title.GetVisible();
        t.Label.SetSizeRequest((int)labelWidth, -1);
        PutOnBaseline(t.Label, cardX + 8, cardY + SheetsStrip.CardLabelBaseline(shows));
        t.Title.SetSizeRequest((int)labelWidth, -1);
        PutOnBaseline(t.Title, cardX + 8, cardY + SheetsStrip.CardTitleBaseline);
        PlaceBadge(t, cardTop);
    }

    /// <summary>Set a label so its own text sits on the given line, whatever
    /// font it has.</summary>
    void PutOnBaseline(Label label, double x, double baseline)
    {
        label.SetYalign(0);
        // Pango reports the baseline in units of 1/1024 px. With the label top-aligned, this puts
        // its text baseline on the given line, rounded to a whole pixel.
        _fixed.Move(label, x, Math.Round(baseline - label.GetLayout().GetBaseline() / 1024d));
    }

    /// <summary>The name card's x, y and width within one tile: the strip
    /// row keeps the classic insets, the column's reach the panel's edges.</summary>
    (double X, double Y, double Width) NameCard(StripTile place, double cardTop, double columnWidth) =>
        !_column ? (place.X + 6, cardTop, place.ThumbWidth)
            : (8, place.X + 6, Math.Max(40, columnWidth - 16));

    /// <summary>The width the name must leave for the tile's badge, and
    /// nothing without one.</summary>
    static double BadgeRoom(Tile tile)
    {
        if (!tile.Badge.GetVisible()) return 0;
        tile.Badge.Measure(Orientation.Horizontal, -1, out var min, out _, out _, out _);
        // The badge's width (at least 14), plus one. For example, a badge measuring 20 leaves 21.
        return Math.Max(min, 14) + 4 - 8d + 5;
    }

    double ColumnContentWidth => _colWidth - 1;

    /// <summary>A lane's left edge in the column.</summary>
    double ColumnLaneLeft(int lane) => DockLayout.PaperLeft(ColumnContentWidth,
        (int)_colPaper, 96d * Math.Max(1, _fixed.GetScaleFactor()), _lanes, lane);

    void RelayoutColumn()
    {
        var width = ColumnContentWidth;
        for (var i = 0; i < _tileWidgets.Count && i < _tiles.Count; i++)
        {
            var place = _tiles[i];
            _tileWidgets[i] = _tileWidgets[i] with { Place = place };
            var t = _tileWidgets[i];
            var paperLeft = ColumnLaneLeft(place.Lane);
            // With several lanes, each card hugs its paper with 4 px on either side. A single lane
            // spans the panel less 2 px at each edge.
            var x = _lanes > 1 ? paperLeft - 4 : 2;
            var cardWidth = _lanes > 1 ? _colPaper + 8 : width - 4;
            t.Cell.SetSizeRequest((int)cardWidth, (int)place.Width);
            _fixed.Move(t.Cell, x, place.X);
            // In a column, the tile's X is its offset down the panel.
            var top = place.X + 6;
            t.Thumb.SetSizeRequest((int)_colPaper, (int)place.ThumbWidth);
            // The thumbnail sits in its card with the label below it.
            _fixed.Move(t.Thumb, paperLeft, top);
            t.Label.SetSizeRequest((int)cardWidth, -1);
            PutOnBaseline(t.Label, x, top + place.ThumbWidth + (_hasTitles ? 11 : 13));
            t.Title.SetSizeRequest((int)cardWidth, -1);
            PutOnBaseline(t.Title, x, top + place.ThumbWidth + 21);
            PlaceBadge(t, top);
        }
        _fixed.SetSizeRequest((int)width, (int)Math.Ceiling(FilmstripLayout.ContentWidth(_tiles)));
    }

    /// <summary>Dock the strip on one side of the window at a total width,
    /// or give it back the bottom.</summary>
    public void SetColumn(PanelSide? side, double width)
    {
        var column = side.HasValue;
        var left = side == PanelSide.Left;
        var (lanes, colPaper) = DockLayout.ColumnGrid(width);
        var colWidth = DockLayout.StoredWidth(width);
        // A bottom strip ignores the width, so only switching to a column changes it. A column
        // also reconsiders its side and geometry.
        if (column == _column && (!column || (left == _columnLeft && colPaper == _colPaper
            && lanes == _lanes && colWidth == _colWidth))) return;
        var placeChanged = column != _column || (column && left != _columnLeft);
        _column = column;
        _columnLeft = left;
        _colPaper = colPaper;
        _colWidth = colWidth;
        _lanes = lanes;
        // All three classes are cleared before the ones for the new place are added, so no stale
        // side class is left behind.
        foreach (var css in new[] { "rs-column", "rs-column-left", "rs-column-right" })
        {
            _scroll.RemoveCssClass(css);
            _grip.RemoveCssClass(css);
        }
        if (column)
        {
            foreach (var css in new[] { "rs-column", left ? "rs-column-left" : "rs-column-right" })
            {
                _scroll.AddCssClass(css);
                _grip.AddCssClass(css);
            }
            // Tiles stack down the panel; the panel scrolls, not the tiles.
            _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
            _scroll.SetSizeRequest(colWidth, -1);
            _grip.SetSizeRequest(7, -1);
            _grip.SetValign(Align.Fill);
            // The grip sits on the panel's inner edge, next to the window content.
            _grip.SetHalign(left ? Align.End : Align.Start);
            _grip.SetCursorFromName("ew-resize");
            A11y.Label(_grip, DockLayout.WidthGripName, "Drag to make the thumbnails bigger or smaller; double-click for the default");
            _revealer.SetTransitionType(left ? RevealerTransitionType.SlideRight : RevealerTransitionType.SlideLeft);
        }
        else
        {
            _scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
            _scroll.SetSizeRequest(-1, (int)RowHeight);
            _grip.SetSizeRequest(-1, 7);
            _grip.SetValign(Align.Start);
            _grip.SetHalign(Align.Fill);
            _grip.SetCursorFromName("ns-resize");
            A11y.Label(_grip, DockLayout.HeightGripName, "Drag to make the thumbnails bigger or smaller; double-click for the default");
            _revealer.SetTransitionType(RevealerTransitionType.SlideUp);
        }
        A11y.Label(_fixed, "Sheets strip", DockLayout.StripHelp(column));
        // A names-only row has a fixed height, so there is nothing for the grip to resize. A
        // column still resizes by width.
        _grip.SetVisible(column || !_namesOnly);
        _tiles = LayTiles();
        // A bottom to side switch changes every tile's size: rebuild rather
        // than relayout. A resize as you drag keeps the tiles.
        if (placeChanged || _tileWidgets.Count != _tiles.Count) Rebuild();
        else Relayout();
        UpdateClasses();
        QueueScroll();
    }

    void PlaceBadge(Tile tile, double top)
    {
        // A hidden badge is skipped. Fill places it once it has text.
        if (!tile.Badge.GetVisible()) return;
        tile.Badge.Measure(Orientation.Horizontal, -1, out var min, out _, out _, out _);
        var width = Math.Max(min, 14);
        var place = tile.Place;
        if (_namesOnly)
        {
            // On the name card's corner, outside the name's own band.
            var (cardX, cardY, thumbWidth) = NameCard(place, top, ColumnContentWidth);
            _fixed.Move(tile.Badge, cardX + thumbWidth - 5 - width, cardY + 10.5);
            return;
        }
        if (_column)
        {
            // Inside the thumbnail's top right corner.
            _fixed.Move(tile.Badge, ColumnLaneLeft(place.Lane) + _colPaper - 4 - width, place.X + 6 + 4);
            return;
        }
        // The right edge of the thumbnail, which is centred in its tile; the badge sits 4 px in
        // from it.
        var right = place.X + (place.Width - place.ThumbWidth) / 2 + place.ThumbWidth;
        _fixed.Move(tile.Badge, right - 4 - width, top + 4);
    }

    void Fill(Tile tile, StripSheet sheet)
    {
        tile.Label.SetLabel(sheet.Label);
        tile.Title.SetLabel(sheet.Title);
        tile.Title.SetVisible(sheet.Title.Length > 0);
        tile.Cell.SetTooltipText(FilmstripLayout.Tooltip(sheet));
        LabelTile(tile, sheet);
        var badge = FilmstripLayout.Badge(sheet.Count);
        tile.Badge.SetLabel(badge);
        tile.Badge.SetVisible(badge.Length > 0);
        // In names mode the whole card is placed again, because the name's width follows the badge
        // just set.
        if (_namesOnly) PlaceNameTile(tile, NameCardTop);
        else PlaceBadge(tile, StripGeometry.PaperTop(_paper, _hasTitles, _fixed.GetScaleFactor()));
    }

    void UpdateClasses()
    {
        foreach (var t in _tileWidgets)
        {
            var current = t.Place.Index == _current;
            var hover = t.Place.Index == _hover;
            foreach (var w in new Widget[] { t.Cell, t.Thumb, t.Label })
            {
                if (current) w.AddCssClass("rs-current");
                else w.RemoveCssClass("rs-current");
            }
            // The selection shows on the cell alone; the current mark goes on the cell, picture
            // and name.
            if (SheetSelection.Marked(t.Place.Index, _selected, _current)) t.Cell.AddCssClass("rs-selected");
            else t.Cell.RemoveCssClass("rs-selected");
            foreach (var w in new Widget[] { t.Thumb, t.Badge })
            {
                if (hover) w.AddCssClass("rs-hover");
                else w.RemoveCssClass("rs-hover");
            }
        }
    }

    void SetHover(int index)
    {
        if (index == _hover) return;
        _hover = index;
        UpdateClasses();
    }

    void Select(int index)
    {
        // Choosing the current sheet again raises nothing.
        if (index == _current) return;
        var old = _current;
        _current = index;
        UpdateClasses();
        RelabelTiles(old, index);
        // A smaller margin than SetCurrent's default, since the click was on a tile already in
        // view.
        QueueScroll(40);
        SheetChosen?.Invoke(index);
    }

    /// <summary>Scroll the current tile fully into view, from idle time:
    /// after a layout pass has sized the strip.</summary>
    void QueueScroll(int margin = 80)
    {
        // Keep the largest margin asked for until the scroll runs. For example, a Select asking
        // for 40 while a SetCurrent's 80 is pending still scrolls with 80.
        _scrollMargin = Math.Max(_scrollMargin, margin);
        if (_scrollQueued) return;
        _scrollQueued = true;
        // Priority 200 is below GTK's resize and redraw priorities, so this runs after the strip
        // has been laid out at its new size.
        GLib.Functions.IdleAdd(200, () =>
        {
            _scrollQueued = false;
            var adj = Adj;
            var viewport = adj.GetPageSize();
            // With no viewport yet, the owed margin is left in place on purpose: the adjustment
            // handlers see it is still set and queue this scroll again once a page size arrives.
            if (viewport <= 0 || _scrollMargin < 0) return false;
            var margin = _scrollMargin;
            // Minus one marks that no scroll is owed, which stops those handlers from queueing
            // again.
            _scrollMargin = -1;
            if (FilmstripLayout.Find(_tiles, _current) is { } place)
                adj.SetValue(FilmstripLayout.ScrollToShow(place, adj.GetValue(), viewport,
                    FilmstripLayout.ContentWidth(_tiles), margin));
            return false;
        });
    }

    bool OnKey(EventControllerKey _, EventControllerKey.KeyPressedSignalArgs args)
    {
        // Only Alt and Control are checked here, so Ctrl+Shift also steps.
        var state = args.State & (ModifierType.AltMask | ModifierType.ControlMask);
        if (state == ModifierType.ControlMask
            && ThumbnailKeys.Step(args.Keyval) is { } step) { StepRequested?.Invoke(step); return true; }
        var shift = (args.State & (ModifierType.ShiftMask | ModifierType.ControlMask | ModifierType.AltMask))
            == ModifierType.ShiftMask;
        // The Menu key, or Shift+F10, opens the current tile's menu just inside its bottom edge.
        // The key is swallowed even when there is no current tile.
        if (args.Keyval == Keyvals.Menu || (args.Keyval == Keyvals.F10 && shift))
        {
            if (FilmstripLayout.Find(_tiles, _current) is { } current)
            {
                if (_column) TileMenuRequested?.Invoke(_current, ColumnContentWidth / 2, current.X + current.Width - 8);
                else TileMenuRequested?.Invoke(_current, current.X + current.Width / 2, RowHeight - 8);
            }
            return true;
        }
        if (SheetKeys.Name(args.Keyval) is { } selectionName)
        {
            var selectionKey = SheetSelection.Key(selectionName, (args.State & ModifierType.ControlMask) != 0,
                (args.State & ModifierType.ShiftMask) != 0, (args.State & ModifierType.AltMask) != 0, false, _column);
            // Collapse during a tile drag cancels the drag instead of changing the selection.
            if (selectionKey == SheetSelectionKey.Collapse && _tileDrag is not null) { CancelTileDrag(); return true; }
            if (selectionKey != SheetSelectionKey.None) { SelectionKeyPressed?.Invoke(selectionKey); return true; }
        }
        // Any modified key left unhandled goes back to the window.
        if ((args.State & (ModifierType.ShiftMask | ModifierType.AltMask | ModifierType.ControlMask)) != 0) return false;
        var direction = args.Keyval switch
        {
            Keyvals.Left or Keyvals.KP_Left => (StripKey?)StripKey.Left,
            Keyvals.Right or Keyvals.KP_Right => StripKey.Right,
            Keyvals.Home or Keyvals.KP_Home => StripKey.Home,
            Keyvals.End or Keyvals.KP_End => StripKey.End,
            Keyvals.Up or Keyvals.KP_Up when _column => StripKey.Left,
            Keyvals.Down or Keyvals.KP_Down when _column => StripKey.Right,
            _ => null
        };
        if (direction is not { } d) return false;
        if (FilmstripLayout.Step(_tiles, _current, d) is { } i) Choose(i);
        return true; // Swallow arrows at the ends instead of scrolling away.
    }

    /// <summary>Scroll the whole strip one wheel click's worth and swallow
    /// the event, so it never reaches the image beneath the strip. A row
    /// strip scrolls sideways; a column strip leaves the wheel to its own
    /// scroller.</summary>
    bool OnWheel(EventControllerScroll controller, EventControllerScroll.ScrollSignalArgs e)
    {
        if (_column) return false;
        var adj = Adj;
        // A wheel notch moves 60 px; a smooth scroll already reports pixels.
        var pixels = controller.GetUnit() == ScrollUnit.Wheel ? e.Dy * 60 : e.Dy;
        adj.SetValue(Math.Clamp(adj.GetValue() + pixels, adj.GetLower(), Math.Max(adj.GetLower(), adj.GetUpper() - adj.GetPageSize())));
        return true;
    }

    sealed record Tile(Box Cell, Picture Thumb, Label Label, Label Badge, StripTile Place, Label Title);

    static class Keyvals
    {
        public const uint Menu = 0xFF67, F10 = 0xFFC7,
            Home = 0xFF50, Left = 0xFF51, Up = 0xFF52, Right = 0xFF53, Down = 0xFF54, End = 0xFF57,
            KP_Home = 0xFF95, KP_Left = 0xFF96, KP_Up = 0xFF97, KP_Right = 0xFF98, KP_Down = 0xFF99, KP_End = 0xFF9C;
    }

    readonly Revealer _revealer = Revealer.New();
    readonly Overlay _overlay = Overlay.New();
    readonly ScrolledWindow _scroll = ScrolledWindow.New();
    readonly Fixed _fixed = Fixed.New();
    readonly Box _grip = Box.New(Orientation.Horizontal, 0);
    readonly List<Tile> _tileWidgets = [];
    IReadOnlyList<StripSheet> _sheets = [];
    IReadOnlyList<StripTile> _tiles = [];
    double _paper = ThumbnailSizes.Paper(AppSettings.FilmstripHeight);
    readonly Dictionary<int, Pixbuf> _pending = [];
    readonly ScaledThumbnails _scaled = new();
    readonly Dictionary<int, Texture> _textures = [];
    int _current = -1;
    int _hover = -1;
    bool _hasTitles; // Shape memo so SetSheets can relabel instead of relaying out.
    bool _scrollQueued;
    int _scrollMargin = -1;
    bool _column; // Stacked in a side panel instead of along the bottom.
    bool _columnLeft; // On which side; fixes the slide direction.
    // A column's geometry, carried whole so every layout pass is pure.
    double _colPaper = DockLayout.Paper(AppSettings.FilmstripWidth);
    double _colWidth = DockLayout.StoredWidth(AppSettings.FilmstripWidth);
    int _lanes = DockLayout.ColumnGrid(AppSettings.FilmstripWidth).Lanes;
    IReadOnlySet<int> _selected = new HashSet<int>();
    int _pressTile = -1;
    bool _pressDeferred;
    IReadOnlyList<int>? _tileDrag;
    int _dropSlot = -1;
    readonly Box _dropMark = Box.New(Orientation.Vertical, 0);
    bool _namesOnly = AppSettings.NamesOnlyStrip;

    public Filmstrip()
    {
        SheetsCss.Ensure();
        _revealer.SetTransitionType(RevealerTransitionType.SlideUp);
        _revealer.SetTransitionDuration(140);
        _revealer.SetRevealChild(false);
        _revealer.SetChild(_overlay);
        _scroll.AddCssClass("rs-strip");
        _scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        _scroll.SetOverlayScrolling(true);
        // Fixed at the row's height: longest title in or out, the strip does
        // not jump as you page through the sheets.
        _scroll.SetSizeRequest(-1, (int)RowHeight);
        _overlay.SetChild(_scroll);
        BuildGrip();
        _grip.SetVisible(!_namesOnly);
        var viewport = Viewport.New(null, null);
        viewport.SetScrollToFocus(false); // Focus never scrolls the strip.
        viewport.SetChild(_fixed);
        _scroll.SetChild(viewport);
        _fixed.AddCssClass("rs-strip-tiles");
        _fixed.SetFocusable(true);
        A11y.Role(_fixed, AccessibleRole.List);
        A11y.Label(_fixed, "Sheets strip", DockLayout.StripHelp(false));
        var click = GestureClick.New();
        click.OnPressed += (g, e) =>
        {
            // Focus is grabbed even on the background, so the keys act after any click.
            _fixed.GrabFocus();
            if (TileAt(e.X, e.Y) is not { } i) return;
            var state = g.GetCurrentEventState();
            var control = (state & Gdk.ModifierType.ControlMask) != 0;
            var shift = (state & Gdk.ModifierType.ShiftMask) != 0;
            g.SetState(EventSequenceState.Claimed);
            // Modifier clicks go straight to the owner and never start a drag.
            if (control || shift) { _pressTile = -1; TileClicked?.Invoke(i, control, shift); return; }
            _pressTile = i;
            // Any stale drag left from an earlier press is cleared.
            _tileDrag = null;
            _pressDeferred = _selected.Count > 1 && _selected.Contains(i);
            if (!_pressDeferred) Choose(i);
        };
        _fixed.AddController(click);
        BuildSelectionGestures(click);
        var menu = GestureClick.New();
        menu.SetButton(3);
        menu.OnPressed += (g, e) =>
        {
            // The empty strip has a menu of its own.
            if (TileAt(e.X, e.Y) is not { } i)
            {
                g.SetState(EventSequenceState.Claimed);
                BackgroundMenuRequested?.Invoke(e.X, e.Y);
                return;
            }
            g.SetState(EventSequenceState.Claimed);
            _fixed.GrabFocus();
            TileMenuRequested?.Invoke(i, e.X, e.Y);
        };
        _fixed.AddController(menu);
        var motion = EventControllerMotion.New();
        motion.OnMotion += (_, e) => SetHover(TileAt(e.X, e.Y) ?? -1);
        motion.OnLeave += (_, _) => SetHover(-1);
        _fixed.AddController(motion);
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += OnKey;
        _fixed.AddController(keys);
        var wheel = EventControllerScroll.New(EventControllerScrollFlags.Vertical);
        wheel.SetPropagationPhase(PropagationPhase.Capture); // The strip's own scroller wins.
        wheel.OnScroll += OnWheel;
        _scroll.AddController(wheel);
        // A page size or extent change re-runs any scroll still owed. This adjustment serves the
        // row.
        _scroll.GetHadjustment()!.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() is "page-size" or "upper" && _scrollMargin >= 0) QueueScroll(_scrollMargin);
            if (e.Pspec.GetName() == "page-size") NotifyVisible();
        };
        _scroll.GetHadjustment()!.OnValueChanged += (_, _) => NotifyVisible();
        _scroll.GetVadjustment()!.OnNotify += (_, e) =>
        {
            // The vertical adjustment only matters in a column.
            if (!_column) return;
            if (e.Pspec.GetName() is "page-size" or "upper" && _scrollMargin >= 0) QueueScroll(_scrollMargin);
            if (e.Pspec.GetName() == "page-size") NotifyVisible();
        };
        _scroll.GetVadjustment()!.OnValueChanged += (_, _) => { if (_column) NotifyVisible(); };
    }

    /// <summary>The strip scrolled or resized: the tiles showing now.</summary>
    public event Action<IReadOnlyList<int>>? VisibleSheetsChanged;

    /// <summary>The sheets in view right now: the scroll's viewport across
    /// whichever direction the strip runs in, none before any viewport
    /// exists (first show, before layout).</summary>
    public IReadOnlyList<int> VisibleSheets()
    {
        var adj = Adj;
        var viewport = adj.GetPageSize();
        return viewport <= 0 ? [] : FilmstripLayout.VisibleSheets(_tiles, adj.GetValue(), viewport);
    }

    void NotifyVisible()
    {
        var visible = VisibleSheets();
        if (visible.Count == 0) return; // No viewport yet; the first real scroll reports.
        VisibleSheetsChanged?.Invoke(visible);
        // Sheets now in view whose stored thumbnails were evicted are asked for again.
        var evicted = _scaled.TakeEvicted(visible);
        if (evicted.Count > 0) NeedThumbnails?.Invoke(evicted);
    }
}
