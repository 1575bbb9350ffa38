using Adw;
using Gtk;
using static Allelin.ReviewSheet;
using Window = Gtk.Window;

namespace Allelin;

/// <summary>The issue-bulletin dialog, presented over the view that asked: tick the
/// changes the bulletin should issue (columns: tick, sheet, rev, description), fill in
/// the bulletin's kind, number, date, subject, project and to/from, write the letter,
/// and Issue. Canceling answers null.</summary>
sealed class IssueBulletinWindow
{
  private readonly Adw.Dialog _dialog = Adw.Dialog.New();

  private readonly DropDown _kind;
  private readonly DropDown _revision;
  private readonly Entry _number = Entry.New();
  private readonly Entry _date = Entry.New();
  private readonly Entry _subject = A11y.Named(Entry.New(), "Subject", null);
  private readonly Entry _project = A11y.Named(Entry.New(), "Project", null);
  private readonly Entry _to = A11y.Named(Entry.New(), "To", null);
  private readonly Entry _from = A11y.Named(Entry.New(), "From", null);
  private readonly List<CheckButton> _ticks = new();
  private readonly TextView _letter = TextView.New();
  private readonly CheckButton _cover = CheckButton.NewWithLabel("Cover letter");
  private readonly CheckButton _transmittal = CheckButton.NewWithLabel("Transmittal");
  private readonly CheckButton _tag = CheckButton.NewWithLabel("Add the revision to the schedule and the sheets' title blocks");
  private readonly Label _count = Label.New("");
  private readonly Button _issue = Button.NewWithLabel("Issue…");
  private readonly Button _cancel = Button.NewWithLabel("Cancel");
  private readonly TaskCompletionSource<BulletinRequest?> _done = new();

  private readonly BulletinCandidates _candidates;
  private readonly IReadOnlyList<string> _kinds;
  private readonly IReadOnlyList<string> _revisions; // "" — the highest one picked — then the known
  private bool _closed;
  // The sheet column's width in characters.
  private const int SheetChars = 16;
  // The sheet column's width in characters for a project set.
  private const int SetSheetChars = 28;
  // The revision-tag column's width in characters.
  private const int RevChars = 5;

  private IssueBulletinWindow(BulletinCandidates candidates, bool set, string project, string from, string today)
  {
    _candidates = candidates;
    _kinds = candidates.Kinds;
    // Index 0 is the "" entry, so dropdown index i above 0 is candidates.Revisions[i - 1]. Request
    // maps index 0 back to "".
    _revisions = new[] { "" }.Concat(candidates.Revisions).ToList();
    _kind = DropDown.NewFromStrings(_kinds.ToArray());
    _kind.SetSelected(0);
    _revision = DropDown.NewFromStrings(_revisions.ToArray());
    _revision.SetSelected(0);
    // The next bulletin number, and today.
    _number.SetText(candidates.Next);
    _date.SetText(today);
    _project.SetText(project);
    _from.SetText(from);
    Build(set);
    // Any close, including the dialog's own close, answers null. TrySetResult lets a close that
    // follows Finish pass without replacing Finish's answer, and _closed keeps Finish from closing
    // the dialog a second time.
    _dialog.OnClosed += (_, _) => { _closed = true; _done.TrySetResult(null); };
  }

  /// <summary>Asks for an issue of 'candidates' and answers the request (whose picks are
  /// always nonempty) or null when canceled; 'parent' anchors the dialog over the view
  /// that asked.</summary>
  public static Task<BulletinRequest?> AskAsync(
    Widget parent, BulletinCandidates candidates, bool set, string project, string from, string today)
  {
    var sheet = new IssueBulletinWindow(candidates, set, project, from, today);
    A11y.Present(sheet._dialog, parent);
    // Focus moves to the subject after the dialog is presented.
    sheet._subject.GrabFocus();
    return sheet._done.Task;
  }

