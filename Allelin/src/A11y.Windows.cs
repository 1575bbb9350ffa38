using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>
/// Accessibility helpers: naming controls for a screen reader, and an audit
/// of the accessible tree that reports what is left unlabeled.
/// </summary>
internal static class A11y
{
    private const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    #region Labelling

    /// <summary>Name a control, and word it, for a screen reader.</summary>
    public static void Name(Control control, string name, string? description = null, AccessibleRole? role = null)
    {
        control.AccessibleName = name;
        if (description is not null) control.AccessibleDescription = description;
        if (role is { } r) control.AccessibleRole = r;
    }

    /// <summary>Name a menu item or tool-strip control, and word it.</summary>
    public static void Name(ToolStripItem item, string name, string? description = null, AccessibleRole? role = null)
    {
        item.AccessibleName = name;
        if (description is not null) item.AccessibleDescription = description;
        if (role is { } r) item.AccessibleRole = r;
        // A ToolStripControlHost is read as the control it wraps: word both,
        // so the label is read while the control has focus.
        if (item is ToolStripControlHost host && host.Control is { } c)
        {
            c.AccessibleName = name;
            if (description is not null) c.AccessibleDescription = description;
        }
    }

    /// <summary>
    /// Word a control's description by its state: <paramref name="why"/> is
    /// spoken when the control is off, <paramref name="whenOn"/> when it is on.
    /// </summary>
    public static void Why(Control control, bool enabled, string why, string? whenOn = null)
        => control.AccessibleDescription = enabled ? whenOn : why;

    /// <summary>
    /// Word every unnamed field under a root: the caption of the grid row it
    /// sits in first, else its placeholder, else its tooltip. Tool-strip items
    /// are worded from their hosted control or tooltip. Controls already
    /// carrying a name keep it.
    /// </summary>
    public static void LabelTree(Control root, System.Windows.Forms.ToolTip? tips = null)
    {
        foreach (var c in Descendants(root))
            if (c is ToolStrip strip)
            {
                foreach (var item in strip.Items.Cast<ToolStripItem>())
                    LabelItem(item);
            }
            else if (string.IsNullOrEmpty(c.AccessibleName)
                && (c is TextBoxBase || c is ComboBox || c is UpDownBase
                    || c is ListBox || c is ListView || c is TrackBar || c is DateTimePicker
                    || (c is ButtonBase && !AccessibleText.HasWords(c.Text))
                    || (c is Button { Image: not null })))
                if (RowCaption(c) is { } caption)
                    c.AccessibleName = caption;
                else if (Placeholder(c) is { } hint)
                    c.AccessibleName = hint;
                else if ((tips?.GetToolTip(c) is { Length: > 0 } tip
                        ? AccessibleText.FromTooltip(tip) : null) is { } said)
                    c.AccessibleName = said;
    }

    /// <summary>
    /// Apply an .resx-generated name table (<see cref="AccessibleNames"/>) to the
    /// fields of its owner, walking it and its base types by field name only
    /// (<see cref="BindingFlags.DeclaredOnly"/>). Returns how many were named.
    /// </summary>
    public static int Apply(object owner)
    {
        var names = AccessibleNames.For(owner.GetType().Name).ToList();
        var named = 0;
        // With no entries for this type the reflection walk is skipped.
        if (names.Count == 0) return 0;
        // Fields are looked up declared-only on each type from the owner up to, but not including,
        // object, so private fields of base forms are reached as well.
        for (var t = owner.GetType(); t is not null && t != typeof(object); t = t.BaseType)
            foreach (var n in names)
            {
                // A field that is null, absent, or neither a Control nor a ToolStripItem is
                // skipped and not counted.
                if (t.GetField(n.Field, Fields)?.GetValue(owner) is Control c)
                {
                    Name(c, n.Name, n.Help);
                    named++;
                }
                else if (t.GetField(n.Field, Fields)?.GetValue(owner) is ToolStripItem item)
                {
                    Name(item, n.Name, n.Help);
                    named++;
                }
            }
        return named;
    }

