using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>The status band's avatars of the others in a synced document: up to four overlapping
/// circles with initials, a "+n" pill for the rest, the summary as the tip. Clicking a person goes
/// to their sheet. The layout and hit testing are <see cref="Presence"/>'s.</summary>
internal sealed class PresenceAvatarsItem : ToolStripItem
{
    private IReadOnlyList<Collaborator> _people = Array.Empty<Collaborator>();

    public PresenceAvatarsItem()
    {
        AutoSize = false;
        AutoToolTip = false;
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = "Collaborators";
        Visible = false;
    }

    /// <summary>Raised with the person whose avatar was clicked.</summary>
    public event Action<Collaborator>? PersonSelected;

    public bool HasPeople => _people.Count > 0;

    public void SetPeople(IReadOnlyList<Collaborator> people, string summary)
    {
        _people = people;
        ToolTipText = AccessibleDescription = summary;
        using var font = new Font(Font, FontStyle.Bold);
        double pill = Presence.Extra(people) > 0
            ? TextRenderer.MeasureText(Presence.ExtraText(Presence.Extra(people)), font).Width : 0;
        Width = (int)Math.Ceiling(Presence.Width(people, pill));
        Visible = HasPeople;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var shown = Presence.Shown(_people);
        float d = 18, top = (Height - d) / 2f;
        using var font = new Font(Font.FontFamily, 7f, FontStyle.Bold);
        // Drawn back to front, so the first person sits on top where circles overlap.
        for (int i = shown.Count - 1; i >= 0; i--)
        {
            var person = shown[i];
            var rect = new RectangleF((float)Presence.CircleLeft(i), top, d, d);
            Color colour = Chrome.Alpha(Chrome.Hex(person.Colour), person.Alpha);
            using (var fill = new SolidBrush(colour)) g.FillEllipse(fill, rect);
            using (var ring = new Pen(Chrome.Bar, 1.5f)) g.DrawEllipse(ring, rect);
            Color ink = Chrome.Alpha(person.InkText ? Color.Black : Color.White, person.TextAlpha);
            TextRenderer.DrawText(g, person.Initials, font, Rectangle.Round(rect), ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        int extra = Presence.Extra(_people);
        if (extra > 0)
        {
            float left = (float)Presence.PillLeft(_people);
            var pill = new RectangleF(left, top, Width - left - 2, d);
            Chrome.FillRounded(g, Chrome.Alpha(Chrome.BarForeground, 0.15), pill, d / 2);
            TextRenderer.DrawText(g, Presence.ExtraText(extra), font, Rectangle.Round(pill), Chrome.BarForeground,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        int i = Presence.HitIndex(_people, e.X, e.Y, Height);
        if (e.Button == MouseButtons.Left && i >= 0) PersonSelected?.Invoke(_people[i]);
    }
}
