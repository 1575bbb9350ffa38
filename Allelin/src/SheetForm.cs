namespace Allelin;

/// <summary>The Windows program's dialogs (its sheets): a plain form that each dialog gives its
/// own title, size and buttons.</summary>
internal class SheetForm : Form
{
}
