using Adw;
using GLib;
using GObject;
using Gdk;
using Gio;
using Gtk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>
/// The window shell: an Adw.ApplicationWindow holding a Gtk.Stack of
/// MainWindow tab roots, with the tab list behind it.
/// </summary>
internal sealed class TabHost
{
    public readonly Adw.ApplicationWindow Window;
    private readonly App _app;
    private bool _closeAllowed;

    public TabHost(App app)
    {
        _app = app;
        Window = Adw.ApplicationWindow.New(app.GtkApp);
        // Shell bar, alt-tab and dock pick the icon up by name.
        Window.SetIconName("com.eldenor.Allelin");
        Window.AddCssClass("rs-window");
        var display = LargestMonitor();
        // The saved size is raised to at least 640x480, then capped at the largest monitor.
        Window.SetDefaultSize(
            Math.Min(Math.Max(640, AppSettings.WindowWidth), display.width),
            Math.Min(Math.Max(480, AppSettings.WindowHeight),
                     display.height));
        // Tab switches are instant. Without homogeneous sizing, the stack sizes to the visible tab
        // root rather than the largest one.
        _stack.SetTransitionType(StackTransitionType.None);
        _stack.SetHhomogeneous(false);
        _stack.SetVhomogeneous(false);
        Window.SetContent(_stack);
        Window.OnCloseRequest += (_, _) =>
        {
            // Once allowed, tabs are told the window is gone and the close goes ahead.
            if (_closeAllowed)
            {
                // Iterates a snapshot, so a tab leaving the list during the call does not disturb
                // the loop.
                foreach (var tab in _tabs.Items.ToList())
                {
                    tab.WindowDestroyed();
                }

                return false;
            }

            // The close is refused and the per-tab closes run from idle, outside the signal
            // handler. The window stays open unless AllowClose is called and it is closed again.
            GLib.Functions.IdleAdd(0, () =>
            {
                _ = CloseAllAsync();
                return false;
            });
            return true;
        };
        Window.OnNotify += (_, args) =>
        {
            // Becoming active makes the palette and detached panels
            // follow the current tab.
            if (args.Pspec.GetName() == "is-active")
            {
                if (Window.IsActive && Current != null)
                {
                    ToolPalette.Follow(Current);
                    DetachedPanels.Follow(Current);
                }
            }
            else if (args.Pspec.GetName() == "focus-widget")
            {
                Current?.FocusWidgetChanged();
            }
            else if (args.Pspec.GetName() is "default-width"
                     or "maximized" or "fullscreened")
            {
                // Width and maximize/fullscreen changes alter the strip layout.
                Refresh();
            }
        };
        // Anything but the close request reaches destroy directly, so
        // every tab is told the window is gone here too.
        Window.OnDestroy += (_, _) =>
        {
            foreach (var tab in _tabs.Items.ToList())
            {
                tab.WindowDestroyed();
            }
        };
    }

    public IReadOnlyList<MainWindow> Tabs => _tabs.Items;

    public int Count => _tabs.Count;

    public MainWindow Current => _tabs.Selected;

    public int IndexOf(MainWindow tab) => _tabs.IndexOf(tab);

    public MainWindow Step(int step) => _tabs.Step(step);

    public MainWindow ForNumber(int n) => _tabs.ForNumber(n);

    public void Add(MainWindow tab)
    {
        // Unlike Select, this neither calls BecameCurrent nor moves the palette and panels.
        _tabs.Add(tab, focus: true);
        _stack.AddChild(tab.Root);
        _stack.SetVisibleChild(tab.Root);
        Refresh();
    }

    public void Select(MainWindow tab)
    {
        // Nothing happens when the list does not accept the selection.
        if (!_tabs.Select(tab))
        {
            return;
        }

        _stack.SetVisibleChild(tab.Root);
        tab.BecameCurrent();
        if (Window.IsActive)
        {
            ToolPalette.Follow(tab);
            DetachedPanels.Follow(tab);
        }
        Refresh();
    }

