using Gtk;

namespace Allelin;

/// <summary>A properties sheet's sections: one per group — its caption, its group(s)
/// in a body, and the 'n empty' link that shows or hides the section's empty rows.
/// The caption and its chevron fold the section; a section whose groups are all
/// hidden is not shown at all.</summary>
sealed class InspectorSections
{
  // Section ids; PropertiesSections finds a section's title and options by them.
  public const string Stamp = "stamp";
  public const string Style = "style";
  public const string Text = "text";
  public const string Measurement = "measurement";
  public const string Position = "position";
  public const string Organise = "organise";
  public const string People = "people";

  public const int CaptionCssLeft = 14;
  public const int GroupCaptionShift = 4;

  /// <summary>A section's title from its id; the id itself when no section has it.</summary>
  public static string Title(string id) => PropertiesSections.Find(id)?.Title ?? id;

  /// <summary>Whether the section is offered an 'n empty' link.</summary>
  public static bool CanHideEmpty(string id) => PropertiesSections.Find(id)?.CanHideEmpty ?? false;

  /// <summary>Every built section's parts by id, for Update — all sections are
  /// built up front and shown or hidden as their groups come and go.</summary>
  private readonly Dictionary<string, Part> _parts = new();

  private sealed class Part
  {
    public required string Id;
    public required Box Root; // the whole section, shown or hidden as a whole
    public required Box Body; // the group(s); hidden when the section is folded
    public required Box Header; // caption + rule + empty link
    public required Image Chevron; // "pan-down" = open, "pan-end" = folded
    public required Button Toggle; // the chevron button that folds the section
    public required Button EmptyLink;
    public required Widget[] Groups; // the group views
  }

  /// <summary>A built section's header and root, or null when no section has that id.</summary>
  public (Widget, Widget)? Parts(string id) =>
    _parts.TryGetValue(id, out var part) ? (part.Header, part.Root) : null;

  /// <summary>The empty link's caption: how many rows it will show, or 'Hide empty'
  /// while they are showing.</summary>
  public static string EmptyLinkText(int count, bool showing) => PropertiesSections.EmptyLinkText(count, showing);

  /// <summary>The empty link's tooltip: what a click does.</summary>
  public static string EmptyLinkTip(bool showing) => PropertiesSections.EmptyLinkTip(showing);

  /// <summary>Raised when one of a section's groups is shown or hidden.</summary>
  public event Action? Changed;

