using Adw;
using Gtk;
using Box = Gtk.Box;
using Widget = Gtk.Widget;
using Orientation = Gtk.Orientation;

namespace Allelin;

/// <summary>A titled block of form rows</summary>
internal sealed class FormGroup
{
    public Box Root { get; } = Box.New(Orientation.Vertical, 0);
    private readonly Gtk.Label _title = Chrome.Caption("");
    private FormGroup()
    {
        Root.AddCssClass("rs-form-group");
        // Hidden until a non-empty title is set, so an untitled group shows no empty caption.
        _title.SetVisible(false);
        Root.Append(_title);
    }
    public static FormGroup New() => new();
    /// <summary>
    /// Lets a group be passed wherever a widget is expected.
    /// </summary>
    public static implicit operator Widget(FormGroup group) => group.Root;
    public void SetTitle(string title)
    {
        _title.SetLabel(title.ToUpperInvariant());
        // An empty title hides the caption again.
        _title.SetVisible(title.Length > 0);
    }

    /// <summary>No prose under a head, a field's help below it</summary>
    public void SetDescription(string text) { }
    public void Add(Widget row) => Root.Append(row);
    public void Add(FormRowBase row) => Root.Append(row.Root);
    public void Remove(Widget row) => Root.Remove(row);
    public void Remove(FormRowBase row) => Root.Remove(row.Root);
    public void SetVisible(bool visible) => Root.SetVisible(visible);
    public bool GetVisible() => Root.GetVisible();
    public void SetSensitive(bool sensitive) => Root.SetSensitive(sensitive);
    public void AddCssClass(string name) => Root.AddCssClass(name);
    public event GObject.SignalHandler<GObject.Object, GObject.Object.NotifySignalArgs> OnNotify { add => Root.OnNotify += value; remove => Root.OnNotify -= value; }
}
/// <summary>Buttons and the modal question dialog in the sheet register</summary>
internal static class FormSheet
{
    // A plain button; the main one wears the suggested-action colour
    public static Gtk.Button Button(string words, bool main = false, bool primary = false)
    {
        var button = Gtk.Button.NewWithLabel(words);
        if (main || primary) button.AddCssClass("suggested-action");
        return button;
    }

