/*
 * Collects a signature either as mouse strokes on a pad or as the typed name in a signature face.
 * On Save it renders the signature to a trimmed, transparent PNG and wraps it as a Tool Chest
 * entry, adding an initials entry when typing with the box checked. Ask shows the dialog modally
 * and returns the entries only on OK. Changed runs after each input change to refresh the initials
 * box, the Save button and the pad. Paint draws both the on-screen pad and the off-screen bitmaps.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Draw or type one's signature, optionally with initials, and hand the result back to be saved
/// as Tool Chest entries (the Windows twin of the GTK dialog; the rules are <see cref="Signatures"/>).
/// </summary>
internal sealed class SignatureDialog : Form
{
    private readonly TextBox _name = new() { Width = 300, AccessibleName = "Name" };
    private readonly RadioButton _draw = new() { Text = "Draw", AutoSize = true, Checked = true };
    private readonly RadioButton _type = new() { Text = "Type", AutoSize = true };
    private readonly ComboBox _ink = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Ink" };
    private readonly CheckBox _withInitials = new() { AutoSize = true };
    private readonly Panel _pad = new() { Width = 450, Height = 140, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Signature pad" };
    private readonly Button _save = new() { Text = "Save Signature", AutoSize = true };
    /// <summary>
    /// One list of points per press-and-drag; a stroke with a single point is never drawn and does
    /// not count towards saving.
    /// </summary>
    private readonly List<List<Point>> _strokes = [];
    /// <summary>
    /// Chosen from the installed font families; when empty, Paint falls back to the generic serif.
    /// </summary>
    private readonly string _face;
    /// <summary>
    /// Filled only by Save, so it stays null after a cancel.
    /// </summary>
    private List<JsonObject>? _entries;

    private Signatures.Mode Mode => _draw.Checked ? Signatures.Mode.Draw : Signatures.Mode.Type;
    /// <summary>
    /// Math.Max turns a missing selection (-1) into the first ink.
    /// </summary>
    private Color Ink => ColorTranslator.FromHtml(Signatures.Inks[Math.Max(0, _ink.SelectedIndex)].Hex);

    private SignatureDialog(string who)
    {
        Text = "Add Signature";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _name.Text = who;
        _face = Signatures.DefaultFace(FontFamily.Families.Select(f => f.Name));
        foreach (var (name, _) in Signatures.Inks) _ink.Items.Add(name);
        _ink.SelectedIndex = 0;

        // A left press starts a new stroke at the pointer.
        _pad.MouseDown += (_, e) => { if (Mode == Signatures.Mode.Draw && e.Button == MouseButtons.Left) { _strokes.Add([e.Location]); Changed(); } };
        // Moving with the left button held extends the last stroke; the count check covers a move
        // that arrives before any stroke exists.
        _pad.MouseMove += (_, e) => { if (Mode == Signatures.Mode.Draw && e.Button == MouseButtons.Left && _strokes.Count > 0) { _strokes[^1].Add(e.Location); Changed(); } };
        // Pad painting uses the pad's size and the smaller 36-pixel text.
        _pad.Paint += (_, e) => Paint(e.Graphics, _pad.Width, _pad.Height, false);
        var clear = new Button { Text = "Clear", AutoSize = true };
        clear.Click += (_, _) => { _strokes.Clear(); Changed(); };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        _save.Click += (_, _) => Save();
        // Only _draw's event is hooked: choosing Type unchecks Draw, which raises it too.
        _draw.CheckedChanged += (_, _) => Changed();
        _name.TextChanged += (_, _) => Changed();
        _ink.SelectedIndexChanged += (_, _) => Changed();

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        layout.Controls.Add(Line(_draw, _type));
        layout.Controls.Add(Line(new Label { Text = "Name:", AutoSize = true }, _name));
        layout.Controls.Add(_pad);
        layout.Controls.Add(Line(new Label { Text = "Ink:", AutoSize = true }, _ink, _withInitials, clear));
        layout.Controls.Add(Line(_save, cancel));
        Controls.Add(layout);
        AcceptButton = _save;
        CancelButton = cancel;
        Changed();
    }

    /// <summary>The Tool Chest entries for the saved signature (and initials), or null when cancelled.</summary>
    public static List<JsonObject>? Ask(IWin32Window owner, string who)
    {
        using var dialog = new SignatureDialog(who);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._entries : null;
    }

    static FlowLayoutPanel Line(params Control[] controls)
    {
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 4) };
        line.Controls.AddRange(controls);
        return line;
    }

    void Changed()
    {
        _withInitials.Text = Signatures.InitialsCheckText(Mode);
        _withInitials.Enabled = Mode == Signatures.Mode.Type;
        // Save is enabled from the mode, the name and whether any stroke has at least two points.
        _save.Enabled = Signatures.CanSave(Mode, _name.Text, _strokes.Any(s => s.Count > 1), false);
        _pad.Invalidate();
    }

    /// <summary>The ink strokes or the typed name; on a transparent picture when saving.</summary>
    void Paint(Graphics g, int width, int height, bool picture, string? text = null)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // Strokes are drawn only in Draw mode with no explicit text; given text, such as initials,
        // always takes the text path.
        if (Mode == Signatures.Mode.Draw && text == null)
        {
            using var pen = new Pen(Ink, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // DrawLines needs at least two points, hence the filter.
            foreach (var stroke in _strokes.Where(s => s.Count > 1)) g.DrawLines(pen, stroke.ToArray());
            return;
        }
        // Saved pictures use 72-pixel text, twice the pad's 36, centred in the given rectangle.
        using var font = new Font(_face.Length > 0 ? _face : FontFamily.GenericSerif.Name, picture ? 72 : 36, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Ink);
        g.DrawString(text ?? _name.Text.Trim(), font, brush, new RectangleF(0, 0, width, height),
            new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
    }

    /// <summary>A transparent picture of the ink, cut to its visible pixels, as PNG.</summary>
    (byte[] Png, double Aspect) Picture(int width, int height, string? text = null)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.Transparent); Paint(g, width, height, true, text); }
        // Rows are copied one by one because the bitmap's stride can be wider than width × 4; the
        // array is packed tightly.
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
        bitmap.UnlockBits(data);
        // SignaturePicture's Trimmed result gives the cut pixels, their size and the aspect
        // returned with the PNG.
        var trimmed = new SignaturePicture(pixels, width, height).Trimmed();
        using var cut = new Bitmap(trimmed.Width, trimmed.Height, PixelFormat.Format32bppArgb);
        var target = cut.LockBits(new Rectangle(0, 0, trimmed.Width, trimmed.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // The copy back writes each packed row at the target's own stride.
        for (var y = 0; y < trimmed.Height; y++)
            System.Runtime.InteropServices.Marshal.Copy(trimmed.Pixels, y * trimmed.Width * 4, target.Scan0 + y * target.Stride, trimmed.Width * 4);
        cut.UnlockBits(target);
        using var png = new MemoryStream();
        cut.Save(png, ImageFormat.Png);
        return (png.ToArray(), trimmed.Aspect);
    }

    void Save()
    {
        var name = _name.Text.Trim();
        // Checks again with the trimmed name and beeps instead of saving when nothing can be
        // saved.
        if (!Signatures.CanSave(Mode, name, _strokes.Any(s => s.Count > 1), false)) { System.Media.SystemSounds.Beep.Play(); return; }
        // The ink's hex is stored with the entry, from the same clamped index as Ink.
        var ink = Signatures.Inks[Math.Max(0, _ink.SelectedIndex)].Hex;
        var how = Mode == Signatures.Mode.Draw ? "drawn" : "typed";
        // A typed name is drawn at twice the pad's text size, so it stays sharp when placed.
        var (png, aspect) = Mode == Signatures.Mode.Draw ? Picture(_pad.Width, _pad.Height) : Picture(900, 280);
        _entries = [Signatures.Entry(name, png, aspect, how, false, ink)];
        if (Mode == Signatures.Mode.Type && _withInitials.Checked)
        {
            // Initials are rendered from InitialsOf(name) into a 300 × 190 picture and saved as a
            // second entry, flagged true.
            var (initials, initialsAspect) = Picture(300, 190, Signatures.InitialsOf(name));
            _entries.Add(Signatures.Entry(name, initials, initialsAspect, how, true, ink));
        }
        // Setting OK closes the dialog, and Ask then returns _entries.
        DialogResult = DialogResult.OK;
    }
}
