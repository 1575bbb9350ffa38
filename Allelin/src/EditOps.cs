using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin
{
    // The editing commands that act on markups -- the drawing editor built into
    // the PDF drawing control, reached from the Markups menu.
    //
    // Every one of them calls the editor's own functions in the browser; the
    // native surface only asks and applies the answer.
    //
    // Pure: no screen, no memory, no model. It describes the commands, maps a
    // command to the editor's own expression, and says when each one is
    // enabled. The surface puts the menu together and dispatches.
    internal sealed record EditCommand(
        string Id,
        string Menu,
        string Submenu,
        string Title,
        string Function,
        object? Argument,
        EditNeeds Needs,
        string Keys = "",
        string Gtk = "")
    {
        // The functions it may call, its own first.
        public IReadOnlyList<string> Functions
            => new[] { Function }.Concat(Also).ToList();

        // The expression it asks the browser to evaluate.
        public string Script
            => Argument is null ? Js.Call(Function) : Js.Call(Function, Argument);

        // Further editor functions a command needs besides its own.
        public IReadOnlyList<string> Also { get; init; } = Array.Empty<string>();
        public bool SeparatorBefore { get; init; }
        public bool Special { get; init; }
        public bool Builtin { get; init; }
    }

    // What has to be true of the selection before a command does anything:
    // `Selected` is what the browser reports, not an estimate.
    internal sealed record EditContext(
        bool Pro,
        bool Ready,
        int Selected,
        bool AnyGrouped,
        bool StyleCopied,
        bool FirstHasTool,
        string? ResetTool = null,
        TextStyleState? TextStyle = null)
    {
        /// <summary>
        /// AnyGrouped is true when any selected markup has a non-empty group, not only the first.
        /// FirstHasTool looks only at selected[0]; an empty list gives false rather than indexing
        /// past the end.
        /// </summary>
        /// The tool whose default look Reset acts on: the current tool when it makes markups, else
        /// the first selected markup's.
        public static EditContext From(bool pro, bool ready, int selectedCount,
            IReadOnlyList<JsonObject> selected, bool styleCopied, string tool = "", TextStyleState? textStyle = null)
            => new(pro, ready, selectedCount, selected.Any(m => Markup.Group(m).Length > 0),
                styleCopied, selected.Count > 0 && EditOps.HasTool(Markup.Type(selected[0])),
                tool.Length > 0 && EditOps.HasTool(tool) ? tool
                    : selected.Count > 0 && EditOps.HasTool(Markup.Type(selected[0])) ? Markup.Type(selected[0]) : null,
                textStyle);
    }

    // The commands themselves.
    internal static class EditOps
    {
        // The menu the section sits in -- the drawing editor's own placement.
        public const string MarkupsMenu = "Markups";
        public const string EditMenu = "Edit";

        // Its submenus -- the drawing editor's own grouping.
        public const string AlignMenu = "Align";
        public const string DistributeMenu = "Distribute";
        public const string MatchMenu = "Match";
        public const string RotateMenu = "Rotate";

        public const string ProTip = "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";

        // The editor's own functions this uses -- one set, for the browser
        // and the native app alike.
        public const string ArrangeFunction = "arrange";
        public const string GroupFunction = "groupSelection";
        public const string UngroupFunction = "ungroupSelection";
        public const string AlignFunction = "alignSelection";
        public const string DistributeFunction = "distributeSelection";
        public const string MatchFunction = "matchSize";
        public const string RotateFunction = "rotateSelection";
        public const string FlipFunction = "flipSelection";
        public const string CopyStyleFunction = "copyStyle";
        public const string PasteStyleFunction = "pasteStyle";   // applies the copied style
        public const string ToolStyleFunction = "toolStyleFrom"; // the selected markup's style, as a tool's default
        public const string LayerFunction = "moveToLayer";
        public const string LayersFunction = "markupLayers";
        public const string SimilarFunction = "selectSimilar";

        // The commands, in the order the menu lists them.
        public static readonly IReadOnlyList<EditCommand> Arrange = new[]
        {
            C("bring-front",    "Markups", "", "Bring to Front",   ArrangeFunction, "front",   EditNeeds.Selection, builtin: true),
            C("bring-forward",  "Markups", "", "Bring Forward",    ArrangeFunction, "forward", EditNeeds.Selection, "Ctrl+]", "<Control>bracketright"),
            C("send-backward",  "Markups", "", "Send Backward",    ArrangeFunction, "backward",EditNeeds.Selection, "Ctrl+[", "<Control>bracketleft"),
            C("send-back",      "Markups", "", "Send to Back",     ArrangeFunction, "back",    EditNeeds.Selection, builtin: true),
        };

        /// <summary>
        /// Group needs two or more, ungroup needs a grouped markup in the selection; separator
        /// marks where the submenu breaks, here between the horizontal and vertical aligns and
        /// between rotations and flips.
        /// </summary>
        public static readonly IReadOnlyList<EditCommand> Arranging = new[]
        {
            C("group",   "Markups", "", "Group",    GroupFunction,   null, EditNeeds.Two,  "Ctrl+J",        "<Control>j"),
            C("ungroup", "Markups", "", "Ungroup",  UngroupFunction, null, EditNeeds.Grouped, "Ctrl+Shift+J", "<Control><Shift>j"),

            C("align-left",   "Markups", AlignMenu, "Left",   AlignFunction, "left",   EditNeeds.Two),
            C("align-centre", "Markups", AlignMenu, "Centre", AlignFunction, "centre", EditNeeds.Two),
            C("align-right",  "Markups", AlignMenu, "Right",  AlignFunction, "right",  EditNeeds.Two),
            C("align-top",    "Markups", AlignMenu, "Top",    AlignFunction, "top",    EditNeeds.Two, separator: true),
            C("align-middle", "Markups", AlignMenu, "Middle", AlignFunction, "middle", EditNeeds.Two),
            C("align-bottom", "Markups", AlignMenu, "Bottom", AlignFunction, "bottom", EditNeeds.Two),

            C("distribute-horizontal", "Markups", DistributeMenu, "Horizontally", DistributeFunction, "horizontal", EditNeeds.Three),
            C("distribute-vertical",   "Markups", DistributeMenu, "Vertically",   DistributeFunction, "vertical",   EditNeeds.Three),

            C("match-width",  "Markups", MatchMenu, "Width",  MatchFunction, "width",  EditNeeds.Two),
            C("match-height", "Markups", MatchMenu, "Height", MatchFunction, "height", EditNeeds.Two),
            C("match-size",   "Markups", MatchMenu, "Size",   MatchFunction, "size",   EditNeeds.Two),

            C("rotate-90",       "Markups", RotateMenu, "90° Clockwise",     RotateFunction, 90, EditNeeds.Selection),
            C("rotate-minus-90", "Markups", RotateMenu, "90° Counter-clockwise", RotateFunction, -90, EditNeeds.Selection),
            C("rotate-180",      "Markups", RotateMenu, "180°",              RotateFunction, 180, EditNeeds.Selection),
            C("flip-horizontal", "Markups", RotateMenu, "Flip Horizontal",   FlipFunction, "horizontal", EditNeeds.Selection, separator: true),
            C("flip-vertical",   "Markups", RotateMenu, "Flip Vertical",     FlipFunction, "vertical",   EditNeeds.Selection),
        };

        /// <summary>
        /// These are marked special, and Move to Layer also lists the layers function, so both
        /// functions appear in its Functions list.
        /// </summary>
        public static readonly IReadOnlyList<EditCommand> Styling = new[]
        {
            C("copy-style",   "Markups", "", "Copy Style", CopyStyleFunction, null, EditNeeds.Selection, "Ctrl+Alt+C", "<Control><Alt>c", special: true),
            C("paste-style",  "Markups", "", "Paste Style", PasteStyleFunction, null, EditNeeds.CopiedStyle, "Ctrl+Alt+V", "<Control><Alt>v", special: true),
            C("set-tool-default", "Markups", "", "Set as Default for Tool", ToolStyleFunction, null, EditNeeds.ToolMarkup, special: true),

            C("move-to-layer", "Markups", "", "Move to Layer…", LayerFunction, null, EditNeeds.Selection,
                special: true, also: new[] { LayersFunction }),
        };

        // The Edit menu's own selection commands: "Select All on Sheet of
        // This Type" then "Select Similar", both through the one function.
        public static readonly IReadOnlyList<EditCommand> Selecting = new[]
        {
            C("select-type",    "Edit", "", "Select All on Sheet of This Type", SimilarFunction, "type",    EditNeeds.Selection),
            C("select-similar", "Edit", "", "Select Similar",                   SimilarFunction, "similar", EditNeeds.Selection),
        };

        /// <summary>
        /// Every command once, in menu order, for lookup by id; Find returns null for an id not
        /// listed here.
        /// </summary>
        /// <summary>
        /// Commands only the context menu offers, by id: resetting a tool's default, fitting a
        /// text box to its text, accepting or discarding an RFI draft, reshaping (warping), putting a
        /// measurement's moved value back, and giving a placed picture a scale.
        /// </summary>
        public static readonly IReadOnlyList<EditCommand> Extras = new[]
        {
            C("reset-tool-default", "Markups", "", "Reset Tool Default", ToolStyleFunction, null, EditNeeds.ToolToReset, special: true),
            C("autosize-text", "Markups", "", "Fit Box to Text", "autosizeText", null, EditNeeds.TextBox),
            C("accept-draft", "Markups", "", "Accept Draft", "acceptDraft", null, EditNeeds.Draft),
            C("discard-draft", "Markups", "", "Discard Draft", "discardDraft", null, EditNeeds.Draft),
            C("warp-perspective", "Markups", "", "Warp to Perspective", WarpFunction, "perspective", EditNeeds.Selection),
            C("warp-reset", "Markups", "", "Remove Warp", WarpFunction, "none", EditNeeds.Selection),
            C("reset-label", "Markups", "", MeasureLabels.Title, MeasureLabels.ResetFunction, null, EditNeeds.MovedLabel),
            C("set-picture-scale", "Markups", "", PictureScale.Title, PictureScale.Function, null, EditNeeds.Picture),
        };

        /// <summary>The reshaping commands, a section of their own in the context menu; the page answers with a "warp" message.</summary>
        public static readonly IReadOnlyList<string> WarpIds = ["warp-perspective", "warp-reset"];

        public const string WarpFunction = "warpSelection";

        public static readonly IReadOnlyList<EditCommand> All =
            Arrange.Concat(Arranging).Concat(Styling).Concat(Selecting).Concat(Extras).ToList();

        // The whole Markups menu: the sections in between the separators, in
        // order -- arranging, then styling.
        public static readonly IReadOnlyList<IReadOnlyList<EditCommand>> MarkupsSections
            = new[] { Arranging, Styling };

        /// <summary>
        /// Also defaults to an empty array rather than null, so Functions can always concatenate
        /// it.
        /// </summary>
        static EditCommand C(string id, string menu, string submenu, string title,
            string function, object? arg, EditNeeds needs, string keys = "", string gtk = "",
            bool separator = false, bool special = false, bool builtin = false,
            string[]? also = null)
            => new(id, menu, submenu, title, function, arg, needs, keys, gtk)
            {
                SeparatorBefore = separator,
                Special = special,
                Builtin = builtin,
                Also = also ?? Array.Empty<string>(),
            };

        public static EditCommand? Find(string id)
            => All.FirstOrDefault(c => c.Id == id);

        // The submenus a section uses, in the order its commands first use
        // them: the drawing editor's own structure, as it lays it out.
        public static IReadOnlyList<string> Submenus(IEnumerable<EditCommand> section)
            => section.Select(c => c.Submenu).Where(s => s.Length > 0).Distinct().ToList();

        /// <summary>
        /// An empty submenu name selects the commands that sit directly in the section.
        /// </summary>
        public static IReadOnlyList<EditCommand> InSubmenu(IEnumerable<EditCommand> section, string submenu)
            => section.Where(c => c.Submenu == submenu).ToList();

        // Only a markup whose kind has a tool that creates it: there is
        // nothing else to set as the default.
        public static bool HasTool(string type)
        {
            // An empty type never reaches the tool lookup; both that and an unknown type count as
            // having no tool.
            var tool = type.Length > 0 ? Tools.Find(type) : null;
            return tool?.Creates == true;
        }

        // Whether a text style toggle shows as on.
        public static bool Checked(EditCommand command, EditContext context)
            => command.Needs == EditNeeds.TextStyle && command.Argument is string key && context.TextStyle?.On(key) == true;

        // Whether any of the markups is a text box or a callout, which take the text commands.
        public static bool HasTextBox(IEnumerable<JsonObject> markups)
            => markups.Any(m => Markup.Type(m) is "text" or "callout" or "cloudCallout");

        // Whether any of the markups is an RFI draft.
        public static bool HasDraft(IEnumerable<JsonObject> markups) => markups.Any(RfiRules.IsDraft);

        // Whether a command applies: a Pro action, a drawing loaded, and a
        // selection that is what the command acts on.
        public static bool Enabled(EditCommand command, EditContext context)
            => context.Pro && context.Ready && command.Needs switch
            {
                EditNeeds.Two => context.Selected >= 2,
                EditNeeds.Three => context.Selected >= 3,
                EditNeeds.Grouped => context.AnyGrouped,
                EditNeeds.CopiedStyle => context.Selected >= 1 && context.StyleCopied,
                EditNeeds.ToolMarkup => context.Selected >= 1 && context.FirstHasTool,
                EditNeeds.ToolToReset => context.ResetTool is not null,
                EditNeeds.TextStyle => command.Argument is string key && context.TextStyle?.Can(key) == true,
                _ => context.Selected >= 1,
            };

        public static string? Tooltip(bool pro)
            => pro ? null : ProTip;

        // Said only when the command would otherwise act or show nothing.
        public static string? Why(EditCommand command, EditContext context)
            => !context.Pro ? ProTip
            : !context.Ready || Enabled(command, context) ? null
            : command.Needs switch
            {
                EditNeeds.Two => "Select two or more markups.",
                EditNeeds.Three => "Select three or more markups.",
                EditNeeds.Grouped => "Select a grouped markup.",
                EditNeeds.CopiedStyle => context.Selected < 1 ? "Select a markup." : "Copy a style first (Markups ▸ Copy Style).",
                EditNeeds.ToolMarkup => context.Selected < 1 ? "Select a markup." : "This kind of markup has no tool.",
                _ => "Select a markup.",
            };

        // What to run, given the arrangement a menu data-kind names.
        public static string ArrangeScript(string kind)
            => Js.Call(ArrangeFunction, kind);

        /// <summary>
        /// Only the two ends of the order: true gives "front", false gives "back".
        /// </summary>
        public static string ArrangeKind(bool toTop)
            => toTop ? "front" : "back";

        // "Select All on Sheet of This Type" and "Select Similar" -- the
        // editor's own functions, so what counts as the same type and what is
        // similar to a markup are decided once.
        public static string SelectScript(bool sameType)
            => Js.Call(SimilarFunction, sameType ? "type" : "similar");

        // Styles are plain JSON objects of the markup's own shape
        // (`{"type":…,"style":{…}}`).
        public static string PasteStyleScript(JsonObject copied)
            => Js.Call(PasteStyleFunction, copied);

        /// <summary>
        /// The layer name is trimmed, so "  Notes " and "Notes" move to the same layer.
        /// </summary>
        public static string MoveToLayerScript(string name)
            => Js.Call(LayerFunction, name.Trim());

        public static string CopyStyleExpression
            => Js.Value(CopyStyleFunction);

        // The selected markup's style, as the editor's tool default for it.
        public static string ToolStyleExpression
            => Js.Value(ToolStyleFunction);

        public static string LayersExpression
            => Js.Value(LayersFunction);
    }

    // The application's one style clipboard: the `{"type","style"}` object a
    // command put there, which "Paste Style" puts on the selection afterwards.
    //
    // The copy is parsed and checked once, and every read of it gets its own
    // clone.
    internal static class StyleClipboard
    {
        static readonly object Lock = new();
        static JsonObject? _copied;

        public static JsonObject? Copied
        {
            // Each read gets its own deep clone, so a caller that edits the returned object cannot
            // change what later pastes apply.
            get { lock (Lock) return _copied?.DeepClone() as JsonObject; }
        }

        /// <summary>
        /// Goes through Copied, so each check clones the stored object; a read that only needs a
        /// yes or no still pays for the copy.
        /// </summary>
        public static bool Has => Copied != null;

        // True when the value was a markup style: a `type` and a `style`, the
        // shape the drawing editor copies and pastes.
        public static bool Set(string json)
        {
            // Parsed before the lock is taken: a value that fails the check leaves the previous
            // copy in place rather than clearing it.
            var value = Parse(json);
            if (value == null) return false;
            // Only the reference swap is under the lock, so a reader sees either the old copy or
            // the new one, never a half-set state.
            lock (Lock) _copied = value;
            return true;
        }

        public static void Clear()
        {
            lock (Lock) _copied = null;
        }

        public static JsonObject? Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // A body that parses to anything but an object with a non-empty string `type` and
                // an object `style` yields null; malformed JSON is caught below, so bad input
                // never throws out of Parse.
                return JsonNode.Parse(json) is JsonObject obj
                    && obj["type"] is JsonValue type && type.TryGetValue<string>(out var name) && name.Length > 0
                    && obj["style"] is JsonObject
                    ? obj
                    : null;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }
}
