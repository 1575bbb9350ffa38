namespace Allelin;

/// <summary>
/// Restyles a finished preferences page from code. Heading labels in a group's header
/// become group titles, and dimmed notes in a group's header or in a description become
/// group notes, or lead notes on a lead-note page. Action rows with a subtitle get their
/// suffix controls lined up with the row's title.
/// </summary>
internal static class SettingsLook
{
    /// <summary>Pixels from the top of a two-line row's title line to where its controls line up.</summary>
    public const int TitleTop = 8;

    /// <summary>The height of a folder list in a settings page.</summary>
    public const int FolderListHeight = 100;

    /// <summary>Restyles every action row and label below the given widget, recursively.</summary>
    public static void Apply(Gtk.Widget root, bool leadNote = false)
    {
        // The whole tree is collected before anything is restyled, so the walk never runs while
        // rows and labels are being changed.
        foreach (var child in Descendants(root).ToList())
        {
            switch (child)
            {
                case Adw.ActionRow row: TitleOnControl(row); break;
                case Gtk.Label label: Type(label, leadNote); break;
            }
        }
    }

    /// <summary>Types one finished label from where it sits: a heading label in a group header's
    /// labels box becomes a group title; a dimmed label in that box or with the description class
    /// becomes a group note, or a lead note when the page asks for one and it is not in a header.</summary>
    private static void Type(Gtk.Label label, bool leadNote)
    {
        var box = label.GetParent() as Gtk.Box;
        // A label counts as in a header only when its parent box has the "labels" class and that
        // box's parent box has the "header" class.
        var aboveHead = box is not null && box.HasCssClass("labels") && box.GetParent() is Gtk.Box header && header.HasCssClass("header");
        if (aboveHead && label.HasCssClass("heading"))
        {
            label.RemoveCssClass("heading");
            label.AddCssClass("rs-group-title");
        }
        else if (label.HasCssClass("dimmed") && (aboveHead || label.HasCssClass("description")))
        {
            label.RemoveCssClass("dimmed");
            label.RemoveCssClass("body");
            // Header notes stay group notes even on a lead-note page.
            label.AddCssClass(leadNote && !aboveHead ? "rs-form-lead" : "rs-group-note");
        }
    }

    /// <summary>Marks a row once and lines up its controls with its title whenever it is mapped
    /// or its subtitle changes while mapped.</summary>
    public static void TitleOnControl(Adw.ActionRow row)
    {
        // This class keeps the map and notify handlers from being attached twice when Apply runs
        // again over the same page.
        if (row.HasCssClass("rs-lined")) return;
        row.AddCssClass("rs-lined");
        row.OnMap += (_, _) => Line(row);
        // A subtitle change on an unmapped row waits for the map handler to line it up.
        row.OnNotify += (_, e) => { if (e.Pspec.GetName() == "subtitle" && row.GetMapped()) Line(row); };
        if (row.GetMapped()) Line(row);
    }
    /// <summary>With a subtitle, starts the row's labels at the top and sets each suffix control's top
    /// margin so it centres on the title line; without one, puts a row that had a subtitle back to
    /// centred labels and controls.</summary>
    private static void Line(Adw.ActionRow row)
    {
        if (row.GetChild() is not Gtk.Box body) return;
        Gtk.Box? labels = null, end = null;
        for (var c = body.GetFirstChild(); c is not null; c = c.GetNextSibling())
            if (c is Gtk.Box box)
            {
                if (box.HasCssClass("title")) labels = box; else if (box.HasCssClass("suffixes")) end = box;
            }
        if (labels?.GetFirstChild() is not Gtk.Label title || end is null) return;
        var twoLine = !string.IsNullOrEmpty(row.GetSubtitle());
        // A row that has never had a subtitle is left alone. The "rs-two-line" class marks rows
        // this method changed, so they can be put back.
        if (!twoLine && !row.HasCssClass("rs-two-line")) return;
        if (twoLine) row.AddCssClass("rs-two-line"); else row.RemoveCssClass("rs-two-line");
        labels.SetValign(twoLine ? Gtk.Align.Start : Gtk.Align.Center);
        // This is the pixel height of one line of title text in the title's own font.
        title.CreatePangoLayout("H").GetPixelSize(out _, out var titleLine);
        for (var c = end.GetFirstChild(); c is not null; c = c.GetNextSibling())
        {
            // The old top margin is cleared before measuring, so it is not counted in the natural
            // height. The bottom margin is taken off below.
            c.SetMarginTop(0);
            if (!twoLine) { c.SetValign(Gtk.Align.Center); continue; }
            c.Measure(Gtk.Orientation.Vertical, -1, out _, out var natural, out _, out _);
            var cell = natural - c.GetMarginBottom();
            // For example, a 24 px control with an 18 px title line gets floor(6 / 2) = 3, so its
            // top margin is 8 − 3 = 5.
            var top = TitleTop - (int)Math.Floor((cell - titleLine) / 2d);
            c.SetValign(Gtk.Align.Start);
            // A control more than 16 px taller than the title line gives a negative top, which is
            // held at 0.
            c.SetMarginTop(Math.Max(0, top));
        }
    }

    /// <summary>Every widget below the given one, first child through to the last.</summary>
    private static IEnumerable<Gtk.Widget> Descendants(Gtk.Widget w)
    {
        for (var child = w.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            yield return child;
            // This is depth-first: each child comes before its own descendants, then its next
            // sibling.
            foreach (var d in Descendants(child)) yield return d;
        }
    }
}
