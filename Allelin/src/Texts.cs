/*
 * Holds fixed English wording and a few drawing sizes as compile-time constants, grouped by
 * feature. SyncUsage is the only class here with state: two callback fields that can be replaced.
 * Because a const value is copied into each place that uses it when compiled, strings that read
 * the same in different classes stay independent. Examples are the two CancelButton constants and
 * the several labels that read Sheets:.
 */
using System;
using System.Collections.Generic;

namespace Allelin
{
    /// <summary>
    /// CommentTip explains the Comment label, but the two are separate constants, so renaming the
    /// label leaves the tip's wording unchanged.
    /// </summary>
    internal static class FormLabels
    {
        public const string SmallestChange = "Smallest change";
        public const string Comment = "Comment";
        public const string CommentTip = "Default comment: the text each new markup starts with";
    }

    /// <summary>
    /// Three titles (NewTitle, MarkupTitle, EditTitle) sit over one shared Body. EditLink and
    /// EditLinkMenu hold the same text, and the Choose… strings end in a single ellipsis character,
    /// not three dots.
    /// </summary>
    internal static class LinkText
    {
        public const string NewTitle = "New Link";
        public const string MarkupTitle = "Add Link to Markup";
        public const string EditTitle = "Edit Link";
        public const string Body = "What happens when someone clicks the link.";
        public const string AddButton = "Add Link";
        public const string SaveButton = "Save";
        public const string CancelButton = "Cancel";
        public const string ChooseRegion = "Choose Region…";
        public const string ChooseView = "Choose View…";
        public const string ChooseFile = "Choose…";
        public const string PageLabel = "Page";
        public const string BorderLabel = "Border";
        public const string ColourLabel = "Colour";
        public const string UrlPlaceholder = "https://";
        /// <summary>
        /// The hint gives both forms: a bare file name is read next to this document, otherwise a
        /// full path is expected.
        /// </summary>
        public const string FilePlaceholder = "A-201.pdf (next to this document) or a full path";
        public const string ViewHint = "Pan and zoom to the view on the drawing";
        public const string NeedAddress = "Type the web address the link should open.";
        public const string NeedFile = "Type or choose the file the link should open.";
        public const string ChooseFileTitle = "Choose a PDF";
        public const string EditLink = "Edit Link…";
        public const string Follow = "Follow";
        public const string Remove = "Remove";
        public const string BorderTip = "How the link is drawn on the sheet";
        public const string AutoNote = "Made by Link Sheet References: running it again replaces it unless you edit it.";
        public const string ToolMenu = "Link";
        public const string ShowLinksMenu = "Show Links";
        public const string AddLinkMenu = "Add Link to Markup…";
        public const string ToolTip = "Drag a box, then choose where the link goes; click a markup to link it";
        public const string FollowLink = "Follow Link";
        public const string EditLinkMenu = "Edit Link…";
        public const string RemoveLink = "Remove Link";
        public const string NotYet = "Needs the drawing view's links, which this version doesn't have yet.";
    }

    /// <summary>
    /// A single string kept in one place so every use has the same spelling. String == is ordinal
    /// and case-sensitive, so ocrEdited and OcrEdited would not match.
    /// </summary>
    internal static class OcrEdited
    {
        public const string Type = "ocrEdited";
    }

    /// <summary>
    /// All seven are doubles. HitRadius at 14 is 4 more than Radius at 10, ArmLength at 22 is 12
    /// more, and RingRadius at 4.5 is under half of Radius.
    /// </summary>
    internal static class OverlayMarker
    {
        public const double Radius = 10d;
        public const double ArmLength = 22d;
        public const double RingRadius = 4.5;
        public const double LineWidth = 1.5;
        public const double FontSize = 12d;
        public const double DiscOffset = 16d;
        public const double HitRadius = 14d;
    }

