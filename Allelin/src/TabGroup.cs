namespace Allelin;

/// <summary>
/// The Windows program's tabs: main windows that share one place on screen, of which only the
/// current one shows; the others wait hidden at the same bounds. The order, stepping, picking by
/// number and who takes over are <see cref="TabList{T}"/>'s; this moves the windows to match.
/// A lone window is a group of one and shows no tabs.
/// </summary>
internal sealed class TabGroup
{
    private readonly TabList<MainForm> _tabs = new();

    public TabGroup(MainForm first) => _tabs.Add(first, true);

    public int Count => _tabs.Count;

    /// <summary>The tab that shows.</summary>
    public MainForm? Current => _tabs.Selected;

    /// <summary>The tabs in order, for the tab strip.</summary>
    public IReadOnlyList<MainForm> Windows => _tabs.Items;

    /// <summary>Takes a new window in as the current tab, in the place of the one that showed.</summary>
    public void Adopt(MainForm form)
    {
        var shown = Current;
        form.Group = this;
        _tabs.Add(form, true);
        if (shown is not null && !shown.IsDisposed)
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = shown.WindowState == FormWindowState.Normal ? shown.Bounds : shown.RestoreBounds;
            form.WindowState = shown.WindowState;
            // The old tab steps back once the new one is up, so the place is never empty.
            form.Shown += (_, _) => { if (!ReferenceEquals(Current, shown)) shown.Hide(); };
        }
        Refresh();
    }

    /// <summary>Shows a tab in the place of the current one.</summary>
    public void Select(MainForm form)
    {
        var shown = Current;
        if (!_tabs.Select(form)) return;
        if (shown is not null && !ReferenceEquals(shown, form) && !shown.IsDisposed)
        {
            form.Bounds = shown.WindowState == FormWindowState.Normal ? shown.Bounds : shown.RestoreBounds;
            form.WindowState = shown.WindowState;
            form.SetFullScreen(shown.IsFullScreen);
        }
        form.Show();
        form.Activate();
        foreach (var other in _tabs.Items)
            if (!ReferenceEquals(other, form) && !other.IsDisposed) other.Hide();
        Refresh();
    }

    /// <summary>The tab a step from the current one, round the ends.</summary>
    public MainForm? Step(MainForm from, int step) => _tabs.Select(from) ? _tabs.Step(step) : null;

    /// <summary>The tab Alt+<paramref name="n"/> picks; 9 is the last.</summary>
    public MainForm? ForNumber(int n) => _tabs.ForNumber(n);

    /// <summary>Moves a tab out into a window of its own, beside the group.</summary>
    public void Detach(MainForm form)
    {
        if (_tabs.Count < 2 || !_tabs.Contains(form)) return;
        var next = _tabs.Remove(form);
        form.Group = new TabGroup(form);
        form.WindowState = FormWindowState.Normal;
        form.Location = new Point(form.Left + form.LogicalToDeviceUnits(32), form.Top + form.LogicalToDeviceUnits(32));
        form.Show();
        if (next is not null) Select(next);
        form.Activate();
    }

    /// <summary>A tab closing leaves the group; when it showed, the tab that takes its place
    /// shows, unless every window is closing.</summary>
    public void Leave(MainForm form, bool showNext)
    {
        var wasCurrent = ReferenceEquals(Current, form);
        var next = _tabs.Remove(form);
        if (wasCurrent && showNext && next is { IsDisposed: false }) Select(next);
        else Refresh();
    }

    /// <summary>Closes every tab, each with its own save prompt; a tab that stays open stops it.</summary>
    public void CloseAll()
    {
        foreach (var form in _tabs.Items.ToList())
        {
            form.CloseTab();
            if (!form.IsDisposed) return;
        }
    }

    /// <summary>Redraws every tab's strip and commands.</summary>
    public void Refresh()
    {
        foreach (var form in _tabs.Items)
            if (!form.IsDisposed) form.RefreshTabs();
    }
}
