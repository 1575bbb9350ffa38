/*
 * Gathers a bug report in a fixed dialog and turns it into a BugReportDraft. Every change to the
 * title, description or email, and every tick of a check box, reruns Refresh. Refresh works out
 * the screenshot's size and the document that would go, rebuilds the list of what is sent, and
 * enables Send only once a title or description is given. Retake hides the form, captures again
 * through the caller's function and shows the form again. Send checks the email, fills Draft from
 * the controls and closes with OK.
 */
using System.Drawing;

namespace Allelin;

/// <summary>
/// Help ▸ Report a Bug…: the kind, a title, what happened, what was expected, the steps, an email,
/// and what goes along (a screenshot of the window or the whole screen, diagnostics, the document).
/// Only what <see cref="BugReportText.WhatIsSent"/> lists is sent; after OK, <see cref="Draft"/> holds it.
/// </summary>
internal sealed class BugReportForm : Form
{
    /// <summary>
    /// Called with true for the whole screen and false for the window; it hands back the picture's
    /// bytes or null.
    /// </summary>
    private readonly Func<bool, byte[]?> _capture;
    private readonly string? _documentPath;
    private readonly DocumentCheck _check;
    private readonly BugCrash? _crash;
    /// <summary>
    /// Both pictures are kept, so ticking "Of the whole screen" switches which one goes without
    /// capturing again.
    /// </summary>
    private byte[]? _windowShot, _screenShot;
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, AccessibleName = "Type" };
    private readonly TextBox _title = new() { Width = 420, AccessibleName = "Title" };
    private readonly TextBox _happened = Box("What happened");
    private readonly TextBox _expected = Box("What you expected");
    private readonly TextBox _steps = Box("Steps");
    private readonly TextBox _email = new() { Width = 420, AccessibleName = "Your email" };
    private readonly CheckBox _shot = new() { Text = "Include a screenshot", AutoSize = true };
    private readonly CheckBox _wholeScreen = new() { Text = "Of the whole screen", AutoSize = true };
    private readonly Button _retake = new() { Text = "Retake", AutoSize = true };
    private readonly CheckBox _diag = new() { Text = "Include diagnostics", AutoSize = true, Checked = true };
    private readonly CheckBox _doc = new() { Text = "Include this document", AutoSize = true };
    private readonly Label _docNote = Muted();
    private readonly Label _sent = Muted();
    private readonly Label _status = Muted();
    private readonly Button _send = new() { Text = "Send", AutoSize = true };
    private readonly ToolTip _tips = new();

    /// <summary>
    /// Stays null until Send succeeds, so it is read only after the dialog returns OK.
    /// </summary>
    public BugReportDraft Draft { get; private set; } = null!;

    public BugReportForm(byte[]? windowShot, byte[]? screenShot, Func<bool, byte[]?> capture, string? documentPath,
        bool hasDocument, BugCrash? crash, string email)
    {
        _windowShot = windowShot;
        _screenShot = screenShot;
        _capture = capture;
        _documentPath = documentPath;
        _crash = crash;
        // Checked once, when the form opens.
        _check = BugReportBundle.CheckDocument(documentPath, null);
        Text = "Report a Bug";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Send maps the selected index back into Kinds, so the items keep Kinds' order.
        _kind.Items.AddRange(BugReportText.Kinds.ToArray<object>());
        _kind.SelectedIndex = 0;
        _email.Text = email;
        // A crash presets the title, and a title alone is enough to enable Send.
        if (crash != null) _title.Text = "Allelin PDF crashed";
        _tips.SetToolTip(_diag, "Allelin PDF's version and edition, the computer's system and displays, the document's name, size and sheet sizes (never its content), your settings and recent logs");
        _tips.SetToolTip(_retake, "Take the screenshot again, with this dialog out of the way");
        // The box starts ticked only when at least one picture was passed in.
        _shot.Checked = windowShot != null || screenShot != null;
        // Three states: no document hides the choice, a refused one shows why with the box disabled,
        // and an allowed one names the file and its size.
        if (!hasDocument) { _doc.Visible = false; _docNote.Visible = false; }
        else if (!_check.Allowed) { _doc.Enabled = false; _docNote.Text = _check.Refusal ?? ""; }
        else
        {
            // Allowed implies the path named an existing file, so the file name is not null here.
            _doc.Text = BugReportText.DocumentBox(Path.GetFileName(documentPath)!, _check.Bytes);
            _docNote.Text = "The drawing itself goes with the report. Include it only if you may share it; it is used to find the bug and deleted after.";
        }

        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        _send.Click += (_, _) => Send();
        _retake.Click += (_, _) => Retake();
        // Expected and Steps are not watched, since Refresh reads neither of them.
        foreach (var box in new[] { _title, _happened, _email }) box.TextChanged += (_, _) => Refresh();
        foreach (var check in new[] { _shot, _wholeScreen, _diag, _doc }) check.CheckedChanged += (_, _) => Refresh();

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        void Field(string caption, Control control) { layout.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 6, 0, 2) }); layout.Controls.Add(control); }
        Field("Type:", _kind);
        Field("Title:", _title);
        Field("What happened:", _happened);
        Field("What you expected:", _expected);
        Field("Steps:", _steps);
        Field("Your email (optional, so we can reply):", _email);
        layout.Controls.Add(Line(_shot, _wholeScreen, _retake));
        layout.Controls.Add(_diag);
        layout.Controls.Add(_doc);
        layout.Controls.Add(_docNote);
        layout.Controls.Add(new Label { Text = BugReportText.Note, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 8, 0, 2) });
        layout.Controls.Add(_sent);
        layout.Controls.Add(_status);
        var buttons = Line(_send, cancel);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = _send;
        CancelButton = cancel;
        // Run once so the labels and the Send button match the starting values.
        Refresh();
    }

    static TextBox Box(string name) => new() { Width = 420, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical, AccessibleName = name };
    static Label Muted() => new() { AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = SystemColors.GrayText };

    static FlowLayoutPanel Line(params Control[] controls)
    {
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 4) };
        line.Controls.AddRange(controls);
        return line;
    }

    /// <summary>
    /// Follows the whole-screen box, and is null when that capture gave nothing.
    /// </summary>
    private byte[]? Png => _wholeScreen.Checked ? _screenShot : _windowShot;

    /// <summary>
    /// Hides Control.Refresh, so the calls made through this class run this method.
    /// </summary>
    private new void Refresh()
    {
        // Choosing the whole screen or retaking means something only while a screenshot is
        // included.
        _wholeScreen.Enabled = _retake.Enabled = _shot.Checked;
        (int W, int H)? size = null;
        // The size stays null when the screenshot is off or missing, and also when it fails to
        // decode.
        if (_shot.Checked && Png is { } png)
            try { using var image = Image.FromStream(new MemoryStream(png)); size = (image.Width, image.Height); }
            catch (ArgumentException) { /* a picture that won't decode gives no dimensions */ }
        // A name is given only when the document may go and its box is ticked.
        var name = _doc.Checked && _check.Allowed && _documentPath != null ? Path.GetFileName(_documentPath) : null;
        // documentAttached passes whether the document choice is shown at all, that is, whether a
        // document was open.
        _sent.Text = string.Join("\n", BugReportText.WhatIsSent(
            email: _email.Text.Trim().Length > 0,
            screenshot: size,
            log: false,
            diagnostics: _diag.Checked,
            documentAttached: _doc.Visible,
            documentName: name,
            documentBytes: _check.Bytes,
            crash: _crash?.Name,
            sentUp: BugReportConfig.Enabled,
            os: "Windows"));
        // Either a title or a description is enough; whitespace alone counts as empty.
        var ready = _title.Text.Trim().Length > 0 || _happened.Text.Trim().Length > 0;
        _send.Enabled = ready;
        // The hint is cleared as soon as either field has text.
        _status.Text = ready ? "" : "Give it a title or say what happened.";
    }

    private void Retake()
    {
        // Hidden while capturing, so the new screenshot shows the window underneath rather than this form.
        Hide();
        // DoEvents lets the hide take effect on screen, and the pause gives the windows underneath
        // time to repaint before the capture.
        Application.DoEvents();
        System.Threading.Thread.Sleep(250);
        // Only the picture that matches the whole-screen box is replaced, and the other is kept as
        // it was.
        if (_wholeScreen.Checked) _screenShot = _capture(true); else _windowShot = _capture(false);
        Show();
        Refresh();
    }

    private void Send()
    {
        // This guard keeps Send from doing anything while it is disabled, when there is no title
        // and no description.
        if (!_send.Enabled) return;
        var email = _email.Text.Trim();
        // An address that fails the check keeps the dialog open with the focus on the email field.
        if (!BugReportText.EmailLooksRight(email))
        {
            _status.Text = "That email address doesn't look right.";
            _email.Focus();
            return;
        }
        // The kind's index is clamped into Kinds, so -1 gives the first kind. Diagnostics is set
        // to "" when ticked, and the caller replaces it with the text it builds.
        Draft = new BugReportDraft
        {
            Kind = BugReportText.Kinds[Math.Min(Math.Max(0, _kind.SelectedIndex), BugReportText.Kinds.Count - 1)],
            Title = _title.Text.Trim(),
            Happened = _happened.Text.Trim(),
            Expected = _expected.Text.Trim(),
            Steps = _steps.Text.Trim(),
            Email = email,
            Screenshot = _shot.Checked ? Png : null,
            Diagnostics = _diag.Checked ? "" : null,
            DocumentPath = _doc.Checked && _check.Allowed ? _documentPath : null,
            Crash = _crash,
        };
        // Setting DialogResult closes the modal form with OK.
        DialogResult = DialogResult.OK;
    }
}
