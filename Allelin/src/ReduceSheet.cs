using System.Text.Json.Nodes;
using Adw;
using GObject;
using Gtk;

namespace Allelin;

/// <summary>
/// The sheet behind Tools ▸ Reduce File Size. It asks the open document how big it would be at the chosen settings and renders that page, and it writes at most once, when the reader picks Save As… or Replace.
/// </summary>
internal sealed class ReduceSheet
{
    private readonly ReduceModel _model;
    private readonly Func<JsonObject, Task<PageCallResult>> _check;
    private readonly Func<Task<bool>> _saveAs;
    private readonly Func<Task<bool>> _replace;
    private readonly Gtk.Window _parent;
    private readonly TaskCompletionSource<bool> _done = new();

    private bool _loading;
    private bool _closed;

    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly DropDown _pictures = DropDown.NewFromStrings([.. ReduceOptions.PicturePresets.Select(p => p.Label)]);
    private readonly DropDown _dpi = DropDown.NewFromStrings([.. ReduceOptions.CustomDpis.Select(ReduceOptions.DpiTitle)]);
    private readonly DropDown _quality = DropDown.NewFromStrings([.. ReduceOptions.CustomQualities.Select(ReduceOptions.QualityTitle)]);
    private readonly CheckButton _dedupe = CheckButton.NewWithLabel("Remove unused objects, duplicate fonts and images");
    private readonly CheckButton _flatten = CheckButton.NewWithLabel("Flatten markups into the sheets");
    private readonly CheckButton _thumbs = CheckButton.NewWithLabel("Page thumbnails");
    private readonly CheckButton _embedded = CheckButton.NewWithLabel("Embedded files (attachments)");
    private readonly CheckButton _private = CheckButton.NewWithLabel("Other applications' private data");
    private readonly Label _result = Label.New("");
    private readonly Label _detail = SheetRows.Note("", 56);
    private readonly Button _checkButton = Button.NewWithLabel("Check Size");
    private readonly Button _saveAsButton = Button.NewWithLabel("Save As…");
    private readonly Button _replaceButton = Button.NewWithLabel("Replace");
    private readonly Button _cancel = Button.NewWithLabel("Cancel");

    /// <summary>
    /// Shows the sheet and resolves when it closes, true when there is a new file to open.
    /// </summary>
    public static Task<bool> AskAsync(Gtk.Window parent, ReduceModel model, string? documentPath, Func<JsonObject, Task<PageCallResult>> check, Func<Task<bool>> saveAs, Func<Task<bool>> replace)
    {
        ReduceSheet sheet = new(parent, model, documentPath, check, saveAs, replace);
        A11y.Present(sheet._dialog, parent);
        // Focus starts on Check Size, since nothing can be written before a check.
        sheet._checkButton.GrabFocus();
        return sheet._done.Task;
    }

    private ReduceSheet(Gtk.Window parent, ReduceModel model, string? documentPath, Func<JsonObject, Task<PageCallResult>> check, Func<Task<bool>> saveAs, Func<Task<bool>> replace)
    {
        _parent = parent;
        _model = model;
        _check = check;
        _saveAs = saveAs;
        _replace = replace;
        DocToolsUi.EnsureCss();
        Build(documentPath);
        ShowOptions(model.Options);
        // This draws the first state after the saved choices are shown, because ShowOptions alone
        // reports no change.
        UpdateState();
        _dialog.OnClosed += (_, _) =>
        {
            _closed = true;
            // TrySetResult, because a finished write has already set true before it calls Close,
            // and that result must stand.
            _done.TrySetResult(false);
        };
    }

