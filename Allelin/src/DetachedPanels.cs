using Adw;
using Gdk;
using Gio;
using Gtk;
using GLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Action = System.Action;
using Window = Gtk.Window;

namespace Allelin;

/// Floats a panel in a window of its own, so one table's properties and another's worksheet
/// can sit open together on a monitor big enough for them.
///
/// The window takes the panel as it already is, and the panel comes back into whichever window
/// last held it.
internal static class DetachedPanels
{
    public enum Section
    {
        Properties,
        List,
        Layers
    }

    /// <summary>
    /// The window the floating panels follow; null until one is chosen.
    /// </summary>
    static MainWindow? _target;

    /// The right-column section a floating section stands for.
    public static ColumnSection Column(Section s) => s switch
    {
        Section.Properties => ColumnSection.Properties,
        Section.List => ColumnSection.List,
        _ => ColumnSection.Layers
    };

    public static bool IsDetached(Section s) => AppSettings.SectionDetached(Column(s));
    public static string Name(Section s) => PopOutRules.Name(Column(s));

    /// The menu label: what it would do next.
    public static string MenuTitle(Section s) => PopOutRules.MenuTitle(Column(s), IsDetached(s));
    public static string MenuTip(Section s) => DetachedPanelRules.MenuTip(Column(s), IsDetached(s));

    public static void SetDetached(Section s, bool on)
    {
        // Asking for the current state does nothing, not even a refresh.
        if (IsDetached(s) == on) return;
        if (on)
        {
            // Every window's "on" state has to be in the setting before detaching commits, or
            // the panel would come back off.
            foreach (MainWindow w in App.Current.Windows) w.SetSectionOn(s);
            // Keeps a target already set, such as the one Toggle passes in.
            _target ??= App.Current.ActiveWindow
                        ?? App.Current.Windows.LastOrDefault();
            Set(s, true);
            Refresh();
            return;
        }
        // Off: the panel is handed back to the window that holds it before the setting changes.
        Release(s);
        Set(s, false);
        Refresh();
    }

    static void Set(Section s, bool on)
    {
        // Any section other than Properties or List is stored as Layers.
        if (s == Section.Properties) AppSettings.PropertiesDetached = on;
        else if (s == Section.List) AppSettings.ListDetached = on;
        else AppSettings.LayersDetached = on;
    }

    /// Float the panel, or put it back, acting for the given window.
    public static void Toggle(Section s, MainWindow from)
    {
        _target = from;
        SetDetached(s, !IsDetached(s));
    }

    /// Move the floating panels toward whichever window the user is acting in.
    public static void Follow(MainWindow window)
    {
        // Acting in the same window again costs no refresh.
        if (_target == window) return;
        _target = window;
        Refresh();
    }

    /// A window closed: if it held the floating panels, they are released and handed to another
    /// window, if there is one.
    public static void WindowClosed(MainWindow window)
    {
        // Closing any window but the holder leaves the floating panels alone.
        if (_target != window) return;
        foreach (Section s in All) Release(s);
        // The closing window is skipped, since it may still be listed among the windows.
        _target = App.Current.Windows.LastOrDefault(w => w != window);
        Refresh();
    }

    /// Whether a window is one of the floating panel windows.
    public static bool Owns(Gtk.Window? w) => w is not null && Panels.Values.Any(
        p => p.Window.Handle.DangerousGetHandle() == w.Handle.DangerousGetHandle());

    /// The floating section whose window has focus, if any.
    public static Section? Active() => All.Cast<Section?>().FirstOrDefault(
        s => Panels.TryGetValue(s!.Value, out var p) && p.Window.IsActive);

    /// The floating window for a section, when that section floats and its window is showing.
    public static Gtk.Window? WindowFor(Section s) =>
        IsDetached(s) && Panels.TryGetValue(s, out var p) && p.Window.GetVisible() ? p.Window : null;