    /// <summary>
    /// Wording for the dialogs that change sheets, kept together by dialog: each title, note,
    /// labels and buttons sit side by side.
    /// </summary>
    internal static class PageToolsText
    {
        public const string SyncRefusedTitle = "Sheets can't be changed on this sync server";
        /// <summary>
        /// The menu path uses the ▸ character as a separator, as BlankNote, ImagePagesNote,
        /// CropNote, ResizeNote and StampAllNote do with Edit ▸ Undo.
        /// </summary>
        public const string SyncRefusedBody = "This document is synced through an older sync server that keeps only markup changes, so no sheet change can be sent: not a blank page, a crop or a new size, nor a turn, move or delete. Extract Sheets…, Split Document… and Export Sheets as Images… still work. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to change the pages here; the project then stops following this file.";
        public const string CancelButton = "Cancel";
        public const string ChooseButton = "Choose…";
        public const string ChooseFolder = "Choose a folder";
        public const string ApplyToLabel = "Apply to:";
        public const string SheetsLabel = "Sheets:";
        public const string SplitDialogTitle = "Split Document";
        public const string SplitNote = "Each file holds its sheets with their markups, bookmarks, sheet names and scales, as Extract Sheets writes them. This document stays as it is.";
        public const string SplitByLabel = "Split by:";
        /// <summary>
        /// SheetsLabel, RangesLabel and CountLabel all read Sheets: but are separate constants, so
        /// each can change without the others.
        /// </summary>
        public const string RangesLabel = "Sheets:";
        public const string EveryLabel = "Every:";
        public const string EveryUnit = "sheets";
        public const string NamesLabel = "Names start:";
        public const string FolderLabel = "Folder:";
        /// <summary>
        /// The placeholder and RangesTip spell the same three ranges, 1-3, 4-6 and 7-. Keeping them
        /// matched keeps the tip describing the sample shown in the field.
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
        /// The curly-quoted name is NamesLabel's text without its trailing colon, so renaming that
        /// label means editing this message too.
        /// </summary>
        public const string OwnFileProblem = "One of the names is this document's own file. Change “Names start”.";
        public const string BlankDialogTitle = "Insert Blank Page";
        /// <summary>
        /// The units rule is stated in the text itself: inches generally, millimetres on A sizes.
        /// </summary>
        public const string BlankNote = "A new sheet takes the sheet scale of new documents. Grid, Lined and Dot grid are drawn in inches, or in millimetres on A sizes. Edit ▸ Undo removes it.";
        public const string SizeLabel = "Size:";
        public const string OrientationLabel = "Orientation:";
        public const string InsertLabel = "Insert:";
        public const string CountLabel = "Sheets:";
        public const string InsertButton = "Insert";
        public const string ImagePagesDialogTitle = "Insert Image Pages";
        public const string ImagePagesNote = "One sheet per picture, named after its file. JPEGs go in as they are; a PNG's transparency becomes white. Edit ▸ Undo removes them all.";
        public const string PicturesLabel = "Pictures:";
        public const string SheetSizeLabel = "Sheet size:";
        public const string ResolutionNote = "dpi, for pictures whose file doesn't say";
        public const string ChoosePictures = "Choose the pictures (JPEG, PNG or TIFF): one sheet each.";
        public const string OrientationOffTip = "Used with a paper size: otherwise each sheet takes the picture's shape, or this sheet's.";
        public const string ImagePagesFailed = "Couldn't insert the pictures";
        public const string CropDialogTitle = "Crop Pages";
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
        public const string NoSheetsBody = "The selected stamp's own sheet is the only one chosen.";
        public const string NoStamps = "No stamps yet";
        public const string PagesFailedTitle = "Couldn't change the sheets";
    }

    internal static class Product
    {
        public const string Name = "Allelin PDF";
    }

    /// <summary>
    /// Three single words kept as one set. Each is a separate const, so changing one leaves the
    /// other two as they are.
    /// </summary>
    internal static class SetCheckText
    {
        public const string ErrorWord = "Error";
        public const string CheckWord = "Check";
        public const string IgnoredWord = "Ignored";
    }

    /// <summary>
    /// The only mutable members in this file. Both fields start null and are public static, so any
    /// code in the assembly can assign them. Assigning with = replaces any earlier handler, while
    /// += chains another.
    /// </summary>
    internal static class SyncUsage
    {
        /// <summary>
        /// Invoking Capture while it is null throws NullReferenceException, so a call site needs
        /// Capture?.Invoke or a null check. It takes a string and a read-only dictionary of values.
        /// </summary>
        public static Action<string, IReadOnlyDictionary<string, object>> Capture;
        /// <summary>
        /// Takes two strings and follows the same null rule as Capture: invoke it with ?.Invoke or
        /// check it first.
        /// </summary>
        public static Action<string, string> Count;
    }
}
