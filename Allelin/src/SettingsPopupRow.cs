using System.Collections.Generic;
using System.Linq;
using Adw;
using Gtk;

namespace Allelin;

/// <summary>
/// A preferences row whose inline value is a plain <see cref="DropDown"/> at the row's end,
/// in place of an <see cref="ComboRow"/>.
///
/// The button shows its value through a homogeneous <see cref="Gtk.Stack"/> holding one
/// end-aligned label per item, so the trigger keeps the widest item's size whichever one is
/// selected. The popup list keeps the drop-down's built-in rows.
/// </summary>
internal sealed class SettingsPopupRow
{
    public Adw.ActionRow Row { get; } = ActionRow.New();
    public DropDown Drop { get; }
    public event System.Action? Selected;
    readonly string[] _items;

    public SettingsPopupRow(string title, IEnumerable<string> items, string? subtitle = null)
    {
        _items = items.ToArray();
        // Row titles and subtitles are read as markup, so text containing & or < is escaped.
        Row.SetTitle(GLib.Markup.EscapeText(title));
        if (!string.IsNullOrEmpty(subtitle)) SetSubtitle(subtitle!);

        var drop = DropDown.NewFromStrings(_items);
        A11y.Label(drop, title);
        Drop = drop;
        // Centred vertically and kept to its own width rather than stretching across the
        // suffix area.
        Drop.SetValign(Align.Center);
        Drop.AddCssClass("rs-popup");
        Drop.SetHexpand(false);

        // Read before SetFactory below; reading it afterwards would return the custom factory and
        // give the popup list the stacked labels.
        var builtIn = Drop.GetFactory();
        if (builtIn is not null) Drop.SetListFactory(builtIn); // the popup list keeps the built-in rows
        var factory = SignalListItemFactory.New();
        factory.OnSetup += (_, e) =>
        {
            // One label per item in a homogeneous stack, so the button holds the widest size.
            var clips = Stack.New();
            // Homogeneous in both directions and with no size animation, so switching items never
            // resizes the button.
            clips.SetHhomogeneous(true);
            clips.SetVhomogeneous(true);
            clips.SetInterpolateSize(false);
            // Every button cell builds one label per item, so the cost grows with the item count.
            for (var index = 0; index < _items.Length; index++)
            {
                var value = Label.New(_items[index]);
                value.SetXalign(1);
                value.SetEllipsize(Pango.EllipsizeMode.None);
                value.SetSingleLineMode(true);
                // Children are named by invariant-culture index, the same names the bind step
                // looks up.
                clips.AddNamed(value, Name(index));
            }
            ((ListItem)e.Object).SetChild(clips);
        };
        // Shows the bound item's label, falling back to its position when the item isn't one
        // of the strings.
        factory.OnBind += (_, e) =>
        {
            var item = (ListItem)e.Object;
            if (item.GetChild() is not Stack clips) return;
            int index;
            if (item.GetItem() is StringObject cell)
                index = System.Array.IndexOf(_items, cell.GetString());
            else
                index = -1;
            // Falls back to the position only when it is within the item list.
            if (index < 0 && (long)item.GetPosition() < _items.LongLength) index = (int)item.GetPosition();
            // When no index is found, the stack keeps whichever label it already shows.
            if (index >= 0) clips.SetVisibleChildName(Name(index));
        };
        Drop.SetFactory(factory);

        Row.AddSuffix(Drop);
        Row.SetActivatableWidget(Drop);
        // Fires on every change of the selection, including changes made through SetSelected.
        Drop.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Selected?.Invoke(); };
    }

    static string Name(int i) => i.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public uint GetSelected() => Drop.GetSelected();
    public void SetSelected(uint index) => Drop.SetSelected(index);

    public void SetSubtitle(string? subtitle) => Row.SetSubtitle(GLib.Markup.EscapeText(subtitle ?? ""));
    public void SetSensitive(bool sensitive) => Row.SetSensitive(sensitive);
    public bool GetSensitive() => Row.GetSensitive();
    public void SetTooltipText(string text) => Row.SetTooltipText(text);
}
