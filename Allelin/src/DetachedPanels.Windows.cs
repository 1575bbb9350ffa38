namespace Allelin;

/// <summary>
/// The Windows program's popped-out panels: Properties and the Markups List, each in its own slim
/// window (<see cref="DetachedPanelForm"/>) while its setting says it is out. Each window holds the
/// section of the main window used last, moved over from it (<see cref="MainForm.SectionControl"/>)
/// and handed back when it docks or another window takes over.
/// </summary>
internal static class DetachedPanels
{
    private static readonly ColumnSection[] Sections = [ColumnSection.Properties, ColumnSection.List];
    private static readonly Dictionary<ColumnSection, DetachedPanelForm> Forms = new();
    private static MainForm? _window;

    private static bool IsDetached(ColumnSection section) =>
        section == ColumnSection.Properties ? AppSettings.PropertiesDetached : AppSettings.ListDetached;

    /// <summary>Pops a section out, or docks it back.</summary>
    public static void SetDetached(ColumnSection section, bool detached)
    {
        if (IsDetached(section) == detached) return;
        // The first pop-out ends the pop-out hint for good.
        if (detached) MainForm.EndPopOutHint();
        if (section == ColumnSection.Properties) AppSettings.PropertiesDetached = detached;
        else AppSettings.ListDetached = detached;
        Sync();
        RefreshTips();
    }

    /// <summary>Shows each popped-out section that its window shows, with that window's panel, and
    /// hides the rest.</summary>
    public static void Sync()
    {
        foreach (var section in Sections)
        {
            bool want = IsDetached(section) && _window is { IsDisposed: false } w && w.SectionShown(section);
            if (!want)
            {
                if (Forms.TryGetValue(section, out var shown))
                {
                    shown.ReleaseContent();
                    if (shown.Visible) shown.HidePanel();
                }
                continue;
            }
            var window = _window!;
            if (!Forms.TryGetValue(section, out var form) || form.IsDisposed) Forms[section] = form = new DetachedPanelForm(section);
            form.Host(window);
            form.PlaceFirst(window, 0);
            if (!form.Visible) form.Show(window);
            form.Owner = window;
        }
    }

    /// <summary>The panels follow the window activated last.</summary>
    public static void Attach(MainForm window)
    {
        if (ReferenceEquals(_window, window)) return;
        _window = window;
        Sync();
    }

    /// <summary>A closing window takes its panels back; the windows wait for another to take over.</summary>
    public static void Detach(MainForm window)
    {
        foreach (var form in Forms.Values) form.ReleaseContentOf(window);
        if (!ReferenceEquals(_window, window)) return;
        _window = null;
        foreach (var form in Forms.Values.Where(f => f.Visible)) form.HidePanel();
    }

    /// <summary>The dock buttons' tips follow the shortcuts.</summary>
    public static void RefreshTips()
    {
        foreach (var form in Forms.Values.Where(f => !f.IsDisposed)) form.RefreshTip();
    }

    public static void ApplyTheme()
    {
        foreach (var form in Forms.Values.Where(f => !f.IsDisposed)) form.ApplyColors();
    }
}
