using System;
using System.Collections.Generic;
using System.Linq;
using GObject;
using Gtk;

namespace Allelin;

// -------------------- FormRowBase / FormEntry / FormCombo / FormSpin / FormSwitch / FormAction --------------------

// A form row: a caption column (right-aligned, wrapping, the pane's label width) and a value box the field packs into (hexpand).
// SetTitle sets the caption and the field's accessible name, SetSubtitle prints a note next to the field, SetVisible shows and hides,
// SetSensitive greys, SetTooltipText hovers, AddCssClass styles; AddPrefix/AddSuffix pack a widget before/after the field.
internal abstract class FormRowBase
{
    /// <summary>
    /// Every row takes its gutter, gaps and label width from the Pane style, wherever it is placed.
    /// </summary>
    public Box Root { get; } = Box.New(Orientation.Horizontal, FormStyle.Pane.Gutter);

    protected Label Caption { get; } = Label.New("");

    protected Box Value { get; } = Box.New(Orientation.Horizontal, FormStyle.Pane.SubGap);

    private string _title = "";

    private bool _baselineRow;

    private Label? _unit;

    public abstract Widget Field { get; }

    protected FormRowBase(string title)
    {
        Root.AddCssClass("rs-form-row");
        Root.SetValign(Align.Center);
        Caption.AddCssClass("rs-form-label");
        Caption.SetXalign(1f);
        Caption.SetJustify(Justification.Right);
        Caption.SetWrap(true);
        Caption.SetWrapMode(Pango.WrapMode.Word);
        Caption.SetLines(-1);
        Caption.SetEllipsize(Pango.EllipsizeMode.None);
        Caption.SetSizeRequest(FormStyle.Pane.LabelWidth, -1);
        // The caption keeps its fixed width and wraps inside it rather than asking for more.
        Caption.SetMaxWidthChars(1);
        Caption.SetHexpand(false);
        Caption.SetValign(Align.Center);
        A11y.Role(Caption, AccessibleRole.Presentation);
        Value.SetHexpand(true);
        Value.SetValign(Align.Center);
        Root.Append(Caption);
        Root.Append(Value);
        _title = title;
        Caption.SetLabel(title);
        // An empty title gives no tooltip rather than an empty one.
        Caption.SetTooltipText(title.Length > 0 ? title : null);
    }

    // Forwards a field widget's notify signal through the row.
    public event SignalHandler<global::GObject.Object, global::GObject.Object.NotifySignalArgs>? OnNotify;

    protected void Forward(global::GObject.Object source)
    {
        // OnNotify is read when the signal fires, so handlers added after Forward still run.
        // Forwarding one source twice raises each notify twice.
        source.OnNotify += (sender, e) => OnNotify?.Invoke(sender, e);
    }

    public void SetTitle(string title)
    {
        _title = title;
        Caption.SetLabel(title);
        Caption.SetTooltipText(title.Length > 0 ? title : null);
        // Shows the caption again even if it was hidden. An empty title leaves the field's
        // accessible name as it was.
        Caption.SetVisible(true);
        if (title.Length > 0)
        {
            A11y.Label(Field, title);
        }
    }

    public string GetTitle() => _title;

    public void SetVisible(bool visible) => Root.SetVisible(visible);

    public bool GetVisible() => Root.GetVisible();

    public void SetSensitive(bool sensitive) => Root.SetSensitive(sensitive);

    public bool GetSensitive() => Root.GetSensitive();

    public void SetTooltipText(string text) => Root.SetTooltipText(text);

    public void AddCssClass(string name) => Root.AddCssClass(name);

    public void RemoveCssClass(string name) => Root.RemoveCssClass(name);

    /// <summary>
    /// FormSwitch and FormAction override this. Elsewhere it sets the dim note after the field.
    /// </summary>
    public virtual void SetSubtitle(string text) => SetUnit(text);

    // Stands the caption and the value at the top of the row instead of on its centre.
    protected void TopAlign()
    {
        Caption.SetValign(Align.Start);
        // BaselineAlign sets these margins back to 0, so a later BaselineAlign undoes this.
        Caption.SetMarginTop(4);
        Value.SetValign(Align.Start);
        Value.SetMarginTop(4);
    }

    // A row that carries words: the caption and the value align on the words' baseline.
    protected void BaselineAlign(Widget text)
    {
        Caption.SetValign(Align.Baseline);
        Caption.SetMarginTop(0);
        Value.SetValign(Align.Baseline);
        Value.SetMarginTop(0);
        text.SetValign(Align.Baseline);
        Root.SetBaselinePosition(BaselinePosition.Center);
        // Remembered so AddSuffix puts later word-carrying widgets on the same line.
        _baselineRow = true;
        // Children already packed align alongside; the ones packed later go through AddSuffix.
        for (Widget? w = Value.GetFirstChild(); w is not null; w = w.GetNextSibling())
        {
            // The text itself already has Baseline. Only buttons and labels with words move;
            // everything else keeps its alignment.
            if (!SameWidget(w, text) && HasWords(w))
            {
                OnTextLine(w);
            }
        }
    }