    /// <summary>
    /// This order is the order of refreshing, and the first focused one wins in Active.
    /// </summary>
    public static IEnumerable<Section> All { get; } = [Section.Properties, Section.List, Section.Layers];

    // Each floated panel's window, built on first show and reused.
    sealed class Panel
    {
        public required Window Window;
        public required Box Content;           // where the panel widget goes while it is floating
        public Box? Slot;                      // the list's inner column, kept while it floats
        public MainWindow? Holder;             // the window whose panel is shown
        public ShortcutController? Shortcuts;  // the panel's scoped shortcuts, re-created when
        public MainWindow? ShortcutsOf;        // a different window supplies them
    }
    static readonly Dictionary<Section, Panel> Panels = new();

    static Panel PanelFor(Section s, MainWindow near)
    {
        // Built once per section, so the size and the near window count only on that first build.
        if (Panels.TryGetValue(s, out var cached)) return cached;
        var w = Window.New();
        w.SetTitle(Name(s));
        w.SetIconName("com.eldenor.Allelin");
        var column = Column(s);
        var min = (Width: DetachedPanelRules.MinWidthFor(column), Height: 200);
        // The Properties panel's own 220 to 640 width is kept.
        var size = (Width: s == Section.List ? 1100 : DetachedPanelRules.ClampWidth(AppSettings.PropertiesWidth),
                    Height: DetachedPanelRules.DefaultHeight(column));
        // With no known monitor the unfitted default size is used.
        if (MonitorSize(near) is { } screen) size = DetachedPanelRules.FitToScreen(size, screen, min);
        w.SetDefaultSize(size.Width, size.Height);
        // The window cannot be shrunk below the section's minimum width or 200 high.
        w.SetSizeRequest(min.Width, min.Height);
        w.AddCssClass("rs-palette");
        w.AddCssClass("rs-panel-window");
        // A slim strip names what the window holds; its close button is the way back.
        // The list floats with a slot of its own in the title strip.
        Box? slot = null;
        if (s == Section.List)
        {
            slot = Box.New(Orientation.Horizontal, 0);
            w.SetTitlebar(ToolPalette.SlimLine(slot, () => SetDetached(s, false),
                PopOutRules.CurrentTooltip(column, true)));
        }
        else
        {
            w.SetTitlebar(ToolPalette.SlimBar(Name(s), () => SetDetached(s, false),
                PopOutRules.CurrentTooltip(column, true)));
        }
        var content = Box.New(Orientation.Vertical, 0);
        content.SetVexpand(true);
        w.SetChild(content);
        // A floating panel's own window is where it belongs, so its shortcuts come with it.
        var pk = EventControllerKey.New();
        pk.SetPropagationPhase(PropagationPhase.Capture);
        // Capture phase lets the holder see pane keys before the panel's own widgets do. With no
        // target the handler returns false and the key goes on as usual.
        pk.OnKeyPressed += (_, e) => _target?.HandlePaneKey(e.Keyval, e.State) ?? false;
        w.AddController(pk);
        w.OnCloseRequest += (_, _) =>
        {
            // Closing a front panel's window puts it away rather than moving it back.
            if (DetachedPanelRules.CloseHides(column) && _target is not null) _target.HideTablePanel();
            else SetDetached(s, false);
            // Returning true stops GTK's default close, so the window survives in Panels for
            // reuse.
            return true;   // handled: the move-back, or the hide, is the whole close
        };
        var detached = new Panel { Window = w, Content = content, Slot = slot };
        Panels[s] = detached;
        return detached;
    }

