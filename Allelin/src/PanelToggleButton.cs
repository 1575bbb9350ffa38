namespace Allelin;

/// <summary>A toolbar toggle for a panel (Sheets, Markups, Properties, Palette). Where several sit
/// side by side as one segmented pill, the strip's renderer draws them joined.</summary>
internal sealed class PanelToggleButton : ToolStripButton
{
    public PanelToggleButton(string text) : base(text)
    {
        AutoToolTip = false;
        CheckOnClick = false;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>True when the button is one segment of a joined pill.</summary>
    public bool Segmented { get; set; }
}