    // A widget carrying words on the words' line: centred on the baseline, a button's label too.
    private static void OnTextLine(Widget w)
    {
        w.SetValign(Align.BaselineCenter);
        if (w is Button b && b.GetChild() is Label l)
        {
            l.SetValign(Align.BaselineCenter);
        }
    }

    private static bool HasWords(Widget w)
    {
        return w switch
        {
            Button b => !string.IsNullOrEmpty(b.GetLabel()),
            Label l => !string.IsNullOrEmpty(l.GetText()),
            _ => false,
        };
    }

    // Compares the native widgets, not the wrappers.
    private static bool SameWidget(Widget a, Widget b) => a.Handle.DangerousGetHandle() == b.Handle.DangerousGetHandle();

    // A field's right-hand note: dim, hidden while empty.
    protected void SetUnit(string text)
    {
        // Made on first use and appended then, so it stands after any suffixes added before it and
        // before those added after.
        if (_unit is null)
        {
            _unit = Label.New("");
            _unit.AddCssClass("rs-dim");
            _unit.SetValign(Align.Center);
            A11y.Role(_unit, AccessibleRole.Presentation);
            Value.Append(_unit);
        }
        _unit.SetLabel(text);
        _unit.SetVisible(text.Length > 0);
    }

    // Value prefix/suffix: a widget before/after the field in the value area.
    public void AddPrefix(Widget widget)
    {
        widget.SetValign(Align.Center);
        // Prepend puts each new prefix first, before the field and any earlier prefixes.
        Value.Prepend(widget);
    }

    public void AddSuffix(Widget widget)
    {
        if (_baselineRow && HasWords(widget))
        {
            OnTextLine(widget);
        }
        else
        {
            widget.SetValign(Align.Center);
        }
        Value.Append(widget);
    }

    // Whether `widget` is this row's box or packed inside it (a suffix dropdown or menu button).
    public bool Holds(Widget? widget) =>
        widget is not null && (widget.Handle.DangerousGetHandle() == Root.Handle.DangerousGetHandle() || widget.IsAncestor(Root));
}

// A text field row: the field applies when Enter is pressed, and when focus leaves it if its text changed.
internal sealed class FormEntry : FormRowBase
{
    public Entry Entry { get; } = Entry.New();

    /// <summary>
    /// The text last reported through OnApply or set by SetText.
    /// </summary>
    private string _applied = "";

    public bool ApplyOnLeave { get; set; } = true;

    public FormEntry(string title) : base(title)
    {
        Entry.SetHexpand(true);
        Entry.SetValign(Align.Center);
        Value.Prepend(Entry);
        // Enter always reports, even when the text is unchanged; leaving reports only a change.
        Entry.OnActivate += (_, _) => Apply(always: true);
        var focus = EventControllerFocus.New();
        focus.OnLeave += (_, _) =>
        {
            if (ApplyOnLeave)
            {
                Apply(always: false);
            }
        };
        Entry.AddController(focus);
        Forward(Entry);
        // SetTitle comes after the field is packed. The base constructor sets only the caption, so
        // this call gives the field its accessible name.
        SetTitle(title);
    }

    public override Widget Field => Entry;

    public void ApplyNow() => Apply(always: true);

    public event EventHandler? OnApply;

    private void Apply(bool always)
    {
        string text = Entry.GetText();
        if (!always && text == _applied)
        {
            return;
        }
        _applied = text;
        OnApply?.Invoke(this, EventArgs.Empty);
    }

    public string GetText() => Entry.GetText();

    public void SetText(string text)
    {
        // _applied is set first, so text set from code does not raise OnApply when focus later
        // leaves.
        _applied = text;
        if (Entry.GetText() != text)
        {
            Entry.SetText(text);
        }
    }

    public void SetEditable(bool editable) => Entry.SetEditable(editable);

    public void SetShowApplyButton(bool show) { }

    public void SetPlaceholderText(string text) => Entry.SetPlaceholderText(text);

    public void SetInputPurpose(InputPurpose purpose) => Entry.SetInputPurpose(purpose);

    public void SetWidthChars(int chars) => Entry.SetWidthChars(chars);

    public bool GrabFocus() => Entry.GrabFocus();
}

// A choice row: a dropdown of the given strings.
internal sealed class FormCombo : FormRowBase
{
    public DropDown Drop { get; }

    public FormCombo(string title, IEnumerable<string> items) : base(title)
    {
        // The items are enumerated once. The index GetSelected returns is a position in this list.
        Drop = DropDown.NewFromStrings(items.ToArray());
        Drop.SetHexpand(true);
        Drop.SetValign(Align.Center);
        // Clicking the dropdown does not take keyboard focus.
        Drop.SetFocusOnClick(false);
        Value.Prepend(Drop);
        Forward(Drop);
        SetTitle(title);
    }

    public override Widget Field => Drop;

    public uint GetSelected() => Drop.GetSelected();

    public void SetSelected(uint index) => Drop.SetSelected(index);

    public void SetModel(StringList model) => Drop.SetModel(model);