  private void Build(bool set)
  {
    // The bulletin's identity, up top: the kind and its number, the date, the
    // subject, the project and the to/from.
    var form = new FormGrid(FormStyle.Sheet);
    A11y.Label(_kind, "Kind", null);
    A11y.Label(_number, "Number", null);
    A11y.Label(_date, "Date", null);
    // The narrow fields get fixed widths rather than the full row.
    FormGrid.FixWidth(_number, 70);
    FormGrid.FixWidth(_date, 110);
    var numberLine = FormGrid.Line(FormStyle.Sheet.PairGap,
      _kind, FormGrid.Line(FormStyle.Sheet.SubGap, FormGrid.SubLabel("Number"), _number),
      FormGrid.Line(FormStyle.Sheet.SubGap, FormGrid.SubLabel("Date"), _date));
    numberLine.SetHalign(Align.Start);
    form.Row("Kind:", numberLine, FormWidth.Full, _kind);
    foreach (var (title, entry) in new[] { ("Subject", _subject), ("Project", _project), ("To", _to), ("From", _from) })
    {
      entry.SetHexpand(true);
      form.Row(title + ":", entry, FormWidth.Full, entry);
    }
    // The revision the bulletin adds to the schedule, picked at issue. Empty is
    // the default — the highest revision picked.
    A11y.Label(_revision, "Revision", "The revision the bulletin adds to the schedule; empty: the highest one picked");
    _revision.SetTooltipText("The revision the bulletin adds to the schedule; empty: the highest one picked");
    form.Row("Revision:", _revision, FormWidth.Short, _revision);
    // A project set's sheet column is wider: 28 characters instead of 16.
    var sheetChars = set ? SetSheetChars : SheetChars;
    var table = new ReviewTable(new[] { ("", 3, false), ("Sheet", sheetChars, false), ("Rev", RevChars, false), ("Description", 0, true) });
    table.List.SetSelectionMode(SelectionMode.None);
    A11y.Label(table.List, "Changes", "Each revision tag on the sheets; ticked changes go into the bulletin");
    // Ordinal comparison: ids match exactly, case included.
    var initialPicks = IssueBulletin.InitialPicks(_candidates).ToHashSet(StringComparer.Ordinal);
    foreach (var change in _candidates.Changes)
    {
      var tick = CheckButton.New();
      tick.SetActive(initialPicks.Contains(change.Id));
      // Each row's tick is named '<sheet>, revision <N>: <description>'.
      A11y.Label(tick, $"{change.SheetText(set)}, revision {change.Number}: {change.Description}");
      tick.OnToggled += (_, _) => UpdateCount();
      // _ticks stays in the same order as _candidates.Changes; Picked pairs them by index.
      _ticks.Add(tick);
      var row = table.Row(tick,
        ReviewTable.Text(change.SheetText(set), sheetChars, highlight: true), ReviewTable.Text(change.Number, RevChars),
        ReviewTable.Text(change.Description));
      if (change.Title.Length > 0) row.SetTooltipText(change.Title);
      table.List.Append(row);
    }
    // The table scrolls inside, so the button row stays in view.
    table.Scroll.SetMinContentHeight(160);
    var selectAll = Button.NewWithLabel("Select All");
    var selectNone = Button.NewWithLabel("Select None");
    selectAll.OnClicked += (_, _) => SetAll(true);
    selectNone.OnClicked += (_, _) => SetAll(false);
    var selectionButtons = FormGrid.Line(FormStyle.Sheet.ButtonSpacing, selectAll, selectNone);
    selectionButtons.SetHalign(Align.Start);
    var changesGroup = Box.New(Orientation.Vertical, FormStyle.Sheet.SubGap);
    changesGroup.SetVexpand(true);
    changesGroup.Append(table.View);
    changesGroup.Append(selectionButtons);
    _letter.SetWrapMode(WrapMode.WordChar);
    _letter.SetTopMargin(4);
    _letter.SetBottomMargin(4);
    _letter.SetLeftMargin(6);
    _letter.SetRightMargin(6);
    _letter.GetBuffer().SetText(_candidates.Letter, -1);
    A11y.Label(_letter, "Letter");
    var letterView = ScrolledWindow.New();
    letterView.SetChild(_letter);
    letterView.SetMinContentHeight(110);
    letterView.SetHexpand(true);
    letterView.SetPolicy(PolicyType.Never, PolicyType.Automatic);
    letterView.AddCssClass("frame");
    form.Row("Changes:", changesGroup, FormWidth.Full, table.List, tall: true);
    form.Row("Letter:", letterView, FormWidth.Full, _letter, tall: true);
    changesGroup.SetValign(Align.Fill);
    letterView.SetValign(Align.Fill);
    // The follow-up options, all on by default, at their natural width.
    foreach (var check in new[] { _cover, _transmittal, _tag })
    {
      check.SetActive(true);
      form.Value(check, FormWidth.Natural);
    }

    _count.SetXalign(0f);
    _count.SetHexpand(true);
    // Center with the buttons beside it.
    _count.SetValign(Align.Center);
    _count.AddCssClass("rs-form-note");
    _issue.AddCssClass("suggested-action");
    _issue.OnClicked += (_, _) => Finish(Request());
    _cancel.OnClicked += (_, _) => Finish(null);
    // The number is watched as well as the ticks, since a blank number disables Issue.
    _number.OnChanged += (_, _) => UpdateCount();

    var buttons = FormGrid.ButtonRow(FormStyle.Sheet, new Widget[] { _count }, new Widget[] { _cancel, _issue });
    form.Grid.SetVexpand(true);
    var content = FormGrid.SheetContent(Headed("Issue Bulletin", form.Grid), buttons);
    _dialog.SetTitle("Issue Bulletin");
    _dialog.AddCssClass(FormStyle.Sheet.CssClass);
    _dialog.SetChild(content);
    _dialog.SetContentWidth(760);
    _dialog.SetContentHeight(680);
    // Enter activates Issue only while Issue is sensitive.
    _dialog.SetDefaultWidget(_issue);
    // Sets the first count and the Issue state from the initial picks. No toggle has fired yet,
    // because each handler was attached after its SetActive.
    UpdateCount();
  }

