/*
 * Draws the rows of a ListView in the theme's look. Attach turns on owner drawing and leaves
 * column headers to the default painter. In Details view, DrawSubItem paints the whole row's
 * background once, at column 0, and then draws each cell. In the other views, DrawItem hands the
 * item to Draw, which fills its own background. Draw then places the picture and the text.
 */
namespace Allelin;

/// <summary>Draws a list view's rows the way the panels' lists look: the selected row tinted, with
/// the accent bar at its left edge, its picture and text in the theme's colours.</summary>
internal static class AccentList
{
    public static void Attach(ListView list)
    {
        list.OwnerDraw = true;
        list.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        list.DrawItem += (_, e) =>
        {
            // Details view draws through DrawSubItem, so this draws only the other views, treating
            // the item as a first column.
            if (list.View != View.Details) Draw(list, e.Graphics, e.Item, e.Bounds, e.Item.Text, true);
        };
        list.DrawSubItem += (_, e) =>
        {
            // The background covers the item's full bounds before any cell is drawn, so the
            // selection tint and bar lie under every column's text.
            if (e.ColumnIndex == 0) Row(list, e.Graphics, e.Item, e.Item.Bounds);
            Draw(list, e.Graphics, e.Item, e.Bounds, e.SubItem.Text, e.ColumnIndex == 0);
        };
    }

    private static void Row(ListView list, Graphics g, ListViewItem item, Rectangle row)
    {
        using (var back = new SolidBrush(item.Selected ? Chrome.AccentTint : list.BackColor)) g.FillRectangle(back, row);
        if (item.Selected) Chrome.FillSelectionBar(g, row, list.DeviceDpi);
    }

    private static void Draw(ListView list, Graphics g, ListViewItem item, Rectangle cell, string text, bool first)
    {
        if (list.View != View.Details) Row(list, g, item, cell);
        int x = cell.X + (first ? 8 : 4);
        // Only the first column gets a picture. ImageIndex is tried before ImageKey, so an index
        // of -1 or one past the list's end falls back to the key when it names an image.
        Image? picture = !first || list.SmallImageList is not { } images ? null
            : item.ImageIndex >= 0 && item.ImageIndex < images.Images.Count ? images.Images[item.ImageIndex]
            : item.ImageKey.Length > 0 && images.Images.ContainsKey(item.ImageKey) ? images.Images[item.ImageKey] : null;
        if (picture != null)
        {
            g.DrawImage(picture, x, cell.Y + (cell.Height - picture.Height) / 2, picture.Width, picture.Height);
            x += picture.Width + 6;
        }
        // The width is clamped at 0 so a picture wider than its cell gives an empty rectangle.
        // Selected rows always use the theme text colour, as does an item whose ForeColor is
        // empty.
        TextRenderer.DrawText(g, text, list.Font, new Rectangle(x, cell.Y, Math.Max(0, cell.Right - x), cell.Height),
            item.Selected ? Chrome.Text : item.ForeColor.IsEmpty ? Chrome.Text : item.ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}