    public Gio.ListModel? GetModel() => Drop.GetModel();
}

// A number row: a numeric spin button.
internal sealed class FormSpin : FormRowBase
{
    public SpinButton Spin { get; }

    /// <summary>
    /// Built only through NewWithRange. It has no caption words, so no accessible name is set.
    /// </summary>
    private FormSpin(SpinButton spin) : base("")
    {
        Spin = spin;
        Spin.AddCssClass("rs-pill-field");
        Spin.SetValign(Align.Center);
        // Numeric mode keeps letters out of the field.
        Spin.SetNumeric(true);
        Spin.SetSizeRequest(FormStyle.Pane.Number + 24, -1);
        Value.Prepend(Spin);
        Forward(Spin);
        SetTitle("");
    }

    public static FormSpin NewWithRange(double min, double max, double step) =>
        new(SpinButton.NewWithRange(min, max, step));

    public override Widget Field => Spin;

    public double GetValue() => Spin.GetValue();

    public void SetValue(double value) => Spin.SetValue(value);

    public void SetDigits(uint digits) => Spin.SetDigits(digits);
}

// A two-way option row: a check box and its words.
internal sealed class FormSwitch : FormRowBase
{
    public CheckButton Check { get; } = CheckButton.New();

    public FormSwitch(string text) : base("")
    {
        Check.SetLabel(text);
        Check.SetValign(Align.Center);
        Value.Prepend(Check);
        Forward(Check);
        // Setting a value clears the unset mark an inconsistent button wears (SetSubtitle); clicking it is the answer.
        Check.OnToggled += (_, _) => Check.SetInconsistent(false);
        A11y.Label(Check, text);
    }

    public override Widget Field => Check;

    public bool GetActive() => Check.GetActive();

    public void SetActive(bool active) => Check.SetActive(active);

    // The title is the check box's words.
    public void SetTitle(string text)
    {
        Check.SetLabel(text);
        A11y.Label(Check, text);
    }

    // The subtitle is the check box's tooltip; while there is one, the box shows the unset mark.
    public override void SetSubtitle(string text)
    {
        // An empty subtitle removes the tooltip and the unset mark together.
        Check.SetTooltipText(text.Length > 0 ? text : null);
        Check.SetInconsistent(text.Length > 0);
    }
}

// A row whose value is words (selectable markup, wrapping) or, until it has words, an empty field box.
internal sealed class FormAction : FormRowBase
{
    private bool _hasText;

    private bool _topAligned;

    private bool _oneLine;

    private readonly Label _text = Label.New("");

    private readonly Box _field = Box.New(Orientation.Horizontal, 0);

    public FormAction(string title) : base(title)
    {
        _field.SetHexpand(false);
        // An empty, hidden box that stands as Field until the row gets words.
        _field.SetVisible(false);
        Value.Prepend(_field);
        _text.SetXalign(0f);
        _text.SetHexpand(true);
        _text.SetWrap(true);
        // A word too long for the width is broken between characters.
        _text.SetWrapMode(Pango.WrapMode.WordChar);
        _text.SetSelectable(true);
        // The subtitle is Pango markup, so a literal & or < in it must be escaped.
        _text.SetUseMarkup(true);
        // The label wraps to the width it is given rather than asking for its words' width.
        _text.SetMaxWidthChars(1);
        _text.SetLines(-1);
        _text.SetEllipsize(Pango.EllipsizeMode.None);
        _text.SetVisible(false);
        _text.AddCssClass("rs-form-value");
        Value.Prepend(_text);
        SetTitle(title);
    }

    public override Widget Field => _hasText ? _text : _field;

    public static FormAction Info(string title) => new FormAction(title).WithText();

    // -------------------- machinery --------------------

    private FormAction WithText()
    {
        _hasText = true;
        _text.SetVisible(true);
        BaselineAlign(_text);
        return this;
    }

    public override void SetSubtitle(string text)
    {
        _hasText = true;
        _text.SetVisible(true);
        // A top-aligned row keeps its top alignment, since BaselineAlign would reset its margins.
        if (!_topAligned)
        {
            BaselineAlign(_text);
        }
        _text.SetMarkup(text);
        if (_oneLine)
        {
            // Where the row stands narrower than the words, the full words stand in a tooltip.
            _text.SetTooltipText(_text.GetText().Length > 0 ? _text.GetText() : null);
        }
    }

    public FormAction TopAligned()
    {
        _topAligned = true;
        TopAlign();
        return this;
    }

    // One line, ellipsised in the middle.
    public FormAction OneLine()
    {
        // The tooltip is set only by SetSubtitle calls made after this.
        _oneLine = true;
        _text.SetWrap(false);
        _text.SetSingleLineMode(true);
        _text.SetEllipsize(Pango.EllipsizeMode.Middle);
        return this;
    }

    // At most `lines` lines; zero or less for no limit.
    public void SetSubtitleLines(int lines)
    {
        _text.SetLines(lines <= 0 ? -1 : lines);
    }

    public void SetActivatableWidget(Widget widget)
    {
    }

    public string GetSubtitle() => _text.GetText();
}