    private void Build(string? documentPath)
    {
        A11y.Label(_pictures, "Pictures");
        A11y.Label(_dpi, "Custom resolution");
        A11y.Label(_quality, "Custom JPEG quality");
        _pictures.SetTooltipText("Scans and photos drawn finer than this are averaged down and stored as JPEG; gray stays gray. Black-and-white scans are stored as fax (CCITT G4), never under 200 dpi. Line work, pictures with transparency and pictures under 150 KB are left as they are");
        _private.SetTooltipText("Data other programs keep for themselves (Illustrator's /PieceInfo); Allelin PDF's own data stays");

        _result.SetXalign(0);
        _result.AddCssClass("rs-reduce-result");
        A11y.Label(_result, "Result");
        _detail.SetSelectable(true);

        // The tooltip says what replacing the open file will do.
        if (documentPath is not null)
        {
            _replaceButton.SetTooltipText(ReducePlan.For(documentPath, SafeWriter.WasBackedUp(documentPath)).ReplaceTip);
        }

        FormGrid grid = new(FormStyle.Sheet);
        grid.Row("Pictures:", _pictures);
        grid.Value(FormGrid.Line(FormStyle.Sheet.PairGap, _dpi, _quality));

        // The switches grouped by what they do, each group under its own heading.
        SheetRows.Section(
            grid.Row("Clean up:", _dedupe),
            _dedupe);
        grid.Value(_flatten);
        SheetRows.Section(
            grid.Row("Discard:", _thumbs),
            _thumbs);
        grid.Value(_embedded);
        grid.Value(_private);

        _checkButton.OnClicked += (_, _) => CheckAsync();
        _saveAsButton.OnClicked += (_, _) => WriteAsync(_saveAs);
        _replaceButton.OnClicked += (_, _) => WriteAsync(_replace);
        _cancel.OnClicked += (_, _) => _dialog.Close();
        // Every setting reaches the model through this one place.
        foreach (DropDown list in new[] { _pictures, _dpi, _quality })
        {
            list.OnNotify += (_, e) =>
            {
                // Notify fires for every property, so only a change of selection counts as a
                // change of setting.
                if (e.Pspec.GetName() == "selected")
                {
                    Changed();
                }
            };
        }
        foreach (CheckButton box in new[] { _dedupe, _flatten, _thumbs, _embedded, _private })
        {
            box.OnToggled += (_, _) => Changed();
        }

        Box status = Gtk.Box.New(Orientation.Vertical, 4);
        status.Append(_result);
        status.Append(_detail);

        Box buttons = Gtk.Box.New(Orientation.Horizontal, FormStyle.Sheet.ButtonSpacing);
        buttons.SetHalign(Align.End);
        foreach (Button button in new[] { _cancel, _checkButton, _saveAsButton, _replaceButton })
        {
            buttons.Append(button);
        }

        _cancel.SetSizeRequest(80, -1);
        Widget content = FormGrid.SheetContent(FormGrid.Head("Reduce File Size", "Markups, links, bookmarks, page labels and measurements stay exactly as they are. Check the size first; nothing is written until you save."), grid.Grid, status, buttons);
        _dialog.SetTitle("Reduce File Size");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(520);
        _dialog.SetFollowsContentSize(true);
    }

    /// <summary>
    /// Puts the saved choices on the sheet without reporting them as a change.
    /// </summary>
    private void ShowOptions(ReduceOptions o)
    {
        // SetSelected and SetActive raise the same notify and toggled signals as a click. This
        // flag keeps Changed from reading half-set boxes and writing them back to the model.
        _loading = true;
        _pictures.SetSelected((uint)o.PresetIndex);
        _dpi.SetSelected((uint)o.CustomDpiIndex);
        _quality.SetSelected((uint)o.CustomQualityIndex);
        _dedupe.SetActive(o.Dedupe);
        _flatten.SetActive(o.Flatten);
        _thumbs.SetActive(o.Thumbnails);
        _embedded.SetActive(o.Embedded);
        _private.SetActive(o.PrivateData);
        _loading = false;
    }