    /// <summary>
    /// Word a field from a caption shown beside it: the row itself when it is
    /// a field, else the first field under the row. A field that already has
    /// a name keeps it.
    /// </summary>
    public static void NameField(Control row, string caption)
    {
        static bool IsField(Control f) =>
            f is TextBoxBase or ComboBox or UpDownBase or ListBox or ListView or TrackBar or DateTimePicker
            || (f is ButtonBase { Image: not null });
        // Trailing colons and spaces are dropped, so "Width: " is read as "Width".
        var label = caption.Trim().TrimEnd(':').Trim();
        if (!AccessibleText.HasWords(label)) return;
        var field = IsField(row) ? row : Descendants(row).FirstOrDefault(IsField);
        if (field is not null && string.IsNullOrEmpty(field.AccessibleName))
            field.AccessibleName = label;
    }

    private static void LabelItem(ToolStripItem item)
    {
        // Separators and labels are text, not controls to name, and an existing name is kept.
        if (!string.IsNullOrEmpty(item.AccessibleName)
            || item is ToolStripSeparator or ToolStripLabel) return;
        var hosted = (item as ToolStripControlHost)?.Control;
        if (hosted is not null && !string.IsNullOrEmpty(hosted.AccessibleName))
        {
            // A hosted control's name is copied up so the item and the control it wraps read
            // alike.
            item.AccessibleName = hosted.AccessibleName;
            return;
        }
        // A plain item with words of its own is already read by its text; a host is still named
        // from its tooltip.
        if (AccessibleText.HasWords(item.Text) && hosted is null) return;
        if (item.ToolTipText is { Length: > 0 } tip)
            Name(item, AccessibleText.FromTooltip(tip), tip);
    }

    /// <summary>The caption of the grid row a control sits in: the control
    /// (or a wrapper up to four levels above it) is looked up in its
    /// TableLayoutPanel, and a non-empty Label one column left is the caption.
    /// When the control is not the first field of its wrapped cell, its own
    /// words (or " unit" for a combo) are added to the caption.</summary>
    private static string? RowCaption(Control c)
    {
        Control start = c;
        for (var i = 0; i < 4; i++)
            start = start.Parent is TableLayoutPanel or null ? start : start.Parent;
        if (start.Parent is not TableLayoutPanel tlp) return null;
        var p = tlp.GetPositionFromControl(start);
        // Column 0 has no cell to its left, and a row of -1 means the control is not in the grid.
        if (p.Column <= 0 || p.Row < 0) return null;
        var said = tlp.GetControlFromPosition(p.Column - 1, p.Row) is Label lbl ? lbl.Text : null;
        if (said is not { Length: > 0 }) return null;
        var caption = said.Trim().TrimEnd(':').Trim();
        if (caption.Length == 0) return null;
        // When a second field shares a wrapped cell, the caption alone would duplicate the first
        // field's name, so the control's own words, or " unit" for a combo, tell them apart.
        if (start != c && FirstField(start) is { } moved && moved != c)
        {
            return caption + (AccessibleText.HasWords(c.Text) && c is not TextBoxBase && c is not ComboBox
                ? ", " + c.Text
                : c is ComboBox ? " unit" : "");
        }
        return caption;
    }

    /// <summary>The first field in a cell: an edit box, combo, spinner or
    /// button.</summary>
    private static Control? FirstField(Control cell) =>
        Descendants(cell).FirstOrDefault(
            d => d is TextBoxBase or ComboBox or UpDownBase or ButtonBase);

    /// <summary>The hint a sighted user reads from a text box's placeholder,
    /// its trailing ellipsis or dots dropped.</summary>
    private static string? Placeholder(Control c) =>
        c is TextBox { PlaceholderText: { Length: > 0 } } tb
            ? tb.PlaceholderText.TrimEnd('…', '.')
            : null;