    /// <summary>Presents a modal dialog with a head, the body and a button row; completes with
    /// true when the main button is clicked and false when cancelled or closed.
    /// <paramref name="ok" /> may adjust the main button before the dialog is shown</summary>
    public static System.Threading.Tasks.Task<bool> AskAsync
        (Gtk.Widget parent, string title, string lead, Gtk.Widget body, string okText,
         string cancelText = "Cancel", System.Action<Gtk.Button>? ok = null, System.Collections.Generic.IEnumerable<Gtk.Widget>? left = null,
         int contentWidth = 0)
    {
        // Always uses the roomier dialog sizes, whatever register the parent uses.
        var style = FormStyle.Sheet;
        var dialog = Adw.Dialog.New();
        var reply = new System.Threading.Tasks.TaskCompletionSource<bool>();
        // The reply completes once, so whichever result is set first wins. Closing after a click
        // fires this handler too, and the later false is ignored; closing any other way answers
        // false.
        dialog.OnClosed += (_, _) => reply.TrySetResult(false);
        var main = Button(okText, main: true);
        var cancel = Button(cancelText);
        // Sets false before closing, so the closed handler's own false is a harmless repeat.
        cancel.OnClicked += (_, _) => { reply.TrySetResult(false); dialog.ForceClose(); };
        // The sensitivity guard keeps a disabled main button from answering true, even if the
        // button is disabled after the dialog is shown.
        main.OnClicked += (_, _) => { if (!main.GetSensitive()) return; reply.TrySetResult(true); dialog.ForceClose(); };
        // Runs after both click handlers are wired and before the dialog is presented, so changes
        // made to the button here are in place when it first appears.
        ok?.Invoke(main);
        var page = new System.Collections.Generic.List<Gtk.Widget> { FormGrid.Head(title, lead, 60) };
        page.Add(body);
        // Cancel comes before the main button in the row; with no left widgets, an empty list is
        // passed.
        page.Add(FormGrid.ButtonRow(style, left ?? [], [cancel, main]));
        dialog.SetTitle(title);
        dialog.AddCssClass(style.CssClass);
        dialog.SetChild(FormGrid.SheetContent([.. page]));
        // A zero or negative width leaves the dialog's own default width.
        if (contentWidth > 0) dialog.SetContentWidth(contentWidth);
        dialog.SetFollowsContentSize(true);
        // Enter activates the main button, which still passes through the sensitivity guard.
        dialog.SetDefaultWidget(main);
        A11y.Present(dialog, parent);
        return reply.Task;
    }
}
/// <summary>The one dimension set for one register, every value wearing its name; <see cref="CssClass" /> names the stylesheet class of the register</summary>
internal sealed record FormStyle(
    string Name, int FontSize, int LabelWidth, int Gutter, int FieldHeight,
    int CheckHeight, int ButtonHeight, int RowSpacing, int SectionSpacing,
    int CaptionSpacing, int SubGap, int PairGap, int Number, int Short, int Wide,
    int MarginTop, int MarginStart, int MarginBottom, int MarginEnd,
    int ButtonSpacing, int TableRowHeight, int CellInset)
{
    /// <summary>The panes: 11-pixel text and compact rows</summary>
    public static readonly FormStyle Pane = new(
        "pane", 11, LabelWidth: 68, Gutter: 8, FieldHeight: 22, CheckHeight: 14,
        ButtonHeight: 20, RowSpacing: 4, SectionSpacing: 12, CaptionSpacing: 4, SubGap: 4, PairGap: 8,
        Number: 56, Short: 96, Wide: 164,
        MarginTop: 7, MarginStart: 10, MarginBottom: 10, MarginEnd: 10, ButtonSpacing: 4,
        TableRowHeight: 22, CellInset: 1);

    /// <summary>The dialogs: 13-pixel text and roomier rows</summary>
    public static readonly FormStyle Sheet = new(
        "sheet", 13, LabelWidth: 112, Gutter: 8, FieldHeight: 24, CheckHeight: 16,
        ButtonHeight: 24, RowSpacing: 8, SectionSpacing: 16, CaptionSpacing: 6, SubGap: 6, PairGap: 12,
        Number: 64, Short: 140, Wide: 240,
        MarginTop: 20, MarginStart: 20, MarginBottom: 20, MarginEnd: 20, ButtonSpacing: 12,
        TableRowHeight: 24, CellInset: 1);

    /// <summary>A row's pitch: the field's height plus the row spacing</summary>
    public int RowPitch => FieldHeight + RowSpacing;

    /// <summary>One width's pixels, <c>-1</c> where one asks none</summary>
    public int Width(FormWidth w) => w switch { FormWidth.Number => Number, FormWidth.Short => Short, FormWidth.Wide => Wide, _ => -1 };

    /// <summary>
    /// Built from the name, giving "rs-form-pane" or "rs-form-sheet".
    /// </summary>
    public string CssClass => $"rs-form-{Name}";

    /// <summary>The figures on one line</summary>
    public string Describe() => string.Join(" ", new[]
    {
        $"font={FontSize}", $"label={LabelWidth}", $"gutter={Gutter}",
        $"field={FieldHeight}", $"check={CheckHeight}", $"button={ButtonHeight}",
        $"rowSpacing={RowSpacing}", $"pitch={RowPitch}",
        $"section={SectionSpacing}", $"caption={CaptionSpacing}", $"sub={SubGap}", $"pair={PairGap}",
        $"number={Number}", $"short={Short}", $"wide={Wide}",
        $"margins={MarginTop}/{MarginStart}/{MarginBottom}/{MarginEnd}", $"buttons={ButtonSpacing}",
        $"table={TableRowHeight}", $"inset={CellInset}",
    });
}
