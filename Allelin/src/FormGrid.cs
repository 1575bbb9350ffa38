using System;
using Adw;
using Gio;
using Gtk;
using Pango;

namespace Allelin;

// -------------------- form machinery --------------------

// The dialogs' rows: a Gtk.Grid, one row per call, the caption in column 0 right-aligned to the style's LabelWidth, the field in column 1.
// Rows stand one row spacing apart; `Section()` makes the gap above the next row the style's section spacing instead.
internal sealed class FormGrid
{
    public FormStyle Style { get; }

    public Grid Grid { get; } = Grid.New();

    /// <summary>
    /// The next free grid row. Row, Value and Span each fill it and move on by one, so RowCount
    /// equals the rows attached.
    /// </summary>
    private int _row;

    /// <summary>
    /// Set by Section and taken by the next Row or Value. Span does not take it, so a pending gap
    /// passes over a spanning row.
    /// </summary>
    private bool _sectionNext;

    // Dropdowns in one column pop up as one width (see `Fit`).  A Gtk.SizeGroup in Horizontal mode: its children keep
    // their own height.
    private readonly SizeGroup _popups = SizeGroup.New(SizeGroupMode.Horizontal);

    public FormGrid(FormStyle style)
    {
        Style = style;
        Grid.SetRowSpacing((uint)style.RowSpacing);
        Grid.SetColumnSpacing((uint)style.Gutter);
        Grid.AddCssClass(style.CssClass);
    }

    public int RowCount => _row;

    // Opens a group: the next row gets the extra gap above it.  The first row's group takes none.
    public void Section()
    {
        // Before any row this stays false, and calling it twice before a row is the same as once.
        _sectionNext = _row > 0;
    }

    // Adds the section gap above the next row's widgets: the section spacing less the row spacing the grid already gives.
    private void Place(params Widget[] widgets)
    {
        if (!_sectionNext)
        {
            return;
        }
        _sectionNext = false;
        foreach (Widget w in widgets)
        {
            // The grid already puts RowSpacing between rows, so only the difference is added, on
            // top of any margin the widget has. A section spacing of 18 with rows 6 apart adds 12
            // px. Null entries are skipped.
            w?.SetMarginTop(w.GetMarginTop() + Style.SectionSpacing - Style.RowSpacing);
        }
    }

    public Label Row(string label, Widget field, FormWidth width = FormWidth.Natural, Widget? labelFor = null, bool tall = false)
    {
        Label caption = Label(label, tall);
        // The mnemonic goes to labelFor only. The accessible name goes to labelFor when given,
        // otherwise to the field.
        if (labelFor is not null)
        {
            caption.SetMnemonicWidget(labelFor);
        }
        A11y.LabelField(labelFor ?? field, label);
        Grid.Attach(caption, 0, _row, 1, 1);
        Fit(field, width);
        // Place runs before Attach and takes caption and field together, so both cells of the row
        // move down by the same gap and stay level.
        Place(caption, field);
        Grid.Attach(field, 1, _row, 1, 1);
        _row++;
        return caption;
    }

    // No caption: the field stands in column 1: a band's check boxes, a table, a note.
    public void Value(Widget field, FormWidth width = FormWidth.Natural)
    {
        Fit(field, width);
        Place(field);
        Grid.Attach(field, 1, _row, 1, 1);
        _row++;
    }

    // Full width, across both columns: a note, a list's action bar, a band of check boxes.
    public void Span(Widget widget)
    {
        // No Fit or Place: a spanning widget fills both columns and never gets a section gap.
        widget.SetHalign(Align.Fill);
        Grid.Attach(widget, 0, _row, 2, 1);
        _row++;
    }

    public Label Label(string text, bool tall = false)
    {
        Label l = Gtk.Label.New(text);
        l.AddCssClass("rs-form-label");
        l.SetXalign(1f);
        l.SetJustify(Justification.Right);
        l.SetSingleLineMode(true);
        l.SetEllipsize(EllipsizeMode.End);
        l.SetSizeRequest(Style.LabelWidth, -1);
        l.SetValign(tall ? Align.Start : Align.Center);
        if (tall)
        {
            l.SetMarginTop(TallLabelTop(Style));
        }
        // A fixed-width label can clip its words; the name stays whole under a tooltip.
        if (text.Length > 0)
        {
            // Trailing colons are dropped, so "Size:" gets "Size" as its tooltip. An empty caption
            // gets no tooltip.
            l.SetTooltipText(text.TrimEnd(':'));
        }
        // Marked presentational; Row passes the same words to A11y.LabelField for the field.
        A11y.Role(l, AccessibleRole.Presentation);
        return l;
    }

