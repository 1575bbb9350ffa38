/*
 * Shows a bug-report form as a dialog on a parent window and turns what the user fills in into a
 * BugReportDraft, handed back through a task. AskAsync builds the sheet, presents it and returns a
 * task that completes once: with a draft when Send gets through, or with null when the dialog
 * closes any other way. Each edit to the title, the first text box or the email, and each toggle
 * of the three include boxes, reruns Refresh, which redraws the preview, rewrites the what-is-sent
 * list and enables or disables Send. Retake hides the dialog, captures again through the caller's
 * delegate and refreshes.
 */
using System.Linq;
using System.Threading.Tasks;
using Adw;
using Gdk;
using GLib;
using Gtk;
using Orientation = Gtk.Orientation;

namespace Allelin;

/// <summary>
/// The Report a Bug sheet. It asks first and refuses nothing: the type and title and
/// one honest sentence feed the issue the rest. The screenshot is up front, because it
/// looks like a chore and isn't; whether the document goes along is never defaulted.
/// What is actually sent is said where it's sent.
///
/// Same shape as <see cref="CloudProgressSheet"/>: a dialog presented on the parent window.
/// </summary>
internal sealed class BugReportSheet
{
    /// <summary>
    /// Called by Retake to take a new screenshot; a null result leaves the draft with no screenshot
    /// even if its box is ticked.
    /// </summary>
    private readonly System.Func<byte[]?> _capture;
    private readonly string? _documentPath;
    /// <summary>
    /// Worked out once in the constructor from the document path; Build, Refresh and Send all read
    /// its Allowed and Bytes, so a refused document can never reach the draft.
    /// </summary>
    private readonly DocumentCheck _check;
    private readonly BugCrash? _crash;
    /// <summary>
    /// Send indexes the same Kinds list by the selected position, so the dropdown order and the
    /// draft's Kind stay matched.
    /// </summary>
    private readonly DropDown _kind = DropDown.NewFromStrings(BugReportText.Kinds.ToArray());
    private readonly Entry _title = Entry.New();
    private readonly Entry _email = Entry.New();
    private readonly TextView _happened = TextView.New();
    private readonly TextView _expected = TextView.New();
    private readonly TextView _steps = TextView.New();
    private readonly CheckButton _shot = CheckButton.NewWithLabel("Include a screenshot");
    private readonly CheckButton _diag = CheckButton.NewWithLabel("Include diagnostics");
    private readonly CheckButton _doc = CheckButton.NewWithLabel("Include this document");
    private readonly Picture _preview = Picture.New();
    private readonly Button _retake = Button.NewWithLabel("Retake");
    private readonly Label _docNote = DocToolsUi.Muted("", 60);
    private readonly Label _sent = DocToolsUi.Muted("", 64);
    private readonly Label _status = DocToolsUi.Muted("", 0);
    private readonly Expander _disclose = Expander.New("What is sent");
    private readonly Button _send = Button.NewWithLabel("Send");
    private readonly Button _cancel = Button.NewWithLabel("Cancel");
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    /// <summary>
    /// Completed by whichever comes first, Send or the dialog's Closed event; later TrySetResult
    /// calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<BugReportDraft?> _done = new();
    /// <summary>
    /// The screenshot as PNG bytes; replaced on each Retake and decoded again on each Refresh.
    /// </summary>
    private byte[]? _png;
    /// <summary>
    /// Pixel size of the decoded screenshot, or null when there is none or it could not be decoded;
    /// only shown in the sent list while the screenshot box is ticked.
    /// </summary>
    private (int W, int H)? _shotSize;

    private BugReportSheet(byte[] shot, System.Func<byte[]?> capture, string? documentPath,
        bool hasDocument, BugCrash? crash, string email)
    {
        _png = shot;
        _capture = capture;
        _documentPath = documentPath;
        _crash = crash;
        _check = BugReportBundle.CheckDocument(documentPath, null);
        DocToolsUi.EnsureCss();
        Build(hasDocument, email);
        // Any close that Send did not complete first, such as Cancel or the window's own close,
        // ends the task with null.
        _dialog.OnClosed += (_, _) => _done.TrySetResult(null);
    }

    /// <summary>
    /// Ask, on the given parent window. <paramref name="shot"/> is taken by the
    /// caller before this dialog exists, so it isn't also in it.
    /// </summary>
    public static Task<BugReportDraft?> AskAsync(Gtk.Window parent, byte[] shot,
        System.Func<byte[]?> capture, string? documentPath, bool hasDocument,
        BugCrash? crash, string email)
    {
        var it = new BugReportSheet(shot, capture, documentPath, hasDocument, crash, email);
        A11y.Present(it._dialog, parent);
        it._title.GrabFocus();
        return it._done.Task;
    }

