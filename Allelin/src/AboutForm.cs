using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>About dialog: icon, name, version, edition, web link.
/// Reflects Edition live, one shared instance.</summary>
internal sealed class AboutForm : SheetForm
{
    /// <summary>
    /// Only one About dialog exists at a time; a closed (disposed) instance is replaced on the next
    /// show rather than reused.
    /// </summary>
    private static AboutForm? _shared;
    public static void ShowShared(IWin32Window owner)
    {
        // Show, not ShowDialog, so the owner stays usable; the owner argument is not used for
        // parenting here.
        if (_shared is null || _shared.IsDisposed) _shared = new AboutForm();
        _shared.Show(); _shared.Activate();
    }

    private AboutForm()
    {
        Text = "About " + Edition.DisplayName;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(320, 250);
        // Centring every control by its margin within the panel keeps all of
        // them centred however wide a label grows when Edition.Changed swaps
        // the strings live.
        var small = new Font("Segoe UI", 8.0F);
        // The smaller font is shared by two labels and owned by the form, so it is freed once,
        // when the form closes.
        FormClosed += (_, _) => small.Dispose();
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(0, 18, 0, 0) };
        var iconBox = new PictureBox { Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom };
        try
        {
            // ProcessPath can be null for some hosts; the executable path is the fallback so an
            // icon is still looked up.
            var icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
            if (icon is not null) iconBox.Image = icon.ToBitmap();
        }
        catch { }
        var name = new Label { Text = Edition.DisplayName, Font = new Font("Segoe UI Semibold", 13F), AutoSize = true };
        var version = new Label { Text = "Version " + UpdateFeed.Label(Updater.CurrentVersion), ForeColor = SystemColors.GrayText, AutoSize = true };
        var edition = new Label { Text = EditionName(), Font = small, ForeColor = SystemColors.ControlText, AutoSize = true };
        var legal = new Label { Text = "Made by Brightwell Works", Font = small, ForeColor = SystemColors.GrayText,
            AutoSize = true, Margin = new Padding(3, 14, 3, 0) };
        var web = new LinkLabel { Text = "brightwell.example/software/allelin", AutoSize = true };
        web.LinkClicked += (_, _) => Ui.Try(() => Process.Start(new ProcessStartInfo(Urls.Root) { UseShellExecute = true }));
        foreach (var c in new Control[] { iconBox, name, version, edition, legal, web })
        {
            // Anchor None lets the margin set by Centre position each control; an anchor would
            // pull it to one edge.
            c.Anchor = AnchorStyles.None;
            layout.Controls.Add(c);
        }
        layout.Resize += (_, _) => Centre();
        Controls.Add(layout);

        // An edition change that arrives while the dialog is open shows at
        // once, not after a reopen.
        Edition.Changed += Refresh;
        // Unsubscribing on close keeps the static Changed event from holding a closed form and
        // updating disposed labels.
        FormClosed += (_, _) => Edition.Changed -= Refresh;
        // The local functions below capture the labels, so the constructor returns before them.
        return;
        void Refresh()
        {
            Text = "About " + Edition.DisplayName;
            name.Text = Edition.DisplayName;
            edition.Text = EditionName();
            // New text may change a label's width, so margins are worked out again after the
            // strings change.
            Centre();
        }
        void Centre()
        {
            foreach (Control c in layout.Controls)
                c.Margin = new Padding(Math.Max(0, (layout.ClientSize.Width - c.Width) / 2), c.Margin.Top, 0, c.Margin.Bottom);
        }
    }

    // Names the edition this install is, not the build flavour of this binary.
    internal static string EditionName() => Edition.EditionName;
}
