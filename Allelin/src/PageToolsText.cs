/*
 * Gathers the fixed wording for the page tools: the sync refusal, and the split, blank page, image
 * page, crop, resize, image export and stamp-every-sheet dialogs. Each value is a const string, so
 * it is copied into every use at compile time, and code in another assembly must be rebuilt to
 * pick up a change. Several labels repeat the same text under different names, which lets each
 * dialog's wording change on its own.
 */
namespace Allelin
{
	static class PageToolsText
	{
		public const string SyncRefusedTitle = "Sheets can't be changed on this sync server";
		/// <summary>
		/// The body names every kind of sheet change that is refused and the three exports that
		/// stay available, so any change to what sync allows means this text must change too.
		/// </summary>
		public const string SyncRefusedBody = "This document is synced through an older Atrium that keeps only markup changes, so no sheet change can be sent: not a blank page, a crop or a new size, nor a turn, move or delete. Extract Sheets…, Split Document… and Export Sheets as Images… still work. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to change the pages here; the project then stops following this file.";
		public const string CancelButton = "Cancel";
		public const string ChooseButton = "Choose…";
		public const string ChooseFolder = "Choose a folder";
		public const string ApplyToLabel = "Apply to:";
		public const string SheetsLabel = "Sheets:";
		public const string SplitDialogTitle = "Split Document";
		public const string SplitNote = "Each file holds its sheets with their markups, bookmarks, sheet names and scales, as Extract Sheets writes them. This document stays as it is.";
		public const string SplitByLabel = "Split by:";
		/// <summary>
		/// RangesLabel repeats the text of SheetsLabel, as CountLabel does further down.
		/// </summary>
		public const string RangesLabel = "Sheets:";
		public const string EveryLabel = "Every:";
		public const string EveryUnit = "sheets";
		public const string NamesLabel = "Names start:";
		public const string FolderLabel = "Folder:";
		/// <summary>
		/// The placeholder and tip show the range syntax: comma-separated ranges, one file each,
		/// where an open end such as 7- runs to the last sheet.
		/// </summary>
		public const string RangesPlaceholder = "1-3, 4-6, 7-";
		public const string RangesTip = "Each range becomes a file: 1-3, 4-6, 7- (to the last sheet)";
		public const string FileColumn = "File";
		public const string SheetsColumn = "Sheets";
		public const string FilesTableLabel = "The files the split makes";
		public const string SplitButton = "Split";
		public const string SplitFolderPrompt = "The split files are written into this folder.";
		public const string SplitFailedTitle = "Couldn't split the document";
		/// <summary>
		/// Shown when a split file name would be the document's own file; the remedy offered is to
		/// change the name prefix.
		/// </summary>
		public const string OwnFileProblem = "One of the names is this document's own file. Change “Names start”.";
		public const string BlankDialogTitle = "Insert Blank Page";
		public const string BlankNote = "A blank sheet takes the sheet scale of new documents. Edit ▸ Undo removes it.";
		public const string SizeLabel = "Size:";
		public const string OrientationLabel = "Orientation:";
		public const string InsertLabel = "Insert:";
		public const string CountLabel = "Sheets:";
		public const string InsertButton = "Insert";
		public const string ImagePagesDialogTitle = "Insert Image Pages";
		/// <summary>
		/// The note tells users that a PNG's transparency becomes white while a JPEG goes in
		/// unchanged, and that one undo removes every inserted picture.
		/// </summary>
		public const string ImagePagesNote = "One sheet per picture, named after its file. JPEGs go in as they are; a PNG’s transparency becomes white. Edit ▸ Undo removes them all.";
		public const string PicturesLabel = "Pictures:";
		public const string SheetSizeLabel = "Sheet size:";
		public const string ResolutionNote = "dpi, for pictures whose file doesn’t say";
		public const string ChoosePictures = "Choose the pictures (JPEG, PNG, HEIC or TIFF): one sheet each.";
		public const string OrientationOffTip = "Used with a paper size: otherwise each sheet takes the picture’s shape, or this sheet’s.";
		public const string ImagePagesFailed = "Couldn't insert the pictures";
		public const string CropDialogTitle = "Crop Pages";
		/// <summary>
		/// The crop note says markups keep their place on the sheet, and that undo or removing the
		/// crop brings back the hidden area.
		/// </summary>
		public const string CropNote = "The crop sets what each sheet shows and prints (its crop box). Markups stay where they are on the sheet; Edit ▸ Undo or Remove the crop brings the rest back.";
		public const string CropLabel = "Crop:";
		public const string MarginsLabel = "Margins:";
		public const string CropSizeLabel = "Size:";
		public const string UnitsLabel = "Units:";
		public const string DrawButton = "Draw on Sheet";
		public const string DrawTip = "Drag a rectangle over the sheet; this sheet comes back with the margins it leaves";
		public const string CropButton = "Crop";
		public const string ResizeDialogTitle = "Resize Pages";
		public const string ResizeNote = "Each sheet goes onto the new paper. Its markups move and scale with the drawing; Edit ▸ Undo puts the sheets back.";
		public const string PaperLabel = "Paper:";
		public const string DrawingLabel = "Drawing:";
		public const string PositionLabel = "Position:";
		/// <summary>
		/// The tip says scaling the drawing also rescales the sheet's scale, so measurements read
		/// the same afterwards.
		/// </summary>
		public const string ContentTip = "Scaling changes the sheet's scale with it, so measurements read the same";
		public const string ResizeButton = "Resize";
		public const string ImagesDialogTitle = "Export Sheets as Images";
		public const string ImagesNote = "One picture per sheet, as it reads on screen, named after the file and the sheet. This document stays as it is.";
		public const string FormatLabel = "Format:";
		public const string ResolutionLabel = "Resolution:";
		public const string MarkupsBox = "Include markups";
		public const string ExportButton = "Export";
		public const string ImagesFolderPrompt = "The pictures are written into this folder.";
		public const string ImagesFailedTitle = "Couldn't export the sheets";
		public const string StampAllDialogTitle = "Apply Stamp to Every Sheet";
		public const string StampAllNote = "Each sheet gets its own copy, an ordinary stamp markup with its sheet's name and number filled in. Edit ▸ Undo removes them all.";
		public const string StampLabel = "Stamp:";
		public const string MarginLabel = "Margin:";
		public const string ApplyButton = "Apply";
		public const string StampFailedTitle = "Couldn't apply the stamp";
		public const string NoSheetsTitle = "No sheets to stamp";
		/// <summary>
		/// Shown when the only sheet chosen is the one that holds the selected stamp, which leaves
		/// no sheet to stamp.
		/// </summary>
		public const string NoSheetsBody = "The selected stamp's own sheet is the only one chosen.";
		public const string NoStamps = "No stamps yet";
		public const string PagesFailedTitle = "Couldn't change the sheets";
	}
}
