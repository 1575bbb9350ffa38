/*
 * Runs the single license window, where the user can enter a key, check again, deactivate, or go
 * to purchase. Sync derives every label and button from the static Edition state. It runs at
 * construction, after each action, and whenever Edition.Changed fires while the window is open.
 * Each handler re-tests IsDisposed after awaiting, because the window may close meanwhile. Only
 * activation can be cancelled: its token source sits in a field that FormClosing cancels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The license window: what you have, the key entry, and the
/// Deactivate path. One shared, non-modal instance.</summary>
sealed partial class LicenseForm : SheetForm
{
    /// <summary>
    /// Reused until disposed. Closing a window opened with Show disposes it, so the next ShowShared
    /// builds a fresh one.
    /// </summary>
    private static LicenseForm? _shared;

    private readonly Label _name = new() { AutoSize = true };
    private readonly Label _status = new() { AutoSize = true };
    private readonly Label _keyLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly TextBox _keyBox = new() { PlaceholderText = "License key" };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    private readonly Label _message = new() { AutoSize = true, ForeColor = SystemColors.GrayText };
    private readonly Label _price = new() { AutoSize = true, Text = "$149 one-time · Mac, Windows or Linux · one computer and one iPad" };
    private readonly Button _learnMore = new() { Text = "Learn More", AutoSize = true };
    private readonly Button _buy = new() { Text = "Buy Allelin PDF…", AutoSize = true };
    private readonly Button _remove = new() { Text = "Deactivate This Device", AutoSize = true };
    private readonly Button _check = new() { Text = "Check Again", AutoSize = true };
    private readonly Button _close = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
    private readonly FlowLayoutPanel _keyRow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    /// <summary>
    /// Non-null only while ActivateAsync runs. It both blocks a second activation and lets
    /// FormClosing cancel the request.
    /// </summary>
    private CancellationTokenSource? _checking;

    /// <summary>Open, focused, brought forward; the key box takes focus when
    /// there is no license yet.</summary>
    public static void ShowShared(IWin32Window? owner)
    {
        if (_shared is null || _shared.IsDisposed) _shared = new LicenseForm();
        _shared.Show();
        _shared.Activate();
        // Same condition as Sync's licensable flag, so focus goes to the key box only when the box
        // is visible.
        if (Edition.License is null && !Edition.DeveloperBuild)
            _shared._keyBox.Focus();
    }

    private LicenseForm()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _name.Font = new Font("Segoe UI Semibold", 13F);
        // 380 logical units scaled to the window's DPI, e.g. 570 pixels at 144 DPI. A zero height
        // in MaximumSize lets the auto-sized labels wrap at this width and grow downward.
        var readWidth = LogicalToDeviceUnits(380);
        _status.MaximumSize = _message.MaximumSize = new Size(readWidth, 0);
        _keyBox.Width = LogicalToDeviceUnits(260);
        _keyRow.Controls.Add(_keyBox);
        _keyRow.Controls.Add(_activate);
        _activate.Margin = new Padding(LogicalToDeviceUnits(6), 0, 0, 0);
        var actionPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, LogicalToDeviceUnits(12), 0, 0),
        };
        // RightToLeft flow places the first control rightmost, so Close sits on the right and Buy
        // on the left.
        actionPanel.Controls.AddRange(new Control[] { _close, _remove, _check, _learnMore, _buy });
        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(LogicalToDeviceUnits(16)),
            MinimumSize = new Size(readWidth + LogicalToDeviceUnits(32), 0),
        };
        _status.Margin = new Padding(3, LogicalToDeviceUnits(6), 3, LogicalToDeviceUnits(10));
        _price.Margin = new Padding(3, 0, 3, LogicalToDeviceUnits(10));
        foreach (var control in new Control[] { _name, _status, _price, _keyLabel, _keyRow, _message, actionPanel })
            layout.Controls.Add(control);
        Controls.Add(layout);
        AcceptButton = _activate;
        CancelButton = _close;
        _close.Click += (_, _) => Close();
        _learnMore.Click += (_, _) => UpgradePrompt.OpenLearnMore();
        _buy.Click += (_, _) => UpgradePrompt.OpenBuy();
        _activate.Click += async (_, _) => await ActivateAsync();
        _remove.Click += async (_, _) => await RemoveAsync();
        _check.Click += async (_, _) => await CheckAgainAsync();
        // The form's Closing cancels any in-flight request.
        Edition.Changed += Sync;
        FormClosing += (_, _) => _checking?.Cancel();
        FormClosed += (_, _) =>
        {
            // Without this, the static event would keep calling Sync on a disposed window.
            Edition.Changed -= Sync;
            _name.Font.Dispose();
        };
        Sync();
    }

    /// <summary>
    /// Rebuilds the window from Edition state alone, so it can run any number of times. A developer
    /// build hides every license control and the message.
    /// </summary>
    private void Sync()
    {
        var developer = Edition.DeveloperBuild;
        var needsCheck = !developer && Edition.NeedsCheck;
        var licensed = !developer && Edition.IsLicensed;
        var licensable = !developer && Edition.License is null;
        Text = "Allelin PDF License";
        _name.Text = Edition.EditionName;
        _status.Text = UpgradeCopy.LicenseWindowStatus(
            developer,
            Edition.License,
            needsCheck,
            Edition.ForcedViewOnly ? TrialStatus.Expired : Edition.Trial);
        _price.Visible = licensable;
        _keyLabel.Text = licensed && Edition.License is { } license
            ? "License key:  " + LicenseKey.Mask(license.Key)
            : "";
        _keyLabel.Visible = licensed;
        _keyRow.Visible = licensable;
        _learnMore.Visible = licensable;
        // Buy needs both no license and an open checkout; Learn More needs only the former.
        _buy.Visible = licensable && LicenseConfig.CheckoutOpen;
        _remove.Visible = !developer && Edition.License is not null;
        _check.Visible = needsCheck;
        // The message text survives Sync, so a reason shown by an action stays until the next
        // action replaces it.
        _message.Visible = !developer && _message.Text.Length > 0;
        // Enter activates when no license exists, checks again when a check is due, and otherwise
        // closes.
        AcceptButton = licensable ? _activate : needsCheck ? _check : _close;
    }

    private void ShowMessage(string text)
    {
        _message.Text = text;
        _message.Visible = !Edition.DeveloperBuild && text.Length > 0;
    }

    /// <summary>Checks the typed key with the license server; one check at a time, cancelled when
    /// the form closes. A refused key stays in the box for correcting.</summary>
    private async Task ActivateAsync()
    {
        // A second activation while one is in flight returns at once.
        if (_checking is not null) return;
        // The local copy lets finally dispose this source even after _checking is cleared.
        var cts = _checking = new CancellationTokenSource();
        _activate.Enabled = _keyBox.Enabled = false;
        ShowMessage("Checking…");
        try
        {
            var result = await Edition.ActivateAsync(_keyBox.Text.Trim(), cts.Token);
            if (IsDisposed) return;
            // A Valid result clears the box and maps to an empty message below, which hides the
            // label.
            if (result is LicenseResult.Valid) _keyBox.Text = "";
            ShowMessage(result switch
            {
                LicenseResult.Invalid i => i.Reason,
                LicenseResult.Unavailable u => u.Reason,
                _ => "",
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors from Edition.ActivateAsync are reported here; other
            // exception types propagate out of the handler.
            if (!IsDisposed) ShowMessage("The license couldn't be saved: " + ex.Message);
        }
        finally
        {
            // Cleared before Sync, which re-enables activation and leaves nothing for FormClosing
            // to cancel.
            _checking = null;
            cts.Dispose();
            if (!IsDisposed) _activate.Enabled = _keyBox.Enabled = true;
        }
        // Runs after every outcome, including a cancellation or a refusal that leaves Edition
        // unchanged.
        if (!IsDisposed) Sync();
    }

    /// <summary>
    /// Not tied to _checking, so closing the window does not cancel it. The IsDisposed test after
    /// the await covers that case.
    /// </summary>
    private async Task CheckAgainAsync()
    {
        _check.Enabled = false;
        ShowMessage("Checking…");
        var result = await Edition.RecheckAsync(true);
        if (IsDisposed) return;
        _check.Enabled = true;
        ShowMessage(result switch
        {
            LicenseResult.Invalid i => i.Reason,
            LicenseResult.Unavailable u => u.Reason,
            _ => "",
        });
        Sync();
    }

    private async Task RemoveAsync()
    {
        // Cancelling the confirmation returns before anything is sent or changed.
        if (MessageBox.Show(this,
                "Deactivate Allelin PDF on this computer?\n\n" + UpgradeCopy.DeactivateDetail,
                "Allelin PDF", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        _remove.Enabled = false;
        try
        {
            var result = await Edition.DeactivateAsync();
            if (IsDisposed) return;
            // Any result other than Unavailable clears the message; only an unreachable server
            // shows the offline deactivation text.
            ShowMessage(result is LicenseResult.Unavailable ? UpgradeCopy.DeactivateOffline : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (!IsDisposed) ShowMessage("Couldn't remove it: " + ex.Message);
        }
        finally
        {
            if (!IsDisposed) _remove.Enabled = true;
        }
        if (!IsDisposed) Sync();
    }
}