    /// <summary>
    /// The choices as the boxes stand. On a preset the boxes already hold its values, so this returns it as it was saved; choosing Custom keeps the values that were showing before.
    /// </summary>
    private ReduceOptions ReadOptions()
    {
        // GetSelected returns GTK_INVALID_LIST_POSITION (uint.MaxValue) when nothing is chosen, so
        // Math.Min turns that into the last preset instead of an index past the end.
        ReduceOptions chosen = _model.Options.WithPreset((int)Math.Min(_pictures.GetSelected(), (uint)(ReduceOptions.PicturePresets.Count - 1)));
        // The custom drop-downs are read only when Custom was already the saved choice. On a fresh
        // switch to Custom the result differs from the model, so the saved custom values are kept
        // and ShowOptions then puts them on the drop-downs.
        if (chosen.IsCustom && chosen == _model.Options)
        {
            chosen = chosen with
            {
                CustomDpi = ReduceOptions.CustomDpis[Math.Clamp((int)_dpi.GetSelected(), 0, ReduceOptions.CustomDpis.Count - 1)],
                CustomQuality = ReduceOptions.CustomQualities[Math.Clamp((int)_quality.GetSelected(), 0, ReduceOptions.CustomQualities.Count - 1)],
            };
        }

        return chosen with
        {
            Dedupe = _dedupe.GetActive(),
            Flatten = _flatten.GetActive(),
            Thumbnails = _thumbs.GetActive(),
            Embedded = _embedded.GetActive(),
            PrivateData = _private.GetActive(),
        };
    }

    /// <summary>
    /// A control moved, so the model takes the new choices and the sheet is redrawn.
    /// </summary>
    private void Changed()
    {
        // Signals can still arrive after the dialog has closed, and by then the model must stay as
        // it was left.
        if (_loading || _closed)
        {
            return;
        }

        _model.Options = ReadOptions();
        _model.Changed();
        // The boxes are set again from the model, so a preset's own resolution and quality show
        // once it is picked.
        ShowOptions(_model.Options);
        UpdateState();
    }

    /// <summary>
    /// Draws the model as the controls stand. Runs on the main thread only.
    /// </summary>
    private void UpdateState()
    {
        _result.SetLabel(_model.Result);
        _detail.SetLabel(_model.Detail);
        if (_model.Error is not null)
        {
            _detail.AddCssClass("error");
        }
        else
        {
            _detail.RemoveCssClass("error");
        }

        bool busy = _model.Checking;
        _checkButton.SetSensitive(!busy);
        _saveAsButton.SetSensitive(_model.CanWrite);
        _replaceButton.SetSensitive(_model.CanReplace);
        // The custom drop-downs can be changed only under Custom and not while a check is running.
        _dpi.SetSensitive(_model.CustomEnabled && !busy);
        _quality.SetSensitive(_model.CustomEnabled && !busy);

        Button? suggested = null;
        // Both marks are cleared first, so only one button is ever suggested.
        foreach (Button button in new[] { _checkButton, _saveAsButton })
        {
            button.RemoveCssClass("suggested-action");
        }

        // Enter checks the size until there is a result, then saves a copy. Replace is never the
        // default.
        suggested = _model.CanWrite ? _saveAsButton : _checkButton;
        suggested.AddCssClass("suggested-action");
        _dialog.SetDefaultWidget(suggested);
    }

    /// <summary>
    /// Asks what the file would come to at what is on the sheet now.
    /// </summary>
    private async Task CheckAsync()
    {
        _model.Options = ReadOptions();
        // The choices are remembered at each check, even if nothing is ever written.
        DocToolsSettings.Shared.Reduce = _model.Options;
        _model.BeginCheck();
        UpdateState();

        PageCallResult result = await _check(_model.Options.ForPage());
        // The sheet may have been closed while the check ran. The task has already resolved false,
        // so nothing more is drawn.
        if (_closed)
        {
            return;
        }

        if (result.Ok)
        {
            _model.Succeed(ReduceReport.Parse(result.Value));
        }
        else
        {
            _model.Fail(result.Error);
        }

        UpdateState();
    }

    /// <summary>
    /// Carries out a write that has been asked for. Nothing happens while there is nothing to write.
    /// </summary>
    private async Task WriteAsync(Func<Task<bool>> write)
    {
        // This follows the model, not only whether the button is sensitive.
        if (!_model.CanWrite)
        {
            return;
        }

        // A false result leaves the sheet open with its result, so the reader can try again.
        // Closing it during the write leaves the task at false.
        if (await write() && !_closed)
        {
            _done.TrySetResult(true);
            _dialog.Close();
        }
    }
}
