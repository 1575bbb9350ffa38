/*
 * Collects overlay sources, an alignment mode and an output choice into an OverlayModel, then
 * returns the result through a task. AskAsync builds and presents the dialog and returns the task
 * that the close handler completes with the stored choice, or null when the dialog closed without
 * accepting. Each selection change updates the model, refreshes the alignment controls and
 * restarts a debounce timer whose run asks the host for a preview. A generation counter drops
 * preview answers that arrive after a newer run or after closing. Rows are rebuilt on idle, and
 * the _loading flag keeps programmatic selection changes from re-entering the handlers.
 */
using Adw;
using Gdk;
using GLib;
using Gtk;
using Pango;
using WebKit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Allelin;

/// <summary>
/// The Overlay Pages dialog.
/// Up to four sheets of this document or of other PDF files, each in its own
/// colour, aligned automatically, not at all, or by points picked on each.
/// A preview under the selections shows the result, and the dialog either
/// inserts it into the current document as a new sheet or saves it as a new file.
/// </summary>
internal sealed class OverlayPagesDialog
{
    private readonly OverlayHost _host;
    private readonly OverlayModel _model;
    private readonly UiTimer _timer;
    /// <summary>
    /// Counts preview runs: each run takes the next number and shows its answer only if that number
    /// is still current. Closing bumps it too, so a run still in flight at close is dropped.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while the code itself sets colour and dropdown values, so their notify handlers ignore
    /// those changes instead of treating them as user edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set once the dialog has closed; async continuations and idle callbacks check it before
    /// touching the model or the widgets.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Stays null unless AcceptAsync sets it just before closing, so Cancel or any other close
    /// reports null.
    /// </summary>
    private OverlayChoice? _choice;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Box _rows = Box.New(Orientation.Vertical, 6);
    private readonly Button _add = Button.NewWithLabel("+ Add Sheet");
    private readonly DropDown _align = DropDown.NewFromStrings(
        OverlayPages.Alignments.Select(a => a.Title).ToArray()
    );
    private readonly Button _pick = Button.NewWithLabel("Pick Points…");
    private readonly Label _pointsNote = Label.New("");
    private readonly CheckButton _insert = CheckButton.NewWithLabel("Insert as New Sheet");
    private readonly CheckButton _save = CheckButton.NewWithLabel("Save as PDF…");
    private readonly Picture _preview = Picture.New();
    private readonly Gtk.Spinner _spinner = Gtk.Spinner.New();
    private readonly Label _line = Label.New("");
    private readonly Button _ok = Button.NewWithLabel("Overlay");
    private readonly Button _cancel = Button.NewWithLabel("Cancel");
    private readonly TaskCompletionSource<OverlayChoice?> _done = new();
    /// <summary>
    /// Label of the latest successful preview, used for the suggested save file name; a failed
    /// preview clears it.
    /// </summary>
    private string _label = "";

    private OverlayPagesDialog(OverlayHost host, IReadOnlyList<OverlaySource> initial)
    {
        _host = host;
        _model = new OverlayModel(initial, host.Context.SheetCount);
        // The timer starts RunPreviewAsync once its interval passes without a restart; the
        // returned task is not awaited.
        _timer = new UiTimer(OverlayPages.PreviewDelay, () => RunPreviewAsync());
        Build();
        RebuildRows();
        UpdateAlignControls();
        // This handler is the only place the task completes. It marks the dialog finished, stops a
        // pending preview, invalidates a running one, releases the host and then hands over
        // _choice.
        _dialog.OnClosed += (_, _) =>
        {
            _finished = true;
            _timer.Stop();
            _generation++;
            _host.Release();
            _done.TrySetResult(_choice);
        };
        // The first preview uses a 30 ms delay rather than PreviewDelay, so the initial selection
        // shows almost at once.
        SchedulePreview(System.TimeSpan.FromMilliseconds(30));
    }

    /// <summary>The chosen sources and output, or <c>null</c> when cancelled.</summary>
    public static Task<OverlayChoice?> AskAsync(OverlayHost host, IReadOnlyList<OverlaySource> initial)
    {
        var dialog = new OverlayPagesDialog(host, initial);
        A11y.Present(dialog._dialog, host.Owner);
        dialog._ok.GrabFocus();
        return dialog._done.Task;
    }

