/*
 * A thin control that paints a centred line, drawn stronger while hovered or dragged, and turns
 * left-button gestures into events. A single press captures the mouse and starts a drag. Each move
 * during the drag maps the screen cursor into Stage client coordinates and raises Dragged with
 * Stage.RatioFor of that point. Release ends capture and raises DragEnded. A double press raises
 * ResetRequested instead and starts no drag. Moves report nothing while Stage is null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The divider between the two panes of Split View. Dragging reports the ratio under the
/// cursor; a double-click asks for the split to be reset.</summary>
internal sealed class SplitGrip : Control
{
    private bool _hot;
    private bool _dragging;
    /// <summary>
    /// The default is a vertical line with the left-right split cursor, and the Vertical setter
    /// keeps the cursor and the line orientation in step.
    /// </summary>
    private bool _vertical = true;

    internal SplitStage Stage { get; set; }

    public event Action<double> Dragged;
    public event Action DragEnded;
    public event Action ResetRequested;

    public SplitGrip()
    {
        // StandardDoubleClick lets the second press arrive with a Clicks count of 2, and
        // ResizeRedraw repaints the line at the new centre after a resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardDoubleClick
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        Cursor = Cursors.VSplit;
        AccessibleName = "Split View divider";
        AccessibleRole = AccessibleRole.Grip;
    }

    public bool Vertical
    {
        get => _vertical;
        set
        {
            _vertical = value;
            Cursor = value ? Cursors.VSplit : Cursors.HSplit;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var canvas = new SolidBrush(Chrome.Canvas))
            e.Graphics.FillRectangle(canvas, ClientRectangle);

        using var line = new Pen(_hot || _dragging ? Chrome.BorderStrong : Chrome.Border);
        if (_vertical)
        {
            int x = Width / 2;
            e.Graphics.DrawLine(line, x, 0, x, Height);
            return;
        }
        int y = Height / 2;
        e.Graphics.DrawLine(line, 0, y, Width, y);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hot = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
            return;
        // A double press resets and returns before _dragging is set, so its release raises no
        // DragEnded.
        if (e.Clicks >= 2)
        {
            ResetRequested?.Invoke();
            return;
        }
        _dragging = true;
        // Capture keeps moves and the release coming to the grip even after the cursor leaves it
        // during a drag.
        Capture = true;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging || Stage == null)
            return;
        // It uses Cursor.Position instead of e.Location because the ratio is measured in Stage
        // coordinates, not in the grip's own.
        Dragged?.Invoke(Stage.RatioFor(Stage.PointToClient(Cursor.Position)));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A release with no drag in progress raises nothing.
        if (!_dragging)
            return;
        _dragging = false;
        Capture = false;
        Invalidate();
        DragEnded?.Invoke();
    }
}