    private static ScrolledWindow Scroll(TextView v, int height, string name)
    {
        // WordChar wraps at word boundaries and falls back to breaking inside a word that is wider
        // than the view.
        v.SetWrapMode(WrapMode.WordChar);
        v.SetTopMargin(4);
        v.SetBottomMargin(4);
        v.SetLeftMargin(6);
        v.SetRightMargin(6);
        A11y.Label(v, name);
        var scroll = ScrolledWindow.New();
        scroll.SetChild(v);
        scroll.SetMinContentHeight(height);
        scroll.SetHexpand(true);
        scroll.AddCssClass("card");
        return scroll;
    }

    private static string Text(TextView v)
    {
        var buffer = v.GetBuffer();
        buffer.GetBounds(out var start, out var end);
        // Takes the whole buffer without hidden characters and trims it, so a box holding only
        // spaces or newlines counts as empty.
        return buffer.GetText(start, end, false).Trim();
    }

    private void Build(bool hasDocument, string email)
    {
        A11y.Label(_kind, "Type");
        A11y.Label(_title, "Title");
        A11y.Label(_email, "Your email");
        A11y.Label(_preview, "Screenshot preview");
        _title.SetPlaceholderText("One line: what went wrong");
        _email.SetPlaceholderText("So we can reply (optional)");
        _email.SetText(email);
        if (_crash != null) _title.SetText("Allelin PDF crashed");
        _diag.SetTooltipText("Allelin PDF's version and edition, the computer's system and displays, the document's name, size and sheet sizes (never its content), your settings and recent logs");
        _retake.SetTooltipText("Take the screenshot again, with this dialog out of the way");
        _send.SetTooltipText("Send the report (Ctrl+Enter)");
        // The box starts ticked only when there are screenshot bytes to send.
        _shot.SetActive(_png != null);
        _diag.SetActive(true);

        _preview.SetSizeRequest(132, 82);
        _preview.SetContentFit(ContentFit.Contain);
        _preview.AddCssClass("card");

        // Three document cases: no document hides the box and its note; a refused document leaves
        // the box visible but unclickable with the refusal as the note; an allowed one labels the
        // box with the file name and size.
        if (!hasDocument)
        {
            _doc.SetVisible(false);
            _docNote.SetVisible(false);
        }
        else if (!_check.Allowed)
        {
            _doc.SetSensitive(false);
            _docNote.SetLabel(_check.Refusal ?? "");
        }
        else
        {
            _doc.SetLabel(BugReportText.DocumentBox(System.IO.Path.GetFileName(_documentPath)!, _check.Bytes));
            A11y.Label(_doc, "Include this document");
            _docNote.SetLabel("The drawing itself goes with the report. Include it only if you may share it with Brightfield Software; we use it to find the bug and delete it after.");
        }

        var shotColumn = Box.New(Orientation.Horizontal, FormStyle.Sheet.PairGap);
        shotColumn.Append(_shot);
        shotColumn.Append(_retake);

        var body = Box.New(Orientation.Vertical, 8);
        body.Append(DocToolsUi.Line("Type:", 17, _kind));
        body.Append(DocToolsUi.Line("Title:", 17, _title));
        body.Append(DocToolsUi.Line("What happened:", 17, Scroll(_happened, 64, "What happened")));
        body.Append(DocToolsUi.Line("What you expected:", 17, Scroll(_expected, 40, "What you expected")));
        body.Append(DocToolsUi.Line("Steps:", 17, Scroll(_steps, 52, "Steps")));
        body.Append(DocToolsUi.Line("Your email:", 17, _email));
        body.Append(DocToolsUi.Line("Include:", 17, shotColumn));
        body.Append(DocToolsUi.Line(null, 17, _preview));
        body.Append(DocToolsUi.Line(null, 17, _diag));
        body.Append(DocToolsUi.Line(null, 17, _doc));
        body.Append(DocToolsUi.Line(null, 17, _docNote));
        _title.SetHexpand(true);
        _email.SetHexpand(true);

        _sent.SetSelectable(true);
        _disclose.SetChild(_sent);

        foreach (var e in new[] { _title, _email })
            e.OnChanged += (_, _) => Refresh();
        _happened.GetBuffer().OnChanged += (_, _) => Refresh();
        foreach (var c in new[] { _shot, _diag, _doc })
            c.OnToggled += (_, _) => Refresh();
        _retake.OnClicked += (_, _) => Retake();
        _cancel.OnClicked += (_, _) => _dialog.Close();
        _send.OnClicked += (_, _) => Send();
        _send.AddCssClass("suggested-action");

        // ahead of the entries, so Ctrl+Enter doesn't depend on which field has it
        var keys = Gtk.EventControllerKey.New();
        // Capture phase runs this controller before the focused entry or text view sees the key,
        // so a multi-line box cannot swallow Ctrl+Enter as a newline.
        keys.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            // Only the Control bit is tested, so Ctrl+Shift+Enter also sends; both the main and
            // keypad Enter keys count.
            if (((uint)e.State & (uint)Gdk.ModifierType.ControlMask) != 0
                && (e.Keyval == Gdk.Constants.KEY_Return || e.Keyval == Gdk.Constants.KEY_KP_Enter))
            {
                // Send checks the button's sensitivity itself, so the shortcut does nothing while
                // the form is not ready.
                Send();
                return true;
            }
            return false;
        };
        _dialog.AddController(keys);

