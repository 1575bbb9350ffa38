using GdkPixbuf;
using Gio;
using GLib;
using Graphene;
using Gsk;
using Gdk;
using GObject;
using Gtk;
using Pango;
using Task = System.Threading.Tasks.Task;
using TimeSpan = System.TimeSpan;
using Box = Gtk.Box;

using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Share Link sheet. It sets who the link is for, what it can do and how long it lives,
/// and has a Create Link button. It also lists the links already made for this document,
/// each with Copy and Turn Off. Every create, list and revoke call goes through the page
/// call handed in.
/// </summary>
internal sealed class ShareLinkSheet
{
    /// <param name="body">The script run in the page, `return window.allelin.share.…`.</param>
    /// <param name="args">What the call sends.</param>
    /// <param name="timeout">How long to wait, or none for the default wait.</param>
    public delegate Task<PageCallResult> PageCall(string body, JsonObject args, TimeSpan? timeout);

    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly PageCall _page;
    private readonly Gtk.Window _parent;

    // The form's rows, one widget per setting the call sends.
    private readonly DropDown _scope;
    private readonly DropDown _expires = DropDown.NewFromStrings(ShareLinkWords.ExpiryChoices.ToArray());
    private readonly CheckButton _comments = CheckButton.NewWithLabel("Allow comments");
    private readonly CheckButton _email = CheckButton.NewWithLabel("Ask for the recipient's email");
    private readonly Button _create = Button.NewWithLabel("Create Link");
    private readonly Button _copyLink = Button.NewWithLabel("Copy Link");
    private readonly Button _done = Button.NewWithLabel("Done");

    /// <summary>The created link, read out and selectable so it can be copied again.</summary>
    private readonly Entry _url = Entry.New();
    private readonly Label _created = FormGrid.Note("Link created and copied to the clipboard.");
    private readonly Label _error = Label.New("");
    private readonly Box _linkRow = Box.New(Orientation.Vertical, 0);

    /// <summary>The links already made for this document, rebuilt from the host's list.</summary>
    private readonly ScrolledWindow _scroller = ScrolledWindow.New();
    private bool _closed;
    private int _loads;

    /// <summary>The last rendered set of links, kept to spot a change on the timer's quiet polls.</summary>
    private string _shownList = "";

    private ShareLinkSheet(Gtk.Window parent, ShareStatus status, PageCall page)
    {
        _parent = parent;
        _page = page;
        _scope = DropDown.NewFromStrings(
            ShareLinkWords.ScopeChoices(status.SheetLabel).ToArray());
        Build();
        // This flag is the only sign of a shut sheet. Every await below checks it before touching
        // a widget.
        _dialog.OnClosed += (_, _) => _closed = true; // the page call's awaits then find the sheet shut
    }

    public static void Show(Gtk.Window parent, ShareStatus status, PageCall page)
    {
        var sheet = new ShareLinkSheet(parent, status, page);
        A11y.Present(sheet._dialog, parent);
        sheet._create.GrabFocus();
        // Not awaited: the sheet shows at once and the list fills in when the page answers.
        sheet.LoadListAsync();

        // Links can change while this sheet is open, so the list reloads quietly every
        // 15 seconds. It is only rebuilt when something changed.
        GLib.Functions.TimeoutAdd(0, 15000, () =>
        {
            if (sheet._closed) return false;
            sheet.LoadListAsync(quiet: true);
            return true;
        });
    }