    // MARK: Layout

    /// <summary>A caption and the controls that belong under it.</summary>
    private static Box Part(string caption, params Widget[] content)
    {
        FormStyle metrics = FormStyle.Sheet;
        var box = Box.New(Orientation.Vertical, metrics.CaptionSpacing);
        box.Append(DocToolsUi.Caption(caption));
        foreach (Widget widget in content)
        {
            box.Append(widget);
        }
        return box;
    }

    private void Build()
    {
        FormStyle m = FormStyle.Sheet;
        _add.SetHalign(Align.Start);
        _add.SetTooltipText("Add a sheet to the overlay (up to four)");
        A11y.Label(_add, "Add a sheet to the overlay (up to four)");
        // AddSource reports whether a source was added; only then are the rows rebuilt and the
        // preview rescheduled.
        _add.OnClicked += (_, _) =>
        {
            if (_model.AddSource())
            {
                SourcesChanged();
            }
        };
        A11y.Label(_align, "Alignment");
        _align.SetTooltipText("Automatic finds the offset between the sheets (plot shifts up to 48 pt); "
            + "None lays the top left corners together; Pick Points lines up points you click "
            + "on each sheet (two: move, turn and scale; three: also skew)");
        // Notify fires for every property change, so only a user change of the selected item leads
        // to AlignChosen.
        _align.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_loading)
            {
                AlignChosen();
            }
        };
        _pick.SetTooltipText("Pick matching points on each sheet");
        A11y.Label(_pick, "Pick matching points on each sheet");
        _pick.OnClicked += (_, _) => PickPointsAsync();
        _pointsNote.AddCssClass("rs-form-note");
        _pointsNote.SetXalign(0);
        _pointsNote.SetValign(Align.BaselineFill);
        Box alignRow = FormGrid.Line(m.SubGap, _align, _pick, _pointsNote);
        // Grouping makes the two check buttons behave as radio buttons, with Insert active at the
        // start.
        _save.SetGroup(_insert);
        _insert.SetActive(true);
        _insert.SetTooltipText("A new sheet right after the first sheet, named “Overlay of …”; "
            + "Edit ▸ Undo takes it out");
        // Only Insert's toggle is handled: because the buttons are grouped, choosing Save also
        // toggles Insert off, and the output follows Insert's state.
        _insert.OnToggled += (_, _) => _model.Output =
            _insert.GetActive() ? OverlayOutput.Insert : OverlayOutput.Save;
        Box outputRow = FormGrid.Line(m.PairGap, _insert, _save);
        _preview.SetContentFit(ContentFit.Contain);
        _preview.SetCanShrink(true);
        _preview.SetMarginTop(8);
        _preview.SetMarginBottom(8);
        _preview.SetMarginStart(8);
        _preview.SetMarginEnd(8);
        A11y.Label(_preview, "Preview of the overlay");
        _spinner.SetHalign(Align.Center);
        _spinner.SetValign(Align.Center);
        var frame = Gtk.Overlay.New();
        frame.SetChild(_preview);
        frame.AddOverlay(_spinner);
        frame.SetSizeRequest(-1, 250);
        frame.AddCssClass("card");
        frame.SetOverflow(Gtk.Overflow.Hidden);
        _line.SetXalign(0);
        _line.SetEllipsize(EllipsizeMode.Middle);
        _line.AddCssClass("rs-dim");
        _line.SetMarginTop(2);
        _ok.AddCssClass("suggested-action");
        _ok.OnClicked += (_, _) => AcceptAsync();
        // Closing without setting _choice makes the task complete with null.
        _cancel.OnClicked += (_, _) => _dialog.Close();
        Box buttons = FormGrid.ButtonRow(m, System.Array.Empty<Widget>(), _cancel, _ok);
        _rows.SetSpacing(m.RowSpacing);
        var sources = Box.New(Orientation.Vertical, m.RowSpacing);
        sources.Append(_rows);
        sources.Append(_add);
        var previewGroup = Box.New(Orientation.Vertical, 0);
        previewGroup.Append(frame);
        previewGroup.Append(_line);
        Box content = FormGrid.SheetContent(
            FormGrid.Head("Overlay Pages",
                "Draws the sheets on top of each other, each in its own colour. Ink that only "
                + "one sheet has keeps its colour; where the sheets agree the colours multiply to black."),
            Part("Sheets", sources),
            Part("Alignment", alignRow),
            Part("Output", outputRow),
            Part("Preview", previewGroup),
            buttons);
        _dialog.SetTitle("Overlay Pages");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(680);
        _dialog.SetFollowsContentSize(true);
        // The default widget lets Enter activate Overlay.
        _dialog.SetDefaultWidget(_ok);
    }

    // MARK: Rows

    private void ClearRows()
    {
        Widget? widget;
        // Takes children off the front one at a time until the box is empty.
        while ((widget = _rows.GetFirstChild()) != null)
        {
            _rows.Remove(widget);
        }
    }

    /// <summary>
    /// The source rows: colour, file and sheet, and a remove button. The file
    /// dropdown lists this document first, then the named files, and ends with
    /// Choose File…; choosing it opens the picker, and what it returns is
    /// counted before it is adopted.
    /// </summary>
    private void RebuildRows()
    {
        // _loading stays set for the whole rebuild, so the SetRgba and SetSelected calls below do
        // not fire the handlers.
        _loading = true;
        ClearRows();
        IReadOnlyList<string> others = _host.Context.Others;
        for (int i = 0; i < _model.Sources.Count; i++)
        {
            // The handlers below capture row. Capturing i instead would see its final value,
            // Sources.Count, in every row.
            int row = i;
            OverlaySource source = _model.Sources[i];
            Label number = SheetRows.MutedValue((i + 1).ToString(CultureInfo.InvariantCulture));
            number.SetWidthChars(1);
            var colour = SheetRows.Colour(ColorDialogButton.New(ColorDialog.New()));
            colour.SetRgba(MainWindow.Rgba(source.Color));
            colour.SetTooltipText(OverlayPages.ColorName(source.Color));
            A11y.Label(colour, OverlayPages.ColorLabel(i));
            colour.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() != "rgba" || _loading)
                {
                    return;
                }
                _model.SetColor(row, MainWindow.Hex(colour.GetRgba()));
                colour.SetTooltipText(OverlayPages.ColorName(_model.Sources[row].Color));
                SchedulePreview();
            };
            var file = DropDown.NewFromStrings(OverlayPages.FileItems(others).ToArray());
            // The tooltip shows the file's path, or this document's name when the row uses this
            // document (File is null).
            file.SetSelected((uint)OverlayPages.FileIndex(source.File, others));
            file.SetTooltipText(source.File ?? _host.Context.ThisName);
            A11y.Label(file, OverlayPages.FileLabel(i));
            file.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() == "selected" && !_loading)
                {
                    FileChosen(row, (int)file.GetSelected());
                }
            };
            // The sheet list depends on the row's file, so a file change rebuilds the rows while a
            // sheet change does not.
            IReadOnlyList<string> labels = _host.Context.SheetItems(source.File);
            var sheet = DropDown.NewFromStrings(labels.ToArray());
            // A page beyond the list leaves the dropdown at its default selection rather than
            // selecting an item that does not exist.
            if (source.Page < labels.Count)
            {
                sheet.SetSelected((uint)source.Page);
            }
            sheet.SetHexpand(true);
            A11y.Label(sheet, OverlayPages.SheetLabel(i));
            sheet.OnNotify += (_, e) =>
            {
                if (e.Pspec.GetName() != "selected" || _loading)
                {
                    return;
                }
                _model.SetPage(row, (int)sheet.GetSelected());
                SourcesChanged(rebuild: false);
            };
            var remove = Button.NewFromIconName("list-remove-symbolic");
            remove.AddCssClass("rs-glyph");
            remove.SetValign(Align.Center);
            // The remove buttons are disabled while the model can't drop a source.
            remove.SetSensitive(_model.CanRemove);
            remove.SetTooltipText(OverlayPages.RemoveLabel(i));
            A11y.Label(remove, OverlayPages.RemoveLabel(i));
            remove.OnClicked += (_, _) =>
            {
                if (_model.RemoveSource(row))
                {
                    SourcesChanged();
                }
            };
            _rows.Append(FormGrid.Line(FormStyle.Sheet.PairGap, number, colour, file, sheet, remove));
        }
        _add.SetSensitive(_model.CanAdd);
        _loading = false;
    }

    /// <summary>
    /// Rebuilds the rows once the main loop is idle, not from inside the
    /// dropdown's own handler.
    /// </summary>
    private void RebuildLater() => GLib.Functions.IdleAdd(200, () =>
    {
        // Priority 200 is GLib's default idle priority. Returning false removes the source, so the
        // callback runs once. If the dialog closed first, the widgets are left alone.
        if (!_finished)
        {
            RebuildRows();
        }
        return false;
    });

    private void FileChosen(int row, int index)
    {
        IReadOnlyList<string> others = _host.Context.Others;
        // Index 0 is this document, then the named files, then Choose File…. With two other files,
        // 1 and 2 give others[0] and others[1], and 3 opens the picker.
        if (index <= 0)
        {
            _model.SetFile(row, null);
        }
        else if (index <= others.Count)
        {
            _model.SetFile(row, others[index - 1]);
        }
        else
        {
            // Choose File…: the row keeps its file until the chosen one has been read
            ChooseFileAsync(row);
            // The picker runs without being awaited; it calls SourcesChanged or RebuildLater
            // itself when it ends.
            return;
        }
        SourcesChanged();
    }

    /// <summary>
    /// Runs the file picker for a row and counts the sheets of whatever it
    /// returned before adopting it. Choosing this document takes it as this
    /// document; when the file can't be read the user is told, and the row
    /// keeps what it had.
    /// </summary>
    private async Task ChooseFileAsync(int row)
    {
        OverlayContext ctx = _host.Context;
        // The title is the menu text without its ellipsis. The picker starts in this document's
        // folder when the document has a path.
        string? path = await Dialogs.OpenFileAsync(_host.Owner, "Choose File…".TrimEnd('…'),
            ctx.ThisPath is null ? null : System.IO.Path.GetDirectoryName(ctx.ThisPath),
            Dialogs.PdfFilter());
        if (path != null && !_finished)
        {
            // Picking this document's own file makes the row use this document at its first sheet,
            // without counting.
            if (ctx.IsThisDocument(path))
            {
                _model.SetFile(row, null, 0);
            }
            else
            {
                (int count, string? error) = await _host.CountSheets(path);
                // The dialog may have closed while the count ran.
                if (_finished)
                {
                    return;
                }
                // A count of zero or less is treated as unreadable: the user sees the error, and
                // the cleared path makes the row fall back below.
                if (count <= 0)
                {
                    await Dialogs.InfoAsync(_host.Owner,
                        "Couldn't read “" + System.IO.Path.GetFileName(path) + "”", error ?? "");
                    path = null;
                }
                else
                {
                    // The context records the new file's sheet count, then the row switches to
                    // that file at its first sheet.
                    ctx.Learn(path, count);
                    _model.SetFile(row, path, 0);
                }
            }
        }
        if (_finished)
        {
            return;
        }
        // The rows still show "Choose File…" until they're rebuilt
        if (path != null)
        {
            SourcesChanged();
        }
        else
        {
            RebuildLater();
        }
    }

    private void SourcesChanged(bool rebuild = true)
    {
        // A sheet change passes rebuild false because the dropdown already shows the new sheet.
        if (rebuild)
        {
            RebuildLater();
        }
        UpdateAlignControls();
        SchedulePreview();
    }

    private void AlignChosen()
    {
        // When SetAlign returns true, picking starts at once, and the controls and preview are
        // refreshed after the pick ends.
        if (_model.SetAlign(OverlayPages.AlignAt((int)_align.GetSelected())))
        {
            // Pick Points: straight into picking
            PickPointsAsync();
        }
        else
        {
            UpdateAlignControls();
            SchedulePreview();
        }
    }

    /// <summary>
    /// Opens the picking window and stores the points it returned; a
    /// cancelled pick is handed to the model.
    /// </summary>
    private async Task PickPointsAsync()
    {
        IReadOnlyList<IReadOnlyList<OverlayPoint>>? picked = await OverlayPickWindow.AskAsync(_host, _model);
        // The pick window may return after the dialog closed; nothing is touched then.
        if (_finished)
        {
            return;
        }
        if (picked != null)
        {
            _model.SetPoints(picked);
        }
        else
        {
            _model.PickCancelled();
        }
        UpdateAlignControls();
        SchedulePreview();
    }

    private void UpdateAlignControls()
    {
        // Setting the selection under _loading keeps this refresh from calling AlignChosen again.
        _loading = true;
        _align.SetSelected((uint)OverlayPages.AlignIndex(_model.Align));
        _loading = false;
        _pick.SetVisible(_model.PickButtonVisible);
        _pick.SetLabel(_model.PickButtonText);
        _pointsNote.SetLabel(_model.PointsNote);
        _pointsNote.SetVisible(_model.Align == OverlayAlign.Points);
        // Overlay is clickable only while the model reports it can overlay.
        _ok.SetSensitive(_model.CanOverlay);
    }

    // MARK: Preview

    /// <summary>
    /// Schedules the preview, restarting the timer when it has not fired yet; a
    /// run that already started has its answer ignored when another selection
    /// came in the meantime.
    /// </summary>
    private void SchedulePreview(System.TimeSpan? delay = default)
    {
        // Without a delay the standard PreviewDelay is used. Restarting the timer pushes back a
        // run that has not fired yet.
        _timer.SetInterval(delay ?? OverlayPages.PreviewDelay);
        _timer.Start();
    }

    private async Task RunPreviewAsync()
    {
        if (_finished)
        {
            return;
        }
        // The number taken here is compared after the await to tell whether a newer run or a close
        // came in between.
        int generation = ++_generation;
        _spinner.SetSpinning(true);
        _spinner.SetVisible(true);
        _preview.SetOpacity(0.5);
        PageCallResult result = await _host.Preview(_model.ToSpec(_host.UrlFor));
        // A newer run or the close now owns the spinner and preview, so this stale answer changes
        // nothing.
        if (_finished || generation != _generation)
        {
            return;
        }
        _spinner.SetSpinning(false);
        _spinner.SetVisible(false);
        _preview.SetOpacity(1);
        if (!result.Ok)
        {
            // A cancelled run's answer is not shown
            if (OverlayPages.IsCancelled(result.Error))
            {
                return;
            }
            // On failure the picture and the label for the save name are cleared, and the line
            // shows the error.
            _preview.SetPaintable(null);
            _label = "";
            _line.SetLabel(OverlayPages.PreviewLine(null, result.Error));
            return;
        }
        // A successful result is expected to carry a value that parses. A preview without PNG
        // bytes, or with bytes that fail to decode, shows an empty picture.
        OverlayPreview shown = OverlayPreview.Parse(result.Value!)!;
        _preview.SetPaintable(shown.Png is { } png ? Texture(png) : null);
        _label = shown.Label;
        _line.SetLabel(OverlayPages.PreviewLine(shown, null));
    }

    /// <summary>A texture from PNG bytes; <c>null</c> when the bytes cannot be read.</summary>
    public static Texture? Texture(byte[] png)
    {
        // Decoding errors from GLib or from bad arguments give null, so the caller shows no
        // picture instead of failing.
        try
        {
            return Gdk.Texture.NewForPixbuf(ThumbnailTextures.Decode(png));
        }
        catch (Exception e) when (e is GException or ArgumentException)
        {
            return null;
        }
    }

    // MARK: Accept

    private async Task AcceptAsync()
    {
        // Nothing happens unless the model reports it can overlay.
        if (!_model.CanOverlay)
        {
            return;
        }
        string? savePath = null;
        if (_model.Output == OverlayOutput.Save)
        {
            // Cancelling the save dialog keeps this dialog open
            savePath = await _host.AskSavePath(OverlayPages.SaveFileName(_label));
            // The dialog may have closed while the save dialog was open; then nothing is chosen.
            if (savePath == null || _finished)
            {
                return;
            }
        }
        // _choice must be set before Close, because the close handler completes the task with it.
        _choice = new OverlayChoice(_model, savePath);
        _dialog.Close();
    }
}
