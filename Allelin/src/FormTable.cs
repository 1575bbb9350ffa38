using Gtk;

namespace Allelin;

// Styles a list as a form table in a form style and insets its cells by the style's cell inset.
internal static class FormTable
{
    public static void Style(Widget list, FormStyle style)
    {
        list.AddCssClass(style.CssClass);
        list.AddCssClass("rs-form-table");
    }

    public static T Cell<T>(T cell, FormStyle style) where T : Widget
    {
        cell.SetValign(Align.Center);
        // The same inset at both ends keeps a cell's content equally far from each column edge.
        cell.SetMarginStart(style.CellInset);
        cell.SetMarginEnd(style.CellInset);
        return cell;
    }
}
