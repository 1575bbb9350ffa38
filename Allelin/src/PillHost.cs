namespace Allelin;

/// <summary>Holds one borderless editor (a text box, a number box) inside a rounded field of a
/// given logical width, so the Properties rows' small fields match; the field's outline takes the
/// accent while the editor has the keyboard.</summary>
internal sealed class PillHost : Panel
{
    private readonly Control _editor;

    public PillHost(Control editor, int width)
    {
        _editor = editor;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        if (editor is TextBoxBase box) box.BorderStyle = BorderStyle.None;
        if (editor is UpDownBase upDown) upDown.BorderStyle = BorderStyle.None;
        Size = new Size(LogicalToDeviceUnits(width), editor.PreferredSize.Height + LogicalToDeviceUnits(8));
        Padding = new Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(4), LogicalToDeviceUnits(6), LogicalToDeviceUnits(4));
        editor.Dock = DockStyle.Fill;
        editor.GotFocus += (_, _) => Invalidate();
        editor.LostFocus += (_, _) => Invalidate();
        editor.EnabledChanged += (_, _) => Invalidate();
        Controls.Add(editor);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Chrome.Canvas);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var field = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        float radius = Chrome.Radius(DeviceDpi, 6);
        Chrome.FillRounded(g, _editor.Enabled ? _editor.BackColor : Chrome.Material, field, radius);
        using var path = Chrome.RoundedRect(field, radius);
        using var pen = new Pen(_editor.ContainsFocus ? Chrome.Accent : Chrome.Border);
        g.DrawPath(pen, path);
    }
}