        var buttons = Box.New(Orientation.Horizontal, FormStyle.Sheet.ButtonSpacing);
        buttons.SetBaselinePosition(BaselinePosition.Center);
        _status.SetHexpand(true);
        foreach (var w in new Widget[] { _status, _cancel, _send })
        {
            w.SetValign(Align.Center);
            buttons.Append(w);
        }
        CapLine.Hold(_status, () =>
        {
            if (_cancel.GetChild() is not Label cancel) return null;
            if (CapLine.Baseline(cancel, buttons) is not double a) return null;
            if (CapLine.Baseline(_status, buttons) is not double b) return null;
            return a - b;
        }, _cancel);
        foreach (var b in new Button[] { _cancel, _send })
            b.SetSizeRequest(80, -1);
        buttons.SetMarginTop(FormStyle.Sheet.SectionSpacing);

        var page = DocToolsUi.Page(
            DocToolsUi.Title("Report a Bug"),
            DocToolsUi.Muted(BugReportText.Note, 64),
            body, _disclose, buttons);
        _dialog.SetTitle("Report a Bug");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(page);
        _dialog.SetContentWidth(600);
        _dialog.SetFollowsContentSize(true);
        Refresh();
    }

    private void Refresh()
    {
        // Cleared first so a failed decode leaves no stale size in the sent list.
        _shotSize = null;
        if (_png != null)
        {
            try
            {
                var pb = ThumbnailTextures.Decode(_png);
                _shotSize = (pb.GetWidth(), pb.GetHeight());
                _preview.SetPaintable(Texture.NewForPixbuf(pb));
            }
            catch (System.Exception x) when (x is System.ArgumentException or GLib.GException)
            {
                _preview.SetPaintable(null);
            }
        }
        // An unticked screenshot stays visible but dimmed, and Retake is disabled with it.
        _preview.SetOpacity(_shot.GetActive() ? 1.0 : 0.35);
        _retake.SetSensitive(_shot.GetActive());

        // The file name goes into the sent list only when the box is ticked, the check allowed the
        // document and there is a path.
        var name = _doc.GetActive() && _check.Allowed && _documentPath != null
            ? System.IO.Path.GetFileName(_documentPath) : null;
        _sent.SetLabel(string.Join("\n", BugReportText.WhatIsSent(
            email: _email.GetText().Trim().Length > 0,
            screenshot: _shot.GetActive() ? _shotSize : null,
            log: false,
            diagnostics: _diag.GetActive(),
            documentAttached: _doc.GetVisible(),
            documentName: name,
            documentBytes: _check.Bytes,
            crash: _crash?.Name,
            sentUp: BugReportConfig.Enabled,
            os: "Linux")));

        // Either field suffices: a title of "  " with an empty first box disables Send and shows
        // the hint; adding any text to either re-enables it.
        var ready = _title.GetText().Trim().Length > 0
                    || Text(_happened).Length > 0;
        _send.SetSensitive(ready);
        _status.SetLabel(ready ? "" : "Give it a title or say what happened.");
    }

    private void Retake()
    {
        // Hidden before capturing so the new screenshot shows the window beneath, and shown again
        // in the delayed callback.
        _dialog.SetVisible(false);
        new UiTimer(System.TimeSpan.FromMilliseconds(250), () =>
        {
            // Runs 250 ms after hiding; the result, including null, replaces the old screenshot
            // before Refresh redraws.
            _png = _capture();
            _dialog.SetVisible(true);
            Refresh();
        }, false).Start();
    }

    private void Send()
    {
        // Guards the Ctrl+Enter path, which reaches here even when the button is disabled.
        if (!_send.GetSensitive()) return;
        var email = _email.GetText().Trim();
        // A rejected address keeps the dialog open with the message in the status line and focus
        // back on the email field.
        if (!BugReportText.EmailLooksRight(email))
        {
            _status.SetLabel("That email address doesn't look right.");
            _email.GrabFocus();
            return;
        }
        var draft = new BugReportDraft
        {
            Kind = BugReportText.Kinds[(int)System.Math.Min(_kind.GetSelected(), (uint)(BugReportText.Kinds.Count - 1))],
            Title = _title.GetText().Trim(),
            Happened = Text(_happened),
            Expected = Text(_expected),
            Steps = Text(_steps),
            Email = email,
            Screenshot = _shot.GetActive() ? _png : null,
            Diagnostics = _diag.GetActive() ? "" : null,
            DocumentPath = _doc.GetActive() && _check.Allowed ? _documentPath : null,
            Crash = _crash,
        };
        // Set before Close so the Closed handler's null result is ignored and the caller gets this
        // draft.
        _done.TrySetResult(draft);
        _dialog.Close();
    }
}