    /// Show each floating panel from the window that currently holds it: the panel comes into
    /// the floating window if it is not already there, and the floating window is visible only
    /// when the holder has that panel's section on.
    public static void Refresh()
    {
        // The window that answers: where the user is acting, else any window.
        var holder = _target ?? App.Current.ActiveWindow ?? App.Current.Windows.LastOrDefault();
        foreach (var s in All)
        {
            // A section that is docked and was never floated has nothing to release.
            if (!IsDetached(s) && !Panels.ContainsKey(s)) continue;
            // With no window at all to answer for it, a floating section is released too.
            if (!IsDetached(s) || holder is null) { Release(s); continue; }
            var detached = PanelFor(s, holder);
            Widget wgt = holder.SectionWidget(s);
            // Handed over if another window held it until now.
            if (detached.Holder is { } giving && giving != holder) { giving.SectionLeftPanel(s); detached.Holder = null; }
            // The window is asked to take the widget out of whatever it is in.
            if (wgt.GetParent() is { } parent && !SameWidget(parent, detached.Content))
                holder.LeaveColumn(s);
            // Anything else in the panel's content goes.
            Widget? next;
            for (var w = detached.Content.GetFirstChild(); w is not null; w = next)
            {
                // The next sibling is read before Remove, because a removed child no longer links
                // to the rest of the chain.
                next = w.GetNextSibling();
                if (!SameWidget(w, wgt)) detached.Content.Remove(w);
            }
            // Appended only when not already there, so a panel that stays put is not re-parented
            // on every refresh.
            if (!SameWidget(wgt.GetParent(), detached.Content)) detached.Content.Append(wgt);
            holder.SectionInPanel(s, detached.Slot);
            detached.Holder = holder;
            // Widgets in the panel that name "win." actions reach the holder's actions.
            detached.Content.InsertActionGroup("win", holder.Actions);
            detached.Window.SetTransientFor(holder.Window);
            // The scoped shortcuts switch with the holder.
            if (detached.ShortcutsOf != holder)
            {
                // The old controller goes first, or the shortcuts of two windows would both fire.
                if (detached.Shortcuts is not null) detached.Window.RemoveController(detached.Shortcuts);
                detached.Window.AddController(detached.Shortcuts = holder.NewShortcutController(detached.Window));
                detached.ShortcutsOf = holder;
            }
            // Shown when the holder has the panel on, hidden when it does not.
            var on = holder.SectionIsOn(s);
            // The panel widget's visibility follows the holder's on state along with its window.
            wgt.SetVisible(on);
            if (on && !detached.Window.GetVisible()) detached.Window.SetVisible(true);
            else if (!on && detached.Window.GetVisible()) detached.Window.SetVisible(false);
        }
    }

    /// The panel's own widget, handed back to the window that holds it, and the floating
    /// window hidden.
    static void Release(Section s)
    {
        if (!Panels.TryGetValue(s, out var p)) return;
        p.Holder?.SectionLeftPanel(s);
        p.Holder = null;
        Widget? next;
        for (var w = p.Content.GetFirstChild(); w is not null; w = next)
        {
            next = w.GetNextSibling();
            p.Content.Remove(w);
        }
        // Hidden, not destroyed; the Panel stays cached for the next float.
        p.Window.SetVisible(false);
    }

    /// The size of the monitor a window is on, or `null` while neither display nor surface is known.
    static (int Width, int Height)? MonitorSize(MainWindow? window)
    {
        var surface = window?.Window.GetSurface();
        if (surface is null || Display.GetDefault() is not { } display) return null;
        if (display.GetMonitorAtSurface(surface) is not { } monitor) return null;
        monitor.GetGeometry(out var geometry);
        // And a zero-size one is no answer either.
        return geometry is { Width: > 0, Height: > 0 } ? (geometry.Width, geometry.Height) : null;
    }

    /// <summary>
    /// Equality is by native handle, not by wrapper reference. Two nulls count as the same widget;
    /// a null and a non-null never do.
    /// </summary>
    static bool SameWidget(Widget? a, Widget? b) => (a is null) == (b is null)
                                                    && (a is null || a.Handle.DangerousGetHandle() ==
                                                                     b!.Handle.DangerousGetHandle());
}