    // The top margin that lines a tall row's caption up with its field's text: (field height − the text's height) ÷ 2.
    public static int TallLabelTop(FormStyle style)
    {
        // The rounded text height is 1.21 times the font size, and the division truncates. Font 13
        // and field 24 give 16, then (24 − 16) / 2 = 4 px. Math.Round rounds halves to even.
        return (style.FieldHeight - (int)Math.Round(style.FontSize * 1.21)) / 2;
    }

    // Natural width: the field at the start, a dropdown joined to the column's size group.  Full width: the field fills the column.
    // Any other width: the field at the start with the style's width for it.
    public void Fit(Widget field, FormWidth width)
    {
        field.SetValign(Align.Center);
        // C# matches cases by value, so the default standing before Full does not catch Full.
        // Natural and Full set no width request; only the other widths take Style.Width.
        switch (width)
        {
            case FormWidth.Natural:
                field.SetHalign(Align.Start);
                // The dropdown joins the group, not a box around it, so the widest natural
                // dropdown in this grid sets the width of all. Fields given a width are never
                // added.
                if (StackedPopup(field) is { } stacked)
                {
                    stacked.SetHalign(Align.Start);
                    _popups.AddWidget(stacked);
                }
                break;
            default:
                field.SetHalign(Align.Start);
                field.SetSizeRequest(Style.Width(width), -1);
                break;
            case FormWidth.Full:
                field.SetHexpand(true);
                field.SetHalign(Align.Fill);
                break;
        }
    }

    // The dropdown a field pops up from: the field itself, or the first child of a vertical box.
    private static DropDown? StackedPopup(Widget field)
    {
        Widget w = field;
        if (w is DropDown popup)
        {
            return popup;
        }
        // Only the first child of a vertical box is looked at. A horizontal box, or a dropdown
        // further down, yields null.
        if (w is Box stacked && stacked.GetOrientation() == Orientation.Vertical && stacked.GetFirstChild() is DropDown menu)
        {
            return menu;
        }
        return null;
    }

    // -------------------- a Sheet's body --------------------

    // Every sheet's body: the sheet style's column, its section spacing between the blocks and its window margins.
    public static Box SheetContent(params Widget[] blocks)
    {
        // Always the Sheet style, whatever style the blocks' grids use.
        Box content = Box.New(Orientation.Vertical, FormStyle.Sheet.SectionSpacing);
        content.AddCssClass(FormStyle.Sheet.CssClass);
        content.SetMarginTop(FormStyle.Sheet.MarginTop);
        content.SetMarginStart(FormStyle.Sheet.MarginStart);
        content.SetMarginBottom(FormStyle.Sheet.MarginBottom);
        content.SetMarginEnd(FormStyle.Sheet.MarginEnd);
        foreach (Widget block in blocks)
        {
            content.Append(block);
        }
        return content;
    }

    // The title: the form's own .rs-form-title class, 13 px and bold, announced as a heading.
    public static Label Title(string text)
    {
        Label l = Gtk.Label.New(text);
        l.AddCssClass("rs-form-title");
        l.SetXalign(0f);
        l.SetWrap(true);
        A11y.Role(l, AccessibleRole.Heading);
        return l;
    }

    // The lead line under the Head: muted, wrapping at most maxChars across.
    public static Label Lead(string text, int maxChars = 60)
    {
        Label l = Gtk.Label.New(text);
        l.AddCssClass("rs-form-lead");
        l.SetXalign(0f);
        l.SetWrap(true);
        l.SetMaxWidthChars(maxChars);
        return l;
    }

    // The Head: title plus lead; the lead is omitted — its gap too — if the caller has none.
    public static Box Head(string title, string lead, int maxChars = 60)
    {
        Box head = Box.New(Orientation.Vertical, FormStyle.Sheet.CaptionSpacing);
        head.Append(Title(title));
        if (lead.Length > 0)
        {
            head.Append(Lead(lead, maxChars));
        }
        return head;
    }

    // -------------------- notes --------------------

    // A grid's own note: 11 px dim, a row of its own, hidden while it has no text.
    public static Label Note(string text = "")
    {
        Label l = Gtk.Label.New(text);
        l.AddCssClass("rs-form-note");
        l.SetXalign(0f);
        l.SetHalign(Align.Start);
        l.SetValign(Align.Start);
        // A 15 px minimum height and a 2 px top margin. Visibility is set only here, so later text
        // needs ShowNote to appear or hide.
        l.SetSizeRequest(-1, 15);
        l.SetMarginTop(2);
        l.SetVisible(text.Length > 0);
        return l;
    }

    // A sheet's note line: 11 px, wrapping across the band; in the error colour for refusals.
    public static Label NoteLine(string text = "", bool error = false)
    {
        Label l = Gtk.Label.New(text);
        l.AddCssClass(error ? "rs-form-error" : "rs-form-note");
        l.SetXalign(0f);
        l.SetWrap(true);
        l.SetHalign(Align.Fill);
        l.SetVisible(text.Length > 0);
        return l;
    }

