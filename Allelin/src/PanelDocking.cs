namespace Allelin;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Putting the palettes back: where a dragged panel lands — docked against the window's right edge or the right
/// column for Properties and the Markups List, or at one of the drawing's edges for the toolbar. No GTK here — the
/// widgets ask "drop here?" and get a band, or nothing.
/// </summary>
internal static class PanelDocking
{
    /// <summary>How close to a window edge the pointer has to be to count (in the view's scale-free points), and how far
    /// off the window still counts.</summary>
    public const double DropEdge = 48;

    /// <summary>
    /// SectionDrop applies this only past the window's right edge, while PaletteDrop grows the
    /// drawing by it on every side.
    /// </summary>
    public const double DropOutside = 16;

    /// <summary>The thickness of the highlighted band a toolbar drop shows along its edge.</summary>
    public const double BarBand = 40;

    /// <summary>The width of the highlighted band a column drop shows when there is no column to show.</summary>
    public const double ColumnBand = 220;

    /// <summary>The Dock button's text.</summary>
    public const string DockButtonText = "Dock";

    /// <summary>The window-level Dock All button's name and tip.</summary>
    public const string DockAllTitle = "Dock All Panels";
    public const string DockAllTip = "Put the tool palette, Properties, the Markups List and Layers back in the window";

    /// <summary>The palette's Dock button tip.</summary>
    public const string PaletteDockTip = "Dock the tools in the toolbar";

    /// <summary>Where to drop a dragged section, in window coordinates: over the right column, or against the window's
    /// right edge or just past it, it docks in the right column.</summary>
    public static PanelDrop SectionDrop(double x, double y, DropRect window, DropRect? column, double scale = 1)
    {
        if (y < window.Y || y >= window.Bottom)
        {
            return PanelDrop.None;
        }

        // The left limit is the window's own edge, but the right reaches DropOutside past it,
        // inclusive. With Right 1000 and scale 2, the right-edge band runs from 904 to 1032.
        if (x < window.X || x > window.Right + DropOutside * scale)
        {
            return PanelDrop.None;
        }

        // Over the column lands there, at any height.
        if (column is { W: > 0 } textures && x >= textures.X)
        {
            // W > 0 lets a collapsed column fall through to the edge band.
            return PanelDrop.RightColumn;
        }

        // Not over the column: the window's right edge band does it.
        return x >= window.Right - DropEdge * scale ? PanelDrop.RightColumn : PanelDrop.None;
    }

    /// <summary>The toolbar's new place, or none: when the pointer is over the drawing (or just outside it), in the band
    /// along the nearest of its top, left and right edges.</summary>
    public static PanelDrop PaletteDrop(
        double x,
        double y,
        DropRect drawing,
        double scale = 1)
    {
        // Both distances scale with the view: at scale 2 the edge band is 96 and the outside
        // margin 32.
        double edge = DropEdge * scale;
        double outside = DropOutside * scale;

        if (!drawing.Inflate(outside).Contains(x, y))
        {
            return PanelDrop.None;
        }

        // The nearest edge wins where two bands overlap (a corner).
        var options = new List<(double depth, PanelDrop drop)>();
        // Distances are signed and go negative once the pointer is past that edge. Math.Abs below
        // turns 10 points above the top into depth 10. No bottom band exists.
        double fromTop = y - drawing.Y;
        double fromLeft = x - drawing.X;
        double fromRight = drawing.Right - x;
        if (fromTop < edge)
        {
            options.Add((Math.Abs(fromTop), PanelDrop.ToolbarTop));
        }

        if (fromLeft < edge)
        {
            options.Add((Math.Abs(fromLeft), PanelDrop.ToolbarLeft));
        }

        if (fromRight < edge)
        {
            options.Add((Math.Abs(fromRight), PanelDrop.ToolbarRight));
        }

        // A corner can qualify for two bands, and the smaller distance wins. On a tie the band
        // added first (top, then left) wins, since MinBy keeps the first minimum.
        return options.Count == 0 ? PanelDrop.None : options.MinBy(n => n.depth).drop;
    }

    /// <summary>Where the drop lands, as the band the window highlights.</summary>
    public static DropRect Highlight(
        PanelDrop drop,
        DropRect drawing,
        DropRect? column,
        double scale = 1)
    {
        double bar = BarBand * scale;
        // RightColumn with no column shows a band 220 points wide, flush with the drawing's right
        // edge. None gets an empty rect.
        return drop switch
        {
            PanelDrop.RightColumn => column is { W: > 0 } textures ? textures : new(
                drawing.Right - ColumnBand * scale, drawing.Y, ColumnBand * scale, drawing.H),
            PanelDrop.ToolbarTop => new(drawing.X, drawing.Y, drawing.W, bar),
            PanelDrop.ToolbarLeft => new(drawing.X, drawing.Y, bar, drawing.H),
            PanelDrop.ToolbarRight => new(drawing.Right - bar, drawing.Y, bar, drawing.H),
            _ => new(0, 0, 0, 0),
        };
    }

    /// <summary>The toolbar position the edge implies, in <see cref="DockLayout"/>'s names.</summary>
    public static string? ToolbarPosition(PanelDrop drop) => drop switch
    {
        PanelDrop.ToolbarTop => DockLayout.Top,
        PanelDrop.ToolbarLeft => DockLayout.Left,
        PanelDrop.ToolbarRight => DockLayout.Right,
        _ => null,
    };
}