    #endregion

    /// <summary>
    /// Label <paramref name="root"/>'s tree once its handle exists, and again
    /// whenever a control is added anywhere under it. The labelling is queued
    /// with BeginInvoke, at most once at a time, so a subtree still being
    /// built is not named half-way.
    /// </summary>
    public static void Watch(Control root, System.Windows.Forms.ToolTip? tips = null)
    {
        var queued = false;
        void Label()
        {
            // At most one labelling pass is queued, however many controls are added before it
            // runs, and none is queued before a handle exists, since BeginInvoke needs one.
            if (queued || root.IsDisposed || !root.IsHandleCreated) return;
            queued = true;
            // The flag is cleared before labelling, so controls added during the pass queue
            // another.
            root.BeginInvoke(new Action(() => { queued = false; if (!root.IsDisposed) LabelTree(root, tips); }));
        }
        void Attach(Control c)
        {
            // Controls added later are watched too, so subtrees built after the first pass are
            // still labelled.
            c.ControlAdded += (_, e) => { if (e.Control is { } added) Attach(added); Label(); };
            foreach (Control kid in c.Controls) Attach(kid);
        }
        Attach(root);
        // Controls added before the handle existed are labelled once it is created.
        root.HandleCreated += (_, _) => Label();
    }

    /// <summary>All descendants of a control.</summary>
    public static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            // The internals of a spinner, combo or date picker are theirs
            // alone, and a WebView2's content is not walked.
            if (c is not (UpDownBase or ComboBox or WebView2 or DateTimePicker))
                foreach (var g in Descendants(c)) yield return g;
        }
    }
    #region appctl a11y-audit --ui

    // Roles that should carry a name.
    private static readonly HashSet<AccessibleRole> NamedRoles =
    [
        AccessibleRole.PushButton, AccessibleRole.CheckButton, AccessibleRole.RadioButton,
        AccessibleRole.ComboBox, AccessibleRole.Text, AccessibleRole.List,
        AccessibleRole.Slider, AccessibleRole.SpinButton, AccessibleRole.ButtonDropDown,
        AccessibleRole.ButtonMenu, AccessibleRole.SplitButton, AccessibleRole.Link,
        AccessibleRole.PageTab, AccessibleRole.Outline, AccessibleRole.Table,
    ];

    public sealed class AuditResult
    {
        public List<string> Lines { get; } = [];
        public int Elements;
        public int Named;
        public List<string> Unlabeled { get; } = [];
        /// <summary>Per-role unlabeled count.</summary>
        public Dictionary<string, int> UnlabeledByRole { get; } = [];
    }

    /// <summary>
    /// Build the accessible tree the way a screen reader sees it - the
    /// controls' AccessibilityObjects walked from the form, then each hidden
    /// pane not already reached - with one line per element and every
    /// element of a role that should be named but is not marked UNLABELED.
    /// </summary>
    public static AuditResult Audit(Form form, IEnumerable<(string Name, Control Pane)> hiddenPanes)
    {
        var r = new AuditResult();
        r.Lines.Add($"window \"{form.Text}\"");
        var seen = new HashSet<object>();
        // The form itself gets the window line above; Walk adds no element line for a Form.
        Walk(form, r, 1, "", seen);
        foreach (var (name, pane) in hiddenPanes)
        {
            // A pane already reached from the form is not listed a second time.
            if (seen.Contains(pane)) continue;
            r.Lines.Add($"hidden pane: {name}");
            Walk(pane, r, 1, name, seen);
        }
        return r;
    }

    private static void Walk(Control c, AuditResult r, int depth, string path, HashSet<object> seen)
    {
        // Each control is walked once, so a pane reachable both from the form and from the hidden
        // list is reported only once.
        if (!seen.Add(c)) return; // cycle guard
        if (c is not Form)
        {
            var ao = c.AccessibilityObject;
            path = Element(r, depth, path, ao.Role,
                Safe(() => ao.Name), Safe(() => ao.Description), Safe(() => ao.Value),
                c.Visible ? "" : " (hidden)", c.GetType().Name);
        }
        if (c is WebView2)
        {
            // The rendered page has its own accessible tree; this line keeps
            // the audit from reading as if the page did not exist.
            r.Lines.Add(new string(' ', depth * 2 + 2) + "(web content: the page's own tree)");
            return;
        }
        if (c is ToolStrip strip)
            foreach (ToolStripItem item in strip.Items.Cast<ToolStripItem>())
            {
                // Separators are skipped, and so are hosted controls: their
                // accessibility object is the wrapped control's.
                if (item is ToolStripSeparator or ToolStripControlHost) continue;
                var ao = item.AccessibilityObject;
                Element(r, depth + 1, path, ao.Role, Safe(() => ao.Name), Safe(() => ao.Description),
                    "", item.Available ? "" : " (hidden)", item.GetType().Name);
            }
        // Owner-drawn controls expose their tiles as accessible children
        // rather than as child controls.
        if (c is Filmstrip or RecentGrid)
        {
            var cao = c.AccessibilityObject;
            int cnt = cao.GetChildCount();
            for (int i = 0; i < cnt; i++)
            {
                var k = cao.GetChild(i);
                // A null child is skipped rather than ending the tile listing.
                if (k is null) continue;
                Element(r, depth + 1, path, k.Role,
                    Safe(() => k.Name), Safe(() => k.Description), "", "", "tile");
            }
        }
        // The inner parts of a spinner, combo or date picker belong to it.
        if (c is UpDownBase or ComboBox or DateTimePicker) return;
        foreach (Control kid in c.Controls) Walk(kid, r, depth + 1, path, seen);
    }
    /// <summary>
    /// Reads one AccessibilityObject property, treating an
    /// InvalidOperationException, COMException or NotSupportedException from
    /// the read as an empty string.
    /// </summary>
    private static string Safe(Func<string?> read)
    {
        try { return read() ?? ""; }
        catch (Exception x) when (x is InvalidOperationException
            or System.Runtime.InteropServices.COMException
            or NotSupportedException) { return ""; }
    }

    private static string Element(AuditResult r, int depth, string path, AccessibleRole role,
        string name, string help, string value, string suffix, string type)
    {
        r.Elements++;
        var line = new string(' ', depth * 2) + role.ToString().ToLowerInvariant();
        if (name.Length > 0) line += $" name=\"{name}\"";
        if (value.Length > 0) line += $" value=\"{Trim(value, 60)}\"";
        if (help.Length > 0) line += $" help=\"{Trim(help, 70)}\"";
        line += suffix;
        // Only roles in NamedRoles count toward Named or UNLABELED; other roles are listed without
        // judgement.
        if (NamedRoles.Contains(role))
        {
            // A name without words, such as punctuation only, counts as unlabeled.
            if (AccessibleText.HasWords(name))
                r.Named++;
            else
            {
                line += "   <-- UNLABELED";
                var rs = role.ToString().ToLowerInvariant();
                // Counts start at zero for a role first seen unlabeled.
                r.UnlabeledByRole[rs] = r.UnlabeledByRole.GetValueOrDefault(rs) + 1;
                r.Unlabeled.Add($"{path} > {rs} {type}");
            }
        }
        r.Lines.Add(line);
        // The path returned names this element for its children; names are cut to 24 characters to
        // keep paths short.
        return path + (path.Length > 0 ? " > " : "") + (name.Length > 0 ? $"{role} \"{Trim(name, 24)}\"" : role.ToString());
    }

    /// <summary>
    /// Cuts to the first n characters with no ellipsis; e.g. a 100-character help text with n of 70
    /// keeps 70.
    /// </summary>
    private static string Trim(string s, int n) => s.Length <= n ? s : s[..n];

    #endregion
}
