using System.Threading;

namespace Allelin;

/// <summary>
/// Asks whether to apply the markup changes an AI request names, through the relay's approval
/// seam. An Adwaita alert dialog over the document window; the close response is Deny, and
/// Allow becomes the default only a second after the dialog shows. The decision itself is the
/// portable <see cref="McpApprovalView"/>; this is only the dialog's hosting of it.
/// </summary>
internal static class McpApprovalDialog
{
    /// <summary>
    /// Response ids. Deny also serves as the close response.
    /// </summary>
    const string Deny = "deny", Allow = "allow";

    /// Asks the question; answers once. Closing the dialog any other way than its own buttons
    /// counts as Deny.
    public static IMcpApproval Show(Gtk.Window owner, McpApprovalRequest request,
        System.Action<bool, bool> answer)
    {
        var view = new McpApprovalView(request);
        var body = Content(view, out var draft);
        var dialog = Adw.AlertDialog.New(view.Title, view.Summary);
        dialog.SetExtraChild(body);
        dialog.AddResponse(Deny, "Deny");
        // The starting label uses DraftTicked, the same value the check box starts with.
        dialog.AddResponse(Allow, McpApprovalView.AllowFor(view.DraftTicked));
        // The button label follows what Allow actually does, ticked or not.
        if (draft is not null)
            draft.OnToggled += (_, _) => dialog.SetResponseLabel(Allow, McpApprovalView.AllowFor(draft.GetActive()));
        dialog.SetCloseResponse(Deny);
        // With no default response, Enter does nothing until the timeout below makes Allow the
        // default.
        dialog.SetDefaultResponse(null);
        dialog.SetResponseAppearance(Allow, Adw.ResponseAppearance.Suggested);
        var handle = new Handle(dialog, answer);
        dialog.OnResponse += (_, e) =>
            handle.Answer(e.Response == Allow, e.Response == Allow && draft is not null && draft.GetActive());
        A11y.Present(dialog, owner);
        // There is no default response at first; a second later Allow becomes the default.
        GLib.Functions.TimeoutAdd(0, 1000, () =>
        {
            try { dialog.SetDefaultResponse(Allow); dialog.GrabFocus(); }
            catch (GLib.GException) { } // disposed between the tick and here
            return false;
        });
        return handle;
    }

    /// <summary>The changes as a read-only scrolling list, then the extra line, the undo line
    /// and the draft box.</summary>
    static Gtk.Widget Content(McpApprovalView view, out Gtk.CheckButton? draft)
    {
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        box.AddCssClass(FormStyle.Sheet.CssClass);

        // The changes as a scrolling column of one-line rows; the list's accessible label
        // gives their count.
        var deleting = 0;
        var listBox = Gtk.ListBox.New();
        listBox.SetSelectionMode(Gtk.SelectionMode.None);
        FormTable.Style(listBox, FormStyle.Sheet);
        A11y.Label(listBox, view.ListName, $"{view.Rows.Count} changes");
        foreach (var (label, text) in view.Rows)
        {
            var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 12);
            row.SetSizeRequest(-1, FormStyle.Sheet.TableRowHeight);
            row.SetBaselinePosition(Gtk.BaselinePosition.Center);
            row.SetMarginStart(8);
            row.SetMarginEnd(8);
            // The sheet label sits in a fixed ten-character column beside its text, on a
            // shared baseline.
            var sheet = Gtk.Label.New(label);
            sheet.SetXalign(0);
            sheet.SetWidthChars(10);
            sheet.SetMaxWidthChars(10);
            sheet.SetEllipsize(Pango.EllipsizeMode.End);
            sheet.AddCssClass("rs-dim");
            sheet.SetValign(Gtk.Align.BaselineFill);
            var detail = Gtk.Label.New(text);
            detail.SetValign(Gtk.Align.BaselineFill);
            detail.SetXalign(0);
            // The counter advances with each row, so RowDeletes needs at least as many entries as
            // Rows. Rows flagged as deletions take the error style.
            if (view.RowDeletes[deleting++]) detail.AddCssClass("error");
            detail.SetHexpand(true);
            detail.SetEllipsize(Pango.EllipsizeMode.Middle);
            row.Append(sheet);
            row.Append(detail);
            row.SetTooltipText(text);
            A11y.Label(row, (label.Length > 0 ? $"Sheet {label}, " : "") + text);
            listBox.Append(row);
        }
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        // The minimum fits one to three rows, and the maximum fits nine before scrolling. With
        // 30-pixel rows, 0 rows gives a 30-pixel minimum and 5 rows gives 90, with natural height
        // up to 270.
        scroll.SetMinContentHeight(System.Math.Min(System.Math.Max(view.Rows.Count, 1), 3) * FormStyle.Sheet.TableRowHeight);
        scroll.SetMaxContentHeight(9 * FormStyle.Sheet.TableRowHeight);
        // Lets the card grow with its rows up to the maximum instead of staying at the minimum.
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetMinContentWidth(440);
        scroll.AddCssClass("card");
        scroll.SetChild(listBox);
        box.Append(scroll);

        if (view.More is { } more)
        {
            var extra = Gtk.Label.New(more);
            extra.SetXalign(0);
            extra.AddCssClass("rs-dim");
            // Announced under its own name, apart from the rows.
            extra.SetMarginTop(2);
            A11y.Label(extra, view.MoreAccessibleName);
            box.Append(extra);
        }
        var undo = Gtk.Label.New(view.UndoLine);
        undo.SetXalign(0);
        undo.SetWrap(true);
        undo.SetMaxWidthChars(60);
        undo.AddCssClass("rs-dim");
        undo.SetMarginTop(2);
        box.Append(undo);

        // Offered only when the view has a draft box; its tick goes back as
        // <see cref="Handle.Answer"/>'s draft flag.
        draft = null;
        if (view.DraftBox is { } caption)
        {
            draft = Gtk.CheckButton.NewWithLabel(caption);
            draft.SetActive(view.DraftTicked);
            draft.SetTooltipText("Its markups go on a Draft layer. Nothing more is asked until you Accept All or Discard from the band on the window.");
            A11y.Label(draft, caption);
            draft.SetMarginTop(FormStyle.Sheet.SectionSpacing);
            box.Append(draft);
        }
        return box;
    }

    sealed class Handle : IMcpApproval
    {
        readonly Adw.AlertDialog _dialog;
        System.Action<bool, bool>? _answer;
        public Handle(Adw.AlertDialog dialog, System.Action<bool, bool> answer)
            => (_dialog, _answer) = (dialog, answer);
        /// <summary>
        /// The callback is taken and cleared before it runs, so only the first response reports
        /// anything. Draft is forced false unless ok.
        /// </summary>
        public void Answer(bool ok, bool draft) { var a = _answer; _answer = null; a?.Invoke(ok, ok & draft); }
        public void Dismiss()
        {
            // Cleared first, so nothing reports after a dismissal, even if the dialog still emits
            // a response.
            _answer = null;
            var ui = McpApp.Ui;
            // Closes directly on the UI context, or when none is recorded; otherwise the close is
            // posted to the UI context.
            if (ui is null || SynchronizationContext.Current == ui) Close();
            else ui.Post(_ => Close(), null);
            // ForceClose closes the dialog whether or not it was answered; one already gone
            // raises, which is ignored.
            void Close() { try { _dialog.ForceClose(); } catch (GLib.GException) { } }
        }
    }
}
