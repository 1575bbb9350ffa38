namespace Allelin;

/// <summary>
/// File ▸ Options…: the one shared settings window, holding the switches of
/// <see cref="SettingsCatalog"/> grouped as there; each change is saved as it is made.
/// </summary>
internal sealed class SettingsForm : Form
{
    /// <summary>The one open settings window, if any (there is only ever one).</summary>
    private static SettingsForm? _open;

    /// <summary>How each switch of the catalog is changed.</summary>
    private static readonly Dictionary<string, Action<bool>> Setters = new()
    {
        ["Show the Sheets strip when a document opens"] = v => AppSettings.SheetsOnOpen = v,
        ["Reopen documents from last session"] = v => AppSettings.ReopenDocuments = v,
        ["Open documents in tabs"] = v => AppSettings.OpenInTabs = v,
        ["Automatically check for updates"] = v => AppSettings.AutoCheckUpdates = v,
        ["Share usage statistics"] = v => { AppSettings.ShareUsageStatistics = v; Telemetry.SettingChanged(v); },
        ["Check spelling while typing"] = v => AppSettings.CheckSpelling = v,
        ["Recognize shapes when the pen holds still"] = v => AppSettings.PenShapes = v,
        ["Drawing tools stay on after each markup"] = v => AppSettings.ToolsStayOn = v,
        ["Show animations"] = v => AppSettings.Animations = v,
        ["Show tips"] = v => AppSettings.ShowTips = v,
    };

    private SettingsForm()
    {
        Text = "Options";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        foreach (var group in SettingsCatalog.Shown.Where(s => s.On != null && Setters.ContainsKey(s.Title)).GroupBy(s => s.Group))
        {
            layout.Controls.Add(new Label { Text = group.Key, AutoSize = true, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold), Margin = new Padding(0, 8, 0, 4) });
            foreach (var setting in group)
            {
                // The box is read when the window is built, so it shows the current value.
                var box = new CheckBox { Text = setting.Title, AutoSize = true, Checked = setting.On!() };
                box.CheckedChanged += (_, _) => Setters[setting.Title](box.Checked);
                layout.Controls.Add(box);
            }
        }
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        close.Click += (_, _) => Close();
        layout.Controls.Add(close);
        Controls.Add(layout);
        CancelButton = close;
        FormClosed += (_, _) => { if (_open == this) _open = null; };
    }

    /// <summary>Show the shared window over <paramref name="owner"/>. If it's open over a different
    /// window, it is closed and opened again over this one.</summary>
    public static void ShowShared(Form owner)
    {
        if (_open != null && _open.Owner != owner)
        {
            // Cleared here, not left to the closed handler, so a new window is built below.
            var old = _open;
            _open = null;
            old.Close();
        }
        if (_open == null)
        {
            _open = new SettingsForm();
            _open.Show(owner);
        }
        _open.Activate();
    }
}
