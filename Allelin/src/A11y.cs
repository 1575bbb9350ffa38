using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>
/// Accessible names + descriptions for widgets AT-SPI needs them on, a tree
/// walk that names controls from their row title, tooltip or placeholder, and
/// an audit of a window's controls that lists the ones left without a name.
/// </summary>
internal static class A11y
{
    [DllImport("libgtk-4.so.1")]
    private static extern void gtk_accessible_update_property_value(nint self, int n,
        [In] Gtk.AccessibleProperty[] properties, nint values);

    private static nint Ptr(Gtk.Widget w) => w.Handle.DangerousGetHandle();

    private static void Update(Gtk.Widget w, Gtk.AccessibleProperty property, string value)
    {
        try
        {
            var gvalue = new GObject.Value(value);
            // One property, one GValue; the GValue is freed whether or not the call throws.
            try { gtk_accessible_update_property_value(Ptr(w), 1, [property], gvalue.Handle.DangerousGetHandle()); }
            finally { gvalue.Dispose(); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // A GTK without the entry point: the property is simply left unset.
        }
    }

    /// <summary>
    /// Sets the accessible label, and the description if one is given. For a
    /// menu button, dropdown or colour button the inner button face gets the
    /// same words.
    /// </summary>
    public static void Label(Gtk.Widget w, string label, string? description = null)
    {
        // Recorded before the native call, so HasName and the audit see the name even when Update
        // leaves the property unset.
        Remember(w, label);
        Update(w, Gtk.AccessibleProperty.Label, label);
        if (description != null) Update(w, Gtk.AccessibleProperty.Description, description);
        if (w is Gtk.MenuButton or Gtk.DropDown or Gtk.ColorDialogButton
            && InnerButton(w) is { } inner)
        {
            // These nest their face: it needs the words too.
            Remember(inner, label);
            Update(inner, Gtk.AccessibleProperty.Label, label);
            if (description != null) Update(inner, Gtk.AccessibleProperty.Description, description);
        }
    }

    /// <summary>
    /// Returns the same widget so it can be named where it is built.
    /// </summary>
    public static T Named<T>(T w, string label, string? description = null) where T : Gtk.Widget
    {
        Label(w, label, description);
        return w;
    }

    /// <summary>
    /// Sets the description to why the control is off, or, when
    /// <paramref name="enabled"/>, to <paramref name="whenOn"/>. Says nothing if
    /// that message is null.
    /// </summary>
    public static void Why(Gtk.Widget w, bool enabled, string why, string? whenOn = null)
    {
        // When enabled and whenOn is null, nothing is written, so an earlier "why" description
        // stays in place.
        if ((enabled ? whenOn : why) is { } message) Description(w, message);
    }

    public static void Description(Gtk.Widget w, string description)
        => Update(w, Gtk.AccessibleProperty.Description, description);

    /// <summary>
    /// A widget's own accessible role, for the ones whose default role is wrong in
    /// context. The role can only be set before the widget is realized; a widget
    /// that already is keeps the role it has.
    /// </summary>
    public static void Role(Gtk.Widget w, Gtk.AccessibleRole role)
    {
        // Leaves a realized widget untouched rather than trying a change that cannot take.
        if (w.GetRealized()) return;
        try { w.AccessibleRole = role; }
        catch (Exception e) when (e is InvalidOperationException or GLib.GException)
        {
            // The widget keeps the role its type gives it.
        }
    }

    private static void Remember(Gtk.Widget w, string label)
    {
        // The mark goes with the native widget, so a later widget at the same address starts unnamed.
        w.SetData(NamedMark, 1);
        Names[Ptr(w)] = label;
    }

    /// <summary>The name given through <see cref="Label"/>, or null; an entry left by a freed
    /// widget at the same address lacks the mark.</summary>
    private static string? Given(Gtk.Widget w) =>
        w.GetData(NamedMark) != 0 && Names.TryGetValue(Ptr(w), out var n) ? n : null;

    /// <summary>True if a name has been given through <see cref="Label"/>.</summary>
    public static bool HasName(Gtk.Widget w) => Given(w) != null;

    /// <summary>
    /// Drops a name given above, for a widget that is reused for a different field.
    /// </summary>
    public static void Forget(Gtk.Widget w) => Names.Remove(Ptr(w));

    /// <summary>
    /// Depth first: the first Gtk.Button at any depth, a child checked before its own subtree.
    /// </summary>
    private static Gtk.Widget? InnerButton(Gtk.Widget w)
    {
        for (var c = w.GetFirstChild(); c != null; c = c.GetNextSibling())
        {
            if (c is Gtk.Button) return c;
            if (InnerButton(c) is { } deep) return deep;
        }
        return null;
    }

    /// <summary>Direct children of any widget (Gtk.Widget has no GetChildren).</summary>
    public static IEnumerable<Gtk.Widget> Children(Gtk.Widget w)
    {
        for (var c = w.GetFirstChild(); c != null; c = c.GetNextSibling()) yield return c;
    }

    // Widgets whose subtree is not walked: composite controls, web content
    // (its own accessibility tree) and popovers.
    private static bool Composite(Gtk.Widget w) => w
        is Gtk.MenuButton or Gtk.DropDown or Gtk.ColorDialogButton or Gtk.SpinButton
        or Gtk.Entry or Gtk.SearchEntry or Gtk.PasswordEntry or Gtk.TextView
        or Gtk.Switch or Gtk.Scale or Gtk.CheckButton
        or Adw.EntryRow or Adw.SpinRow or Adw.ComboRow or Adw.SwitchRow
        or WebKit.WebView or Gtk.Popover or Gtk.WindowControls or Gtk.PopoverMenuBar;

    /// <summary>The a11y audit's role word for a widget it counts as a control.</summary>
    public static string? ControlKind(Gtk.Widget w) => w switch
    {
        WebKit.WebView => "document",
        Adw.EntryRow => "text",
        Adw.SpinRow => "spin",
        Adw.ComboRow => "combo",
        Adw.SwitchRow => "switch",
        Gtk.MenuButton => "menu button",
        Gtk.DropDown => "combo",
        Gtk.ColorDialogButton => "colour",
        Gtk.SpinButton => "spin",
        Gtk.SearchEntry or Gtk.Entry or Gtk.PasswordEntry or Gtk.TextView => "text",
        Gtk.Switch => "switch",
        Gtk.CheckButton => "check",
        Gtk.Scale => "slider",
        Gtk.ToggleButton => "toggle",
        Gtk.Button => "button",
        Gtk.ListView or Gtk.ListBox or Gtk.FlowBox => "list",
        // Strip tiles count as controls.
        Gtk.Box b when b.HasCssClass("rs-strip-tile") => "tile",
        _ => null
    };

    /// <summary>The control's own name right now, or "".</summary>
    public static string Own(Gtk.Widget w) => w switch
    {
        Adw.PreferencesRow p when AccessibleText.HasWords(p.GetTitle()) => p.GetTitle(),
        Gtk.CheckButton c when AccessibleText.HasWords(c.GetLabel()) => c.GetLabel() ?? "",
        Gtk.MenuButton m when AccessibleText.HasWords(m.GetLabel()) => m.GetLabel() ?? "",
        Gtk.Button b when AccessibleText.HasWords(b.GetLabel()) => b.GetLabel() ?? "",
        // A button without label text is named by the text inside it.
        Gtk.Button b => AccessibleText.HasWords(b.GetLabel()) ? b.GetLabel() ?? "" : ContentText(b),
        _ => ""
    };

    private static string ContentText(Gtk.Widget w) => w switch
    {
        Gtk.Label l when AccessibleText.HasWords(l.GetLabel()) => l.GetLabel() ?? "",
        _ => Children(w).Select(ContentText).FirstOrDefault(t => t.Length > 0) ?? ""
    };

    /// <summary>
    /// Names every control under <paramref name="root"/> that has no name yet and
    /// no words of its own: from its action row's title (with " on", " colour" or
    /// " unit" for a control that isn't the row's first), else from its tooltip,
    /// else from an entry's placeholder text.
    /// </summary>
    public static void LabelTree(Gtk.Widget root)
    {
        foreach (var w in Descendants(root))
        {
            // Preference rows are skipped because their title already names them.
            if (ControlKind(w) is not { } kind || kind == "document" || HasName(w) || AccessibleText.HasWords(Own(w))
                || w is Adw.PreferencesRow) continue;
            string? name = null;
            if (w.GetAncestor(Adw.ActionRow.GetGType()) is Adw.ActionRow row && AccessibleText.HasWords(row.GetTitle()))
            {
                // The row's first control gets the bare title; any later switch, colour or combo
                // gets a suffix, so a row "Border" with a spin then a colour button names them
                // "Border" and "Border colour". Other kinds get the bare title too. Identity is
                // compared by native handle, as in Names.
                name = FirstControl(row) is { } first && Ptr(first) == Ptr(w)
                    ? row.GetTitle()
                    : row.GetTitle() + (kind == "switch" ? " on" : kind == "colour" ? " colour" : kind == "combo" ? " unit" : "");
            }
            // Order of preference: row title, then tooltip, then placeholder; the first that
            // yields a name wins.
            name ??= w.GetTooltipText() is { Length: > 0 } tip ? AccessibleText.FromTooltip(tip) : null;
            // GTK 4's SearchEntry is not an Entry, so it needs its own case.
            name ??= w switch
            {
                // No other words: the placeholder is the caption.
                Gtk.SearchEntry s when AccessibleText.HasWords(s.GetPlaceholderText()) => s.GetPlaceholderText(),
                Gtk.Entry e when AccessibleText.HasWords(e.GetPlaceholderText()) => e.GetPlaceholderText(),
                _ => null
            };
            // Label records the name, so a second pass over the same tree skips this widget.
            if (name is not null) Label(w, name);
        }
    }

    /// <summary>
    /// Gives a field's control its caption's words, without the trailing colon.
    /// Nothing if the caption has no words or the control already has a name.
    /// </summary>
    public static void LabelField(Gtk.Widget field, string caption)
    {
        // All trailing colons go, and the spaces on both sides of them: "  Width : " becomes
        // "Width".
        var name = caption.Trim().TrimEnd(':').Trim();
        if (!AccessibleText.HasWords(name)) return;
        // A list or plain container is not named itself; its first non-list control takes the
        // caption.
        var target = ControlKind(field) is { } kind && kind != "list" ? field : FirstControl(field);
        if (target is null || HasName(target) || AccessibleText.HasWords(Own(target))) return;
        Label(target, name);
    }

    /// <summary>
    /// A dialog at its parent, with its fields named by <see cref="LabelTree"/>.
    /// </summary>
    public static void Present(Adw.Dialog dialog, Gtk.Widget parent)
    {
        // Named before Present, so the names are in place when the dialog first shows.
        if (dialog.GetChild() is { } content) LabelTree(content);
        dialog.Present(parent);
    }

    /// <summary>The first control under a widget that isn't a list.</summary>
    private static Gtk.Widget? FirstControl(Gtk.Widget row)
        => Descendants(row).FirstOrDefault(d => ControlKind(d) is { } k && k != "list");

    /// <summary>This container's whole subtree, every level (Gtk.Widget has neither Descendants nor AllChildren).</summary>
    public static IEnumerable<Gtk.Widget> Descendants(Gtk.Widget root)
    {
        foreach (var c in Children(root))
        {
            yield return c;
            // A composite control is yielded itself, but its inner parts are not, so a spin
            // button's text field is never named or counted on its own.
            if (!Composite(c)) foreach (var d in Descendants(c)) yield return d;
        }
    }

    public sealed class AuditResult
    {
        public List<string> Lines { get; } = [];
        public List<string> Unlabeled { get; } = [];
        public Dictionary<string, int> UnlabeledByRole { get; } = [];
        public int Elements, Named;
    }

    public static AuditResult Audit(Gtk.Window window, IEnumerable<(string Name, Gtk.Widget Popover)> extra)
    {
        var r = new AuditResult();
        r.Lines.Add($"window \"{window.GetTitle()}\"");
        var seen = new HashSet<nint>();
        Walk(window, r, 1, "", seen);
        // Popovers are their own trees, walked afterwards.
        var walked = new HashSet<nint>();
        foreach (var (name, p) in extra)
        {
            // A popover listed more than once in extra is walked only once; one the window walk
            // met was marked there but not entered.
            if (!walked.Add(Ptr(p)) || seen.Contains(Ptr(p)) && p is not Gtk.Popover) continue;
            r.Lines.Add($"also: {name}");
            seen.Remove(Ptr(p));
            Walk(p, r, 1, name, seen);
            // Walk does not enter a popover, so its contents are walked here.
            if (p is Gtk.Popover) foreach (var c in Children(p)) Walk(c, r, 1, name, seen);
        }
        return r;
    }

    private static void Walk(Gtk.Widget w, AuditResult r, int depth, string path, HashSet<nint> seen)
    {
        // The shared set keeps a widget from being counted twice across the window and the
        // popovers.
        if (!seen.Add(Ptr(w))) return;
        var here = path;
        if (ControlKind(w) is { } kind)
        {
            r.Elements++;
            // A name given through Label wins over the widget's own text.
            var name = Given(w) ?? Own(w);
            var line = new string(' ', 2 * depth) + kind + " " + w.GetType().Name;
            if (name.Length > 0) line += $" name=\"{name}\"";
            var help = w.GetTooltipText();
            // The listing cuts the tooltip to 70 characters; the Unlabeled entry keeps it whole.
            if (help?.Length > 0) line += $" help=\"{(help.Length > 70 ? help[..70] : help)}\"";
            if (!w.GetMapped()) line += " (not shown)";
            // A document counts in Elements but neither as named nor as unlabeled, so Named plus
            // the unlabeled count can be less than Elements.
            if (kind == "document") line += "  (web content: the page's own tree)";
            else if (AccessibleText.HasWords(name)) r.Named++;
            else
            {
                line += "   <-- UNLABELED";
                // GetValueOrDefault starts a role's first unlabeled count at 0.
                r.UnlabeledByRole[kind] = r.UnlabeledByRole.GetValueOrDefault(kind) + 1;
                r.Unlabeled.Add($"{path} > {kind} {w.GetType().Name}" + (help?.Length > 0 ? $" (tooltip \"{help}\")" : ""));
            }
            r.Lines.Add(line);
            // Path steps cut names to 24 characters, so "Background colour of selected cells"
            // shows as its first 24 characters.
            here = path + (path.Length > 0 ? " > " : "") + kind + (name.Length > 0 ? $" \"{(name.Length > 24 ? name[..24] : name)}\"" : "");
        }
        if (Composite(w)) return; // composite controls, web content and popovers are not walked into
        // Depth grows only below a control, so layout boxes between controls add no indent.
        foreach (var c in Children(w)) Walk(c, r, depth + (ControlKind(w) is null ? 0 : 1), here, seen);
    }

    // Names given through Label, keyed by the widget's native pointer.
    private static readonly Dictionary<nint, string> Names = [];
    private const string NamedMark = "allelin-a11y-named";
}