    private void Build()
    {
        A11y.Label(_scope, "Share");
        A11y.Label(_expires, "Expires");
        A11y.Label(_comments, "Allow comments");
        A11y.Label(_email, "Ask for the recipient's email");
        A11y.Label(_create, "Create Link");
        A11y.Label(_copyLink, "Copy Link");
        A11y.Label(_done, "Done");
        A11y.Label(_url, "Link");
        A11y.Label(_scroller, "Links for this document");

        _scope.SetSelected(0);
        _expires.SetSelected(2);

        var style = FormStyle.Sheet;
        var form = new FormGrid(style);
        form.Row("Share:", _scope, FormWidth.Natural, _scope);

        // The comments note sits under its check.
        var commentsColumn = Box.New(Orientation.Vertical, 0);
        commentsColumn.Append(_comments);
        commentsColumn.Append(FormGrid.Note(
            "Comments come back to the project as replies from a guest."));
        form.Value(commentsColumn);
        form.Value(_email);
        form.Row("Expires:", _expires, FormWidth.Natural, _expires);

        _create.OnClicked += (_, _) => CreateAsync();
        _error.SetXalign(0);
        _error.SetWrap(true);
        _error.SetMaxWidthChars(60);
        _error.AddCssClass("error");
        _error.SetVisible(false);

        // The created link sits read out for a manual copy, with its receipt below.
        _url.SetEditable(false);
        _url.SetHexpand(true);
        _copyLink.OnClicked += (_, _) => CopyText(_url.GetText());
        _linkRow.Append(FormGrid.Line(style.PairGap, _url, _copyLink));
        _linkRow.Append(_created);
        _linkRow.SetVisible(false);
        _created.SetVisible(false);

        // The list, under its caption; each entry's copy and turn-off sit at its right.
        var heading = Label.New("");
        // Pango sizes are in 1/1024 of a point, so 7680 is 7.5 pt and a letter spacing of 922 is
        // about 0.9 pt.
        heading.SetMarkup(
            "<span size=\"7680\" weight=\"600\" letter_spacing=\"922\" alpha=\"55%\">"
            + GLib.Functions.MarkupEscapeText("Links for this document".ToUpperInvariant(), -1) + "</span>");
        heading.SetXalign(0);
        A11y.Label(heading, "Links for this document");
        // The list never scrolls sideways. It grows to its natural height up to 240 px, then
        // scrolls.
        _scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroller.SetPropagateNaturalHeight(true);
        _scroller.SetMaxContentHeight(240);
        _scroller.SetSizeRequest(500, -1);
        var linksList = Box.New(Orientation.Vertical, style.CaptionSpacing);
        linksList.Append(heading);
        linksList.Append(_scroller);

        _done.OnClicked += (_, _) => _dialog.Close();

        var content = FormGrid.SheetContent(
            FormGrid.Head("Share Link",
                "Anyone with the link can view this document and its markups in a web browser, without Allelin PDF.",
                60),
            form.Grid, _error, _linkRow, linksList,
            FormGrid.ButtonRow(style, [], _done, _create));
        _create.AddCssClass("suggested-action");

        _dialog.SetTitle("Share Link");
        _dialog.AddCssClass(style.CssClass);
        _dialog.SetChild(content);
        _dialog.SetDefaultWidget(_create);
        _dialog.SetContentWidth(540);
        _dialog.SetFollowsContentSize(true);
    }

    private ShareLinkOptions Options => new(
        Sheet: _scope.GetSelected() == 1,
        Comments: _comments.GetActive(),
        RequireEmail: _email.GetActive(),
        ExpiryIndex: (int)_expires.GetSelected());

    private async Task CreateAsync()
    {
        // The button's sensitivity marks a create call still waiting, so a second Enter on the
        // default widget does nothing.
        if (_closed || !_create.GetSensitive()) return; // a repeat while one is on its way
        _create.SetSensitive(false);
        ShowError(null);
        // The page may answer with a JSON string or an object; both arrive as an object.
        var result = await _page("const v = await window.allelin.share.create(opts); return typeof v === 'string' ? JSON.parse(v) : v;",
            ShareLinkPage.CreateArgs(Options), ShareLinkPage.CreateTimeout);
        if (_closed) return;
        _create.SetSensitive(true);
        if (!result.Ok)
        {
            ShowError(result.Error);
            return;
        }
        var link = ShareLinkPage.CreatedUrl(result.Value);
        _url.SetText(link);
        // The row shows only for a non-empty URL. The "copied" receipt shows only if the copy
        // happened, and CopyText refuses an empty string.
        _linkRow.SetVisible(link.Length > 0);
        _created.SetVisible(link.Length > 0 && CopyText(link));
        // A full, non-quiet load, so the new link always appears even if a poll just ran.
        await LoadListAsync();
    }

    private void ShowError(string? message)
    {
        // ShowError(null) clears the message and hides the label.
        if (message != null) message = ShareLinkWords.Problem(message);
        _error.SetLabel(message ?? "");
        _error.SetVisible(!string.IsNullOrEmpty(message));
    }

    private bool CopyText(string text)
    {
        if (text.Length == 0) return false;
        _parent.GetClipboard().SetText(text);
        return true;
    }

    // === Links made for this document ===

