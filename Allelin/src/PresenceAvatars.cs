using System;
using System.Collections.Generic;
using System.Linq;
using Gtk;

namespace Allelin;

/// <summary>
/// The header's co-present avatar row: coloured initial circles ringed in the bar colour, with a
/// "more" pill for the rest. Clicking a circle reports that person. Hidden when nobody else is here.
/// </summary>
sealed class PresenceAvatars
{
    public DrawingArea Area { get; } = DrawingArea.New();

    /// <summary>Fired with the collaborator whose circle was clicked.</summary>
    public event Action<Collaborator>? PersonSelected;

    private IReadOnlyList<Collaborator> _people = System.Array.Empty<Collaborator>();

    public PresenceAvatars()
    {
        Area.SetVisible(false);
        Area.SetValign(Align.Center);
        Area.SetMarginStart(14);
        // Clickable like a button, but never takes keyboard focus.
        Area.SetFocusable(false);
        Area.SetCursorFromName("pointer");
        // Ceiling of 19.5 gives 20 pixels, leaving a pixel each side of the 18-pixel circles.
        Area.SetContentHeight((int)System.Math.Ceiling(19.5));
        Area.SetDrawFunc((_, cr, width, height) => Draw(cr, width, height));
        A11y.Role(Area, AccessibleRole.Button);
        var click = GestureClick.New();
        click.OnPressed += (_, e) =>
        {
            // The hit index can be negative or point past the list, for example on the pill or a
            // gap. Only real people are reported.
            var index = Presence.HitIndex(_people, e.X, e.Y, Area.GetHeight());
            if (index >= 0 && index < _people.Count)
            {
                PersonSelected?.Invoke(_people[index]);
            }
        };
        Area.AddController(click);
    }

    /// <param name="summary">Who is here, one person per line; used for the tooltip and the
    /// accessible label.</param>
    public void SetPeople(IReadOnlyList<Collaborator> people, string summary)
    {
        // Skip resizing and redrawing when nothing visible changed.
        var unchanged = people.Count == _people.Count &&
            people.Zip(_people).All(p => p.First.Client == p.Second.Client &&
                p.First.Name == p.Second.Name && p.First.Colour == p.Second.Colour &&
                p.First.Idle == p.Second.Idle);
        // The list is replaced even when unchanged, so clicks resolve against the caller's newest
        // objects. The tooltip and accessible label are refreshed because the summary can change
        // on its own.
        _people = people;
        Area.SetTooltipText(summary.Length > 0 ? summary : null);
        A11y.Label(Area, summary.Length > 0 ? "Collaborators: " + summary.Replace('\n', ',') : "Collaborators", "Go to their sheet");
        // Resizing is skipped only when the people match and the visibility already matches the
        // count.
        if (unchanged && Area.GetVisible() == (people.Count > 0))
        {
            return;
        }
        Area.SetVisible(people.Count > 0);
        // The width uses an estimate for the pill text. For example two characters give 12 px,
        // while Draw measures the real advance.
        Area.SetContentWidth((int)System.Math.Ceiling(
            Presence.Width(people, PillTextWidth(people))));
        Area.QueueDraw();
    }

    private static double PillTextWidth(IReadOnlyList<Collaborator> people)
        // An estimate of the "more" pill's text, 6px per character.
        => Presence.Extra(people) > 0 ? Presence.ExtraText(Presence.Extra(people)).Length * 6.0 : 0;

    private static (double R, double G, double B) Rgb(string hex)
    {
        var (r, g, b) = Theme.Rgb(hex) ?? (128, 128, 128);
        return (r / 255.0, g / 255.0, b / 255.0);
    }

    private void Draw(Cairo.Context cr, int width, int height)
    {
        if (_people.Count == 0)
        {
            return;
        }
        var pal = Theme.For(Chrome.IsDark);
        var drawn = Presence.Shown(_people);
        const double diameter = 18;
        // Centres the 18-px circles vertically: a height of 20 gives top 1.
        var top = (height - diameter) / 2;
        // The circles' ring is painted in the bar colour so it blends with the header.
        var backplate = Rgb(pal.Bar);
        cr.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
        // Drawn from last to first, so earlier entries paint over later ones where they meet.
        for (var i = drawn.Count - 1; i >= 0; i--)
        {
            var person = drawn[i];
            var x = Presence.CircleLeft(i) + diameter / 2;
            var y = top + diameter / 2;
            cr.NewPath();
            cr.Arc(x, y, diameter / 2, 0, 2 * System.Math.PI);
            cr.SetSourceRgb(backplate.R, backplate.G, backplate.B);
            cr.LineWidth = 3;
            // The 3-px ring is centred on the circle's edge. The fill that follows covers its
            // inner half, leaving 1.5 px of bar colour outside.
            cr.StrokePreserve();
            var (r, g, b) = Rgb(person.Colour);
            // Idle collaborators fade through the person's own alpha.
            cr.SetSourceRgba(r, g, b, person.Alpha);
            cr.Fill();
            var (ir, ig, ib) = Rgb(person.InkText ? "#16181D" : "#FFFFFF");    // dark or white initials, whichever the colour needs
            // Initials fade with the avatar.
            cr.SetSourceRgba(ir, ig, ib, person.TextAlpha);
            cr.SetFontSize(8);
            var ext = default(Cairo.TextExtents);
            cr.TextExtents(person.Initials, out ext);
            // Centres the ink of the initials on the circle using their bearings. The extra 0.5
            // nudges them down.
            cr.MoveTo(x - (ext.Width / 2 + ext.XBearing),
                      y + 0.5 - (ext.Height / 2 + ext.YBearing));
            cr.ShowText(person.Initials);
        }
        var extra = Presence.Extra(_people);
        if (extra > 0)
        {
            var (foreR, foreG, foreB) = Rgb(pal.BarForeground);
            var text = Presence.ExtraText(extra);
            cr.SetFontSize(9.5);
            var tExt = default(Cairo.TextExtents);
            cr.TextExtents(text, out tExt);
            const double pillH = diameter - 2;
            // The pill is the text advance plus 5 px of padding each side.
            var pillW = tExt.XAdvance + 10;
            var x = Presence.PillLeft(_people);
            var pillY = top + 1;
            const double pillR = pillH / 2;
            // The capsule path is rebuilt because Fill consumes it before the stroke.
            void Pill()
            {
                cr.NewPath();
                // Two half-circle arcs of radius 8 (half the 16-px height) form the capsule's
                // ends.
                cr.Arc(x + pillW - pillR, pillY + pillR, pillR, -System.Math.PI / 2, System.Math.PI / 2);
                cr.Arc(x + pillR, pillY + pillR, pillR, System.Math.PI / 2, 3 * System.Math.PI / 2);
                cr.ClosePath();
            }
            Pill();
            cr.SetSourceRgba(foreR, foreG, foreB, 0.16);
            cr.Fill();
            Pill();
            cr.SetSourceRgba(foreR, foreG, foreB, 0.35);
            cr.LineWidth = 1;
            cr.Stroke();
            cr.SetSourceRgb(foreR, foreG, foreB);
            cr.MoveTo(x + pillW / 2 - (tExt.Width / 2 + tExt.XBearing),
                      pillY + pillH / 2 - (tExt.Height / 2 + tExt.YBearing));
            cr.ShowText(text);
        }
    }
}