  /// <summary>Builds a section — the caption row (chevron, caption, rule, empty link)
  /// above a body holding 'groups' — and records its parts so Update can show and
  /// hide them.</summary>
  public Widget Build(string id, params Widget[] groups)
  {
    var box = Box.New(Orientation.Vertical, 0);
    box.AddCssClass("rs-section");
    box.SetMarginTop(4);
    // The chevron and the caption fold the section: a click on either hides or
    // shows the section's rows.
    var headLine = Box.New(Orientation.Horizontal, 4);
    headLine.AddCssClass("rs-section-head");
    headLine.SetMarginBottom(4);
    var glyph = Image.NewFromIconName("pan-down-symbolic");
    glyph.SetPixelSize(9);
    var head = Button.New();
    head.SetChild(glyph);
    head.AddCssClass("flat");
    head.AddCssClass("rs-section-chevron");
    // A click on the chevron leaves keyboard focus where it was.
    head.SetFocusOnClick(false);
    head.SetValign(Align.Center);
    head.SetMarginBottom(2);
    // Upper-cased with the invariant culture, so the caption reads the same whatever the user's
    // locale.
    var headLabel = Label.New(Title(id).ToUpperInvariant());
    headLabel.AddCssClass("rs-section-caption");
    headLabel.SetXalign(0f);
    A11y.Role(headLabel, AccessibleRole.Presentation);
    var rule = Separator.New(Orientation.Horizontal);
    rule.AddCssClass("rs-section-rule");
    rule.SetHexpand(true);
    rule.SetValign(Align.Center);
    var emptyLink = Button.NewWithLabel("");
    emptyLink.AddCssClass("flat");
    emptyLink.AddCssClass("rs-section-empty");
    emptyLink.SetFocusOnClick(false);
    emptyLink.SetValign(Align.Center);
    emptyLink.SetVisible(false); // shown by Update when the section has empty rows to offer
    headLine.Append(head);
    headLine.Append(headLabel);
    headLine.Append(rule);
    headLine.Append(emptyLink);
    var body = Box.New(Orientation.Vertical, 8);
    foreach (var group in groups) body.Append(group);
    box.Append(headLine);
    box.Append(body);
    var part = new Part
    {
      Id = id,
      Root = box,
      Body = body,
      Header = headLine,
      Chevron = glyph,
      Toggle = head,
      EmptyLink = emptyLink,
      Groups = groups,
    };
    // A second Build with the same id replaces the record, so Update then drives only the newest
    // section with that id.
    _parts[id] = part;
    void toggle()
    {
      // Flips the id in the saved fold list: Remove answers false when the id was absent, and then
      // it is added. The list is copied and assigned back as a whole rather than edited in place.
      var collapsed = AppSettings.PropertiesCollapsed.ToList();
      if (!collapsed.Remove(id)) collapsed.Add(id);
      AppSettings.PropertiesCollapsed = collapsed;
    }
    head.OnClicked += (_, _) => toggle();
    // A click on the caption label folds the section too, not only the chevron.
    var press = GestureClick.New();
    press.OnReleased += (_, _) => toggle();
    headLabel.AddController(press);
    emptyLink.OnClicked += (_, _) =>
    {
      // The same flip, on the list of sections showing their empty rows.
      var empty = AppSettings.PropertiesShowEmpty.ToList();
      if (!empty.Remove(id)) empty.Add(id);
      AppSettings.PropertiesShowEmpty = empty;
    };
    // The parent owns layout; it is told when a group is shown or hidden.
    foreach (var group in groups) group.OnNotify += (_, e) =>
    {
      // Only 'visible' notifications are passed on; every other property change on a group is
      // ignored.
      if (e.Pspec.GetName() == "visible") Changed?.Invoke();
    };
    return box;
  }

  /// <summary>Shows each section when any of its groups is visible, applies its
  /// fold state, and sets its 'n empty' link from 'emptyCount' — or hides the link
  /// when the section is folded, isn't offered one, or has nothing empty.</summary>
  public void Update(Func<string, int> emptyCount)
  {
    // Both settings are read once and used for every section in the pass.
    var collapsed = AppSettings.PropertiesCollapsed;
    var showEmpty = AppSettings.PropertiesShowEmpty;
    foreach (var part in _parts.Values)
    {
      // A section built with no groups never shows, since Any is false for an empty array.
      var visible = part.Groups.Any(g => g.GetVisible());
      part.Root.SetVisible(visible);
      // A hidden section keeps its last fold and link state until an Update finds one of its
      // groups visible again.
      if (!visible) continue;
      var folded = collapsed.Contains(part.Id);
      part.Body.SetVisible(!folded);
      part.Chevron.SetFromIconName(folded ? "pan-end-symbolic" : "pan-down-symbolic");
      var title = Title(part.Id);
      part.Toggle.SetTooltipText(folded ? $"Show the {title} rows" : $"Hide the {title} rows");
      A11y.Label(part.Toggle, $"{title} section, {(folded ? "closed" : "open")}", part.Toggle.GetTooltipText());
      var emptyCount_ = emptyCount(part.Id);
      var showing = showEmpty.Contains(part.Id);
      // While empty rows are showing, the link stays even at a count of zero so they can still be
      // hidden. A count of 0 while showing gives 'Hide empty'; a count of 0 while not showing
      // gives no link.
      var canFill = CanHideEmpty(part.Id) && !folded && (showing || emptyCount_ > 0);
      part.EmptyLink.SetVisible(canFill);
      if (!canFill) continue;
      part.EmptyLink.SetLabel(EmptyLinkText(emptyCount_, showing));
      part.EmptyLink.SetTooltipText(EmptyLinkTip(showing));
      A11y.Label(part.EmptyLink, showing ? $"Hide the empty {title} rows" : $"Show {emptyCount_} empty {title} rows");
    }
  }

}
