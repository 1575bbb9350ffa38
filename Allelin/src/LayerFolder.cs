using System;
using System.Text.Json;

namespace Allelin;

/// <summary>
///   A layer folder as the window holds it: its id and name, whether it shows, is locked, solo or collapsed, and
///   how much it holds.
/// </summary>
internal sealed record LayerFolder(
	string Id,
	string Name,
	bool Visible,
	bool Shown,
	bool Locked,
	bool Solo,
	bool Collapsed,
	int Layers = 0,
	int Markups = 0,
	int Sheets = 0,
	int AllSheets = 0);

/// <summary>
///   One line of the Layers panel: its type, its key, its depth saying how far to indent it, and the folder it sits in.
/// </summary>
internal sealed record FolderRow(string Type, string Key, int Depth, string Folder) {
	/// <summary>
	/// Type is compared exactly and case-sensitively, so "Folder" or "None" is neither a folder nor
	/// the none row.
	/// </summary>
	public bool IsFolder => Type == "folder";

	public bool IsNone => Type == "none";
}