  private void SetAll(bool on)
  {
    foreach (var tick in _ticks) tick.SetActive(on);
    UpdateCount();
  }

  /// <summary>
  /// Ticks past the end of Changes are skipped, so every pick indexes into Changes.
  /// </summary>
  private List<BulletinChange> Picked() => _ticks
    .Select((t, i) => (t, i))
    .Where(x => x.t.GetActive() && x.i < _candidates.Changes.Count)
    .Select(x => _candidates.Changes[x.i])
    .ToList();

  private void UpdateCount()
  {
    var picked = Picked();
    _count.SetLabel(IssueBulletin.CountLine(picked));
    // Issue needs at least one tick and a number that isn't blank; a number of spaces alone counts
    // as blank.
    _issue.SetSensitive(picked.Count > 0 && _number.GetText().Trim().Length > 0);
  }

  private BulletinRequest? Request()
  {
    var buffer = _letter.GetBuffer();
    buffer.GetBounds(out var start, out var end);
    // The kind is the dropdown's entry, "Bulletin" when none is picked; the
    // revision is "" (the highest picked) unless a known one is chosen.
    var kindIndex = (int)_kind.GetSelected();
    var revisionIndex = (int)_revision.GetSelected();
    return new BulletinRequest(
      Picked().Select(c => c.Id).ToList(),
      kindIndex >= 0 && kindIndex < _kinds.Count ? _kinds[kindIndex] : "Bulletin",
      _number.GetText(), _date.GetText(), _subject.GetText(), _project.GetText(), _to.GetText(), _from.GetText(),
      revisionIndex > 0 && revisionIndex < _revisions.Count ? _revisions[revisionIndex] : "",
      buffer.GetText(start, end, false),
      _cover.GetActive(), _transmittal.GetActive(), _tag.GetActive(), "");
  }

  private void Finish(BulletinRequest? answer)
  {
    if (answer is not null && answer.Picks.Count == 0) return; // Issue needs at least one pick
    // The answer is set before the dialog closes, so the null that OnClosed then offers is
    // dropped.
    _done.TrySetResult(answer);
    if (!_closed) _dialog.Close();
  }
}
