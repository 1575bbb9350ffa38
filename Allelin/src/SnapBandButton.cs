namespace Allelin;

/// <summary>The status band's Snap button: shows whether snapping is on and to what, and opens the
/// snap menu when clicked.</summary>
internal sealed class SnapBandButton : ToolStripButton
{
    public SnapBandButton() : base("Snap")
    {
        AutoToolTip = false;
        DisplayStyle = ToolStripItemDisplayStyle.Text;
        AccessibleRole = AccessibleRole.ButtonDropDown;
        AccessibleName = "Snap";
    }

    /// <summary>Shows the state: <paramref name="value"/> is the band's text for it (SnapModel.Value).</summary>
    public void Set(bool snap, string value)
    {
        Checked = snap;
        Text = "Snap: " + value;
        ToolTipText = AccessibleDescription = value;
    }
}