    // Shows a note only while it has text.
    public static void ShowNote(Label note)
    {
        // A null label counts as empty and hides the note.
        note.SetVisible((note.GetLabel() ?? "").Length > 0);
    }

    // A note standing beside a field, on its baseline.
    /// <summary>A control beside one of a group's radios changed: that radio is chosen. True while
    /// the control isn't showing yet, when the change is the form being built, not the user's.</summary>
    public static bool RadioBeside(CheckButton[] radios, int index, Widget beside)
    {
        if (!beside.GetMapped()) return true;
        if (!radios[index].GetActive()) radios[index].SetActive(true);
        return false;
    }

    public static Label NoteBeside(string text = "")
    {
        Label l = Gtk.Label.New(text);
        l.AddCssClass("rs-form-note");
        l.SetXalign(0f);
        l.SetValign(Align.Baseline);
        return l;
    }

    // A dim caption packed inside a group widget.
    public static Label SubLabel(string text)
    {
        Label l = Gtk.Label.New(text);
        l.AddCssClass("rs-form-sublabel");
        l.SetXalign(1f);
        l.SetValign(Align.Center);
        A11y.Role(l, AccessibleRole.Presentation);
        return l;
    }

    // A field of digits: its width is the given one, not its characters'.
    public static void FixWidth(Entry entry, int width)
    {
        // A width and max width of one character let the size request alone set the width, so the
        // digit count never resizes the field.
        entry.SetWidthChars(1);
        entry.SetMaxWidthChars(1);
        entry.SetSizeRequest(width, -1);
        entry.SetHexpand(false);
        entry.SetHalign(Align.Start);
        entry.SetValign(Align.Center);
    }

    // A row of tools: widgets not on the baseline are centred, and the line is the widget the grid places.
    public static Box Line(int gap, params Widget[] widgets)
    {
        Box line = Box.New(Orientation.Horizontal, gap);
        line.SetBaselinePosition(BaselinePosition.Center);
        foreach (Widget w in widgets)
        {
            // Anything not on the baseline is set to centre, overriding any Start, End or Fill it
            // had.
            if (w.GetValign() != Align.Baseline)
            {
                w.SetValign(Align.Center);
            }
            line.Append(w);
        }
        return line;
    }

    // A button row: the left-hand widgets, a spacer, then the right-hand buttons at least 80 px wide.
    public static Box ButtonRow(FormStyle style, System.Collections.Generic.IEnumerable<Widget> leading, params System.Collections.Generic.IEnumerable<Widget> right)
    {
        Box row = Box.New(Orientation.Horizontal, style.ButtonSpacing);
        row.AddCssClass("rs-form-buttons");
        foreach (Widget w in leading)
        {
            row.Append(w);
        }
        // The spacer is the only expanding child, so it takes the free width and pushes the
        // right-hand buttons to the end.
        Box spacer = Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        row.Append(spacer);
        foreach (Widget w in right)
        {
            // A minimum only: longer words still widen a button. Left-hand widgets keep their own
            // size.
            w.SetSizeRequest(80, -1);
            row.Append(w);
        }
        return row;
    }

    // -------------------- CSS --------------------

    // The form's rules: the title, then the Pane's and the Sheet's styles (the Pane's labels muted, the Sheet's in the text colour).
    public static string Rules() => @"
label.rs-form-title { font-size: 13px; font-weight: 700; }
" + StyleRules(FormStyle.Pane, "@rs_text_muted")
+ StyleRules(FormStyle.Sheet, "@rs_text");