    /// <summary>
    /// Reorders a tab in the list and refreshes the strips when it moved.
    /// </summary>
    public void Move(int from, int to)
    {
        if (_tabs.Move(from, to) >= 0)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Removes a tab root from the stack and selects the next tab when
    /// the removed one was current.
    /// </summary>
    public void Remove(MainWindow tab)
    {
        // Read before removal, since Remove changes Current. The fallback is only asked of the
        // current tab, while it is still listed.
        bool wasCurrent = ReferenceEquals(Current, tab);
        var carry = default(SplitCarry);
        var reopening = wasCurrent ? tab.ClosingFallback(out carry) : null;
        MainWindow next = _tabs.Remove(tab);
        _stack.Remove(tab.Root);
        // Every remaining tab forgets the closing tab.
        foreach (var t in _tabs.Items)
        {
            t.TabLeaving(tab);
        }
        // The closing tab's own fallback wins over the list's neighbor.
        if (reopening != null && _tabs.Contains(reopening))
        {
            next = reopening;
        }
        if (wasCurrent && next != null)
        {
            Select(next);
            // The fallback reopens its split from the carried state.
            if (ReferenceEquals(reopening, next))
            {
                // Runs after Select, so the fallback is current before its split opens.
                next.OpenSplitFromCarry(next, carry);
            }
        }
        else
        {
            Refresh();
        }
    }

    /// <summary>
    /// "Move to New Window": a fresh host of the same default size takes
    /// the tab. Needs at least two tabs in this window.
    /// </summary>
    public void Detach(MainWindow tab)
    {
        if (_tabs.Count < 2 || !_tabs.Contains(tab))
        {
            return;
        }
        // The detached tab forgets the others here; Remove makes the others forget it.
        foreach (var t in _tabs.Items)
        {
            if (!ReferenceEquals(t, tab))
            {
                tab.TabLeaving(t);
            }
        }
        Remove(tab);
        var host = new TabHost(_app);
        Window.GetDefaultSize(out int width, out int height);
        host.Window.SetDefaultSize(width, height);
        // Moves before host.Add, so the tab belongs to the new host when it is added.
        tab.MoveTo(host);
        host.Add(tab);
        host.Window.Present();
        // Called explicitly because Add does not call it.
        tab.BecameCurrent();
    }

    public void AllowClose() => _closeAllowed = true;

    /// <summary>
    /// True while a close-all is running over every tab.
    /// </summary>
    public bool ClosingWindow { get; private set; }

    public async Task CloseAllAsync()
    {
        // The current tab closes first, then the rest in list order. The first tab that declines
        // stops the run and leaves the remaining tabs open.
        var order = _tabs.Items.ToList();
        var current = Current;
        if (current != null)
        {
            order.Remove(current);
            order.Insert(0, current);
        }
        ClosingWindow = true;
        try
        {
            foreach (var tab in order)
            {
                if (!await tab.CloseAsync())
                {
                    return;
                }
            }
        }
        finally
        {
            // Cleared even when a close throws.
            ClosingWindow = false;
        }
    }

    /// <summary>
    /// Refreshes every tab's strip; cheap, so every tab switch may call it.
    /// </summary>
    public void Refresh()
    {
        foreach (var tab in _tabs.Items)
        {
            tab.RefreshTabStrip();
        }
    }

    /// <summary>
    /// The largest monitor's size, so the default size can be capped at
    /// it; unbounded when no monitor is found.
    /// </summary>
    private static (int width, int height) LargestMonitor()
    {
        int width = 0, height = 0;
        try
        {
            var monitors = Display.GetDefault()?.GetMonitors();
            for (uint i = 0; monitors != null && i < monitors.GetNItems();
                 i++)
            {
                if (monitors.GetObject(i) is not Gdk.Monitor monitor)
                {
                    continue;
                }

                monitor.GetGeometry(out var g);
                // Areas are compared as long so large geometries cannot overflow int.
                if ((long)g.Width * g.Height > (long)width * height)
                {
                    (width, height) = (g.Width, g.Height);
                }
            }
        }
        catch (Exception e) when (e is GException or InvalidOperationException)
        {
        }
        // Without a usable monitor the cap is int.MaxValue, which leaves the settings size
        // unchanged.
        return width > 0 && height > 0
            ? (width, height) : (int.MaxValue, int.MaxValue);
    }

    // The stack holding the tab roots.
    private readonly Gtk.Stack _stack = Gtk.Stack.New();
    // The tab list behind the stack.
    private readonly TabList<MainWindow> _tabs = new();
}
