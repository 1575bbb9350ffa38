using System.Globalization;

namespace Allelin;

/// <summary>
/// One revision of a bulletin, in any sheet of the set, decided apart from Gtk.
/// </summary>
/// <param name="Id">The revision's id.</param>
/// <param name="PageIndex">The page of the sheet it is on.</param>
/// <param name="Sheet">That sheet's number, empty when the title block does not carry one.</param>
/// <param name="SheetName">That sheet's name in the list.</param>
/// <param name="Title">What shows for the revision.</param>
/// <param name="Number">The revision's number.</param>
/// <param name="Description">The revision's description.</param>
/// <param name="File">The file that sheet is in; empty within a single document.</param>
/// <param name="FileKey">The stable id of that file.</param>
internal sealed record BulletinChange(
	string Id,
	int PageIndex,
	string Sheet,
	string SheetName,
	string Title,
	string Number,
	string Description,
	string File,
	string FileKey)
{
	/// <summary>The sheet, named with its file once a set is open.</summary>
	public string SheetText(bool set) => set && File.Length > 0 ? File + " · " + SheetName : SheetName;

	/// <summary>The sheet as a key across the set: its file's key and its page.</summary>
	public string SheetKey => FileKey + "|" + PageIndex.ToString(CultureInfo.InvariantCulture);
}