    private async Task LoadListAsync(bool quiet = false)
    {
        // Only the latest load may fill the list. Say a poll is load 4 and Create starts load 5:
        // when 4's answer arrives after 5 has begun, it is dropped.
        var load = ++_loads; // loads can overlap (Create's own follows a quiet poll)
        var result = await _page(
            "const v = await window.allelin.share.list(); return typeof v === 'string' ? JSON.parse(v) : v;",
            new JsonObject(), timeout: null);
        if (_closed || load != _loads) return; // superseded: the newer load fills the list
        // Each parsed item's string form, joined with the unit separator. A failed load gives "".
        var signature = result.Ok
            ? string.Join('\x1f', ShareLinkItem.ParseList(result.Value))
            : "";
        // A quiet poll never shows a failure and skips an unchanged list, so a brief error doesn't
        // wipe the links shown.
        if (quiet && (!result.Ok || signature == _shownList)) return; // a poll records a change only
        // A full load always rebuilds, even when the list is unchanged.
        _shownList = signature;
        var rows = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        if (!result.Ok)
        {
            var error = Message(ShareLinkWords.Problem(result.Error));
            error.AddCssClass("error");
            rows.Append(error);
        }
        else
        {
            var links = ShareLinkItem.ParseList(result.Value);
            // With no links the loop below adds nothing, so this note is the only row.
            if (links.Count == 0)
            {
                var empty = Message("No links yet.");
                empty.AddCssClass("rs-form-note");
                rows.Append(empty);
            }
            for (int i = 0; i < links.Count; i++)
            {
                // Separators go only between rows, never before the first.
                if (i > 0) rows.Append(Separator.New(Orientation.Horizontal));
                rows.Append(LinkRow(links[i]));
            }
        }
        _scroller.SetChild(rows);
    }

    /// <summary>A read-out line for the list (a failed load, or that there are no links yet).</summary>
    private static Label Message(string text)
    {
        var label = Label.New(text);
        label.SetXalign(0);
        label.SetWrap(true);
        label.SetMaxWidthChars(60);
        return label;
    }

    /// <summary>One link: its title over its settings and its receipt, with the copy and turn-off buttons at its right.</summary>
    private Widget LinkRow(ShareLinkItem link)
    {
        var style = FormStyle.Sheet;
        var row = Box.New(Orientation.Horizontal, style.SubGap);
        row.SetMarginTop(2);
        row.SetMarginBottom(2);
        var text = Box.New(Orientation.Vertical, 0);
        text.SetHexpand(true);

        // The title reads as the link's line, the rest as its settings in quieter notes.
        var title = Label.New(link.Title);
        title.SetXalign(0);
        title.SetEllipsize(EllipsizeMode.End);
        title.AddCssClass("rs-form-row");
        title.SetValign(Align.Start);
        title.SetSizeRequest(-1, style.FieldHeight);
        text.Append(title);
        foreach (var line in new[] { link.Summary, link.Receipt })
            if (line.Length > 0)
            {
                var note = FormGrid.Note(line);
                note.SetEllipsize(EllipsizeMode.End);
                text.Append(note);
            }
        row.Append(text);
        // Only a live link gets Copy and Turn Off; others show their text alone.
        if (link.Live)
        {
            // Named so a screen reader says which link each button acts on.
            var copy = A11y.Named(Button.NewWithLabel("Copy"), ShareLinkWords.CopyRowName(link.Title));
            var turnOff = A11y.Named(Button.NewWithLabel("Turn Off"), ShareLinkWords.TurnOffRowName(link.Title));
            copy.SetValign(Align.Start);
            turnOff.SetValign(Align.Start);
            copy.OnClicked += (_, _) => CopyText(link.Url);
            turnOff.OnClicked += (_, _) => TurnOffAsync(link);
            row.Append(copy);
            row.Append(turnOff);
        }
        return row;
    }

    /// <summary>Take a link back: its address stops working and the list follows.</summary>
    private async Task TurnOffAsync(ShareLinkItem link)
    {
        var action = await Dialogs.ChooseAsync(_dialog, "Turn off this link?",
            "People who have it can no longer open it.",
            [("cancel", "Cancel"), ("off", "Turn Off")], null, "off");
        // Any answer other than "off" means the sheet stays as it was, and so does a sheet closed
        // while the question was up.
        if (action != "off" || _closed) return; // the cancelled, escaped or closed sheet
        var result = await _page(
            "const v = await window.allelin.share.revoke(id); return typeof v === 'string' ? JSON.parse(v) : v;",
            ShareLinkPage.RevokeArgs(link.Id), timeout: null);
        if (_closed) return;
        // A successful revoke also clears an earlier error.
        ShowError(result.Ok ? null : result.Error);
        // A full load, so the turned-off link's new state shows at once.
        await LoadListAsync();
    }
}