    /// <summary>
    /// One style's rules, all scoped under its CSS class. Being more specific than the bare
    /// label.rs-form-title rule in Rules, the scoped title rule sets the size inside a form.
    /// </summary>
    private static string StyleRules(FormStyle s, string labelColor)
    {
        string c = "." + s.CssClass;
        // Invariant culture keeps a point as the decimal separator, so a fractional size stays
        // valid CSS under any locale.
        string fh = s.FieldHeight.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        string fs = s.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        string th = s.TableRowHeight.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        string ck = s.CheckHeight.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        string bh = s.ButtonHeight.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        bool sheet = s.Name == FormStyle.Sheet.Name;
        string ckPad = (sheet ? 6 : 4).ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        string buttonPad = (sheet ? 12 : 8).ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        // The colour button's size is 4 px under the field: a 24 px field gives 20 px.
        string ckMin = (s.FieldHeight - 4).ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        string headSize = sheet ? fs : "12px";
        string headWeight = sheet ? "700" : "600";
        return $@"
/* The form grid, {s.Name} style (FormGrid.cs): {s.FontSize} px, fields {s.FieldHeight} px, rows {s.RowPitch} px apart, tables {s.TableRowHeight} px. */
{c}, {c} checkbutton, {c} entry, {c} spinbutton, {c} dropdown, {c} button {{ font-size: {fs}; }}
/* Labels inherit the size from the form (a rule on every label would outrank the caption, title and note classes, which size themselves). */
{c} label.rs-form-label {{ color: {labelColor}; }}
{c} entry, {c} spinbutton, {c} dropdown > button, {c} menubutton > button.rs-field {{ min-height: {fh}; }}
{c} entry, {c} spinbutton {{ padding-top: 0; padding-bottom: 0; }}
{c} entry > text, {c} spinbutton > text {{ min-height: 0; }}
{c} dropdown > button, {c} button.rs-field {{ padding-top: 0; padding-bottom: 0; min-height: {fh}; }}
/* A check box's or radio's box is the row ({fh}), its glyph {ck} centred on it, its words {ckPad} after the glyph (SHELL-UI ▸ Form rows). */
{c} checkbutton {{ min-height: {fh}; padding: 0; border-spacing: 0; }}
{c} checkbutton > check, {c} checkbutton > radio {{ min-width: {ck}; min-height: {ck}; padding: 0; margin: 0 {ckPad} 0 0; }}
/* Check boxes in columns that fold to fewer on a narrow column (MainWindow.CheckFlow): no cell padding (Adwaita's 3 px), so the
   boxes stand on the rows' grid as in a Gtk.Grid. */
{c} flowbox.rs-check-columns > flowboxchild {{ padding: 0; margin: 0; min-width: 0; min-height: 0; }}
/* A spin field's − and + : square cells inside the field's height, no margin (libadwaita's made a sheet's spin field 28 px). */
{c} spinbutton > button {{ min-height: 0; min-width: {fh}; padding: 0; margin: 0; }}
{c} button.rs-button {{ min-height: {bh}; padding-top: 0; padding-bottom: 0; }}
/* Push buttons: {bh} tall, the words {buttonPad} in from each side (min-height leaves out padding, so none above or below). */
{c} button.text-button {{ min-height: {bh}; padding: 0 {buttonPad}; }}
/* A colour button: the field's height, 2 of padding round its swatch. Its CSS node is `colorbutton` (the `colordialogbutton`
   rule never matched: Overlay Pages' Blue and Red were libadwaita's 34 px). Properties' pills draw the colour to their edge. */
{c} colorbutton:not(.rs-colour-pill):not(.rs-options-well) > button {{ min-height: {ckMin}; min-width: 0; padding: 2px; margin: 0; }}
{c} colorbutton:not(.rs-colour-pill):not(.rs-options-well) > button > colorswatch {{ min-height: {ckMin}; margin: 0; }}
/* Notes and help: 11 px muted; a dialog's lead note 13 px muted; inline sub-labels muted; the title 13 px bold. */
{c} label.rs-form-note, {c} .rs-dim {{ font-size: 11px; color: @rs_text_muted; }}
/* A refusal under the rows (the Mac's red 11 px line): a note in the error colour. */
{c} label.rs-form-error {{ font-size: 11px; color: @error_color; }}
/* A glyph pull-down beside a field (a calendar, the names used): the field's height, square, no padding. */
{c} menubutton.rs-pick > button {{ min-height: {fh}; min-width: {fh}; padding: 0; }}
/* A glyph push button in a row of them (a photo's Move Earlier / Later / Remove): the push buttons' height, a field's width. */
{c} button.rs-glyph {{ min-height: {bh}; min-width: {fh}; padding: 0; }}
{c} label.rs-form-lead {{ font-size: {fs}; color: @rs_text_muted; }}
{c} label.rs-form-sublabel {{ color: @rs_text_muted; }}
{c} label.rs-form-title {{ font-size: {fs}; font-weight: 700; }}
/* A search field in the form: the field's height (a dialog's search, the cloud picker's). */
{c} entry.search {{ min-height: {fh}; padding-top: 0; padding-bottom: 0; }}
/* libadwaita's type classes are relative (em) and its dim label an opacity: in a form they take the table's px and the muted token. */
{c} .title-4, {c} .heading {{ font-size: {headSize}; font-weight: {headWeight}; }}
{c} .caption {{ font-size: 11px; }}
{c} .dim-label {{ opacity: 1; color: @rs_text_muted; }}
{c} listview > row, {c} list.rs-form-table > row {{ min-height: {th}; padding-top: 0; padding-bottom: 0; }}
{c} list.rs-form-table > row > * {{ margin-top: 0; margin-bottom: 0; }}
{c} .rs-form-row {{ min-height: {fh}; }} /* the space between rows is Chrome.cs's margin */";
    }

    public static string Css => Rules();
}
