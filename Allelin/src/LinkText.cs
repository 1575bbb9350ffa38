/*
 * Collects the fixed wording of the link dialog, the link menus and the link tool, so each label
 * is defined once as a compile-time constant.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin
{
	static class LinkText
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
		/// The placeholder tells users that a bare file name is looked for next to the open
		/// document and that a full path is also accepted.
		/// </summary>
		public const string FilePlaceholder = "A-201.pdf (next to this document) or a full path";
		public const string ViewHint = "Pan and zoom to the view on the drawing";
		/// <summary>
		/// NeedAddress and NeedFile are the prompts for an empty web address and an empty file
		/// entry.
		/// </summary>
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
		public const string ToolTip = "Draw a rectangle, then say where it goes";
		public const string FollowLink = "Follow Link";
		/// <summary>
		/// EditLinkMenu has the same text as EditLink but is a separate constant, so either one can
		/// change without the other.
		/// </summary>
		public const string EditLinkMenu = "Edit Link…";
		public const string RemoveLink = "Remove Link";
		public const string NotYet = "Needs the drawing view's links, which this version doesn't have yet.";
	}
}
