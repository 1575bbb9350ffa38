/*
 * Builds and runs the one shared settings dialog, a libadwaita PreferencesDialog whose rows write
 * to AppSettings the moment the user changes them. The static _open field holds the single
 * instance. ShowShared reuses it for the same owner, or closes it and builds a new one for another
 * owner, and the SettingEntry overload then scrolls to and highlights one setting after a short
 * delay. The constructor builds the pages, fills every row from AppSettings through
 * LoadFromSettings and subscribes to AppSettings.Changed so outside changes show up. The _loading
 * flag stops those programmatic row updates from being written back through the OnChange handlers.
 * Closing the dialog unsubscribes from Changed and disposes the AI and cloud page objects.
 */
using Adw;
using Gdk;
using Gtk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The settings dialog. It holds the appearance settings, the Markup and Measurement tools (each with an
/// initial style on the Tools page), the AI assistants and, where shown, the connected accounts. A change made in a
/// row is applied as soon as it is made.</summary>
internal sealed class SettingsWindow
{
    /// <summary>The pages, by name: the General page, the Tools page, and the Ai Assistants page.</summary>
    public const string GeneralPage = "general";
    public const string ToolsPage = "tools";
    public const string AiAssistantsPage = "ai-assistants";

    /// <summary>The connected accounts' settings page, added only when the cloud feature is shown.</summary>
    public const string ConnectedAccountsPage = "connected-accounts";

    /// <summary>The one open settings dialog, if any (there is only ever one).</summary>
    private static SettingsWindow _open;

    /// <summary>Show the shared dialog over <paramref name="owner"/>, optionally on one page (General when unspecified).
    /// If it's open over a different window, it is closed and opened again over this one.</summary>
    public static void ShowShared(Gtk.Window owner, string page = null)
    {
        // A dialog tied to another owner is force-closed, and the field is cleared here whether or
        // not the closed handler has already cleared it.
        if (_open != null && _open._owner != owner)
        {
            _open._dialog.ForceClose();
            _open = null;
        }
        // When the dialog is already open over this owner, it is neither rebuilt nor presented
        // again; only the page below may change.
        if (_open == null)
        {
            _open = new SettingsWindow(owner);   // constructing it loads the current settings into the rows
            A11y.Present(_open._dialog, owner);
        }
        // With a null page the visible page is left as it is. A freshly built dialog shows
        // General, the first page added.
        if (page != null)
        {
            _open._dialog.SetVisiblePageName(page);
        }
    }

    /// <summary>Show the dialog on the page that holds <paramref name="at"/>, and bring that setting into view and under
    /// focus: found by its name among the page's rows, or else among its group titles. A setting for a whole group has
    /// no row of its own to point at, and the whole group is brought into view instead.</summary>
    public static void ShowShared(Gtk.Window owner, SettingEntry at)
    {
        // Connected Accounts falls back to General when the cloud feature is hidden, because that
        // page is never added to the dialog then. Any pane not listed also goes to General.
        var page = at.Pane switch
        {
            SettingsPane.Tools => ToolsPage,
            SettingsPane.AiAssistants => AiAssistantsPage,
            SettingsPane.ConnectedAccounts => CloudFeature.Shown ? ConnectedAccountsPage : GeneralPage,
            _ => GeneralPage,
        };
        ShowShared(owner, page);
        // The instance is captured so the delayed reveal runs only if the same dialog is still the
        // open one. A dialog closed or replaced in the 120 ms gap gets nothing, and returning
        // false makes the timeout fire once.
        var shown = _open;
        GLib.Functions.TimeoutAdd(0, 120u, () =>
        {
            if (_open == shown && shown != null) shown.Reveal(at, page);
            return false;
        });
    }

    /// <summary>
    /// Finds the widget for a setting on the named page and focuses and highlights it. The page's
    /// descendants are collected into a list because they are scanned twice: first the rows, then
    /// the groups. A matching row therefore wins over a group, and nothing happens when neither
    /// matches.
    /// </summary>
    private void Reveal(SettingEntry at, string pageName)
    {
        if (!_pages.TryGetValue(pageName, out var page)) return;
        var widgets = Descendants(page).ToList();
        // A setting that is a group as a whole matches the group by its title: the whole group is brought into view,
        // not one of its rows.
        var found = (Gtk.Widget)SettingsCatalog.Pick(at, widgets.OfType<Adw.PreferencesRow>().Select(r => ((Gtk.Widget)r, r.GetTitle())))
            ?? SettingsCatalog.Pick(at, widgets.OfType<Adw.PreferencesGroup>().Select(g => ((Gtk.Widget)g, g.GetTitle())));
        if (found == null) return;
        // Focus alone paints nothing while the window itself has no focus ring state, as it is right after this opens.
        (found.GetRoot() as Gtk.Window)?.SetFocusVisible(true);
        found.GrabFocus();
        // The highlight class is removed by a one-shot timeout 1600 ms later. The widget keeps the
        // focus it was given.
        found.AddCssClass("rs-setting-found");
        GLib.Functions.TimeoutAdd(0, 1600u, () => { found.RemoveCssClass("rs-setting-found"); return false; });
    }

    private readonly Gtk.Window _owner;
    /// <summary>
    /// Field initializers run before the constructor body, so every row below already exists when
    /// BuildGeneral adds and wires them.
    /// </summary>
    private readonly PreferencesDialog _dialog = PreferencesDialog.New();
    private static readonly IReadOnlyList<string> Themes = AppearanceChoice.Titles;
    private readonly SettingsPopupRow _theme = Combo("Appearance", Themes);
    private readonly Adw.EntryRow _author = EntryRow.New();
    private readonly SettingsPopupRow _scale = Combo("Default scale", Measure.PresetNames);
    private readonly SettingsPopupRow _autosave = Combo("Autosave", AutosaveSetting.Labels);
    private readonly SettingsPopupRow _compact = Combo("Compact files", Compaction.Labels);
    /// <summary>
    /// True only while LoadFromSettings is writing values into rows. Both the OnChange handlers and
    /// LoadFromSettings itself check it, so neither writes back nor re-enters.
    /// </summary>
    private bool _loading;
    private readonly SettingsPopupRow _panelRows = Combo("Panel rows", ["Comfortable", "Compact"]);
    private readonly SettingsPopupRow _columnOrder = Combo("Right column", ["Properties on top", "Markups List on top"]);
    /// <summary>
    /// The popup shows the first item of each SheetsStrip.StyleChoices pair. The chosen index is
    /// mapped back to the pair's second item when it is saved.
    /// </summary>
    private readonly SettingsPopupRow _stripStyle = Combo("Sheets strip:".TrimEnd(':'),   // "Sheets strip"
        SheetsStrip.StyleChoices.Select(c => c.Item1).ToArray());
    private readonly SwitchRow _sheetsOnOpen = Switch("Show the Sheets strip when a document opens");
    private readonly SwitchRow _reopen = Switch("Reopen documents from last session");
    private readonly SwitchRow _openInTabs = Switch("Open documents in tabs");
    private readonly SwitchRow _autoUpdate = Switch("Automatically check for updates");
    private readonly SwitchRow _usage = Switch("Share usage statistics");
    private readonly SwitchRow _spelling = Switch("Check spelling while typing");
    private readonly SwitchRow _penShapes = Switch("Recognize shapes when the pen holds still");
    private readonly SwitchRow _toolsStayOn = Switch("Drawing tools stay on after each markup");
    private readonly SwitchRow _animations = Switch("Show animations");
    private readonly SwitchRow _showTips = Switch("Show tips");
    /// <summary>
    /// Shared with StandardsSettingsGroup.Build, which receives the same scale row and this text.
    /// </summary>
    private const string ScaleSubtitle = "Given to a sheet without its own scale the first time you measure on it";
    /// <summary>
    /// The refresh callback that ProfileSettingsGroup.Build hands back. LoadFromSettings invokes it
    /// if it has been set, so the profile group is reloaded along with the other rows.
    /// </summary>
    private System.Action _profileRefresh;

    /// <summary>The pages by name.</summary>
    private readonly Dictionary<string, Adw.PreferencesPage> _pages = new();
    private readonly AiAssistantsSettingsPage _ai;
    private readonly CloudAccountsPage _cloud;   // disposed when the dialog closes

    /// <summary>
    /// The order matters: the pages and their handlers are built before LoadFromSettings fills the
    /// rows, and the closed handler undoes the Changed subscription. Without that, a closed dialog
    /// would keep reacting to settings changes. _cloud is created and later disposed even when its
    /// page is hidden.
    /// </summary>
    private SettingsWindow(Gtk.Window owner)
    {
        _owner = owner;
        Style(_dialog);
        _dialog.SetSearchEnabled(false);   // no search box
        _dialog.SetTitle("Settings");
        _dialog.Add(_pages[GeneralPage] = BuildGeneral());
        _dialog.Add(_pages[ToolsPage] = BuildTools());
        _ai = new AiAssistantsSettingsPage(owner);
        _dialog.Add(_pages[AiAssistantsPage] = _ai.Page);
        _cloud = new CloudAccountsPage(owner);
        _pages[ConnectedAccountsPage] = _cloud.Page;
        if (CloudFeature.Shown) _dialog.Add(_cloud.Page);   // added only when the feature is shown
        foreach (var page in _pages.Values) SettingsLook.Apply(page, false);
        AppSettings.Changed += LoadFromSettings;
        _dialog.OnClosed += (_, _) =>
        {
            if (_open == this) _open = null;
            AppSettings.Changed -= LoadFromSettings;
            _ai.Dispose();
            _cloud.Dispose();
        };
        LoadFromSettings();  // the rows start out showing the current settings
    }

    /// <summary>The stylesheet is added to the display once.</summary>
    private static bool _cssAdded;
    /// <summary>
    /// The rules apply only under the rs-settings class that Style adds.
    /// </summary>
    public static readonly string Css =
        """
        .rs-settings row label.subtitle { font-size: 11px; color: @rs_text_muted; opacity: 1; }
        .rs-settings row label.title { font-size: 13px; }
        .rs-settings label.rs-group-title { font-size: 13px; font-weight: 600; }
        .rs-settings label.rs-group-note { font-size: 11px; color: @rs_text_muted; opacity: 1; }
        .rs-settings row.rs-two-line > box.header > box.title { margin-top: 8px; margin-bottom: 8px; }
        .rs-settings row.expander > box > list > row.header { padding-top: 0; padding-bottom: 0; }
        .rs-settings row.expander > box > list > row.header > box.header { min-height: 31px; }
        .rs-settings row.expander > box > list > row.header > box.header > box.title { margin-top: 0; margin-bottom: 0; }
        .rs-settings row.expander image.expander-row-arrow:disabled { opacity: 0; }
        .rs-settings list.rs-folder-list { min-height: 100px; }
        .rs-settings dropdown.rs-popup > button { background: none; box-shadow: none; font-weight: normal; }
        .rs-settings dropdown.rs-popup > button:hover { background-color: alpha(currentColor, 0.07); }
        .rs-settings dropdown.rs-popup > button:checked { background-color: alpha(currentColor, 0.1); }
        """;
    /// <summary>This widget's descendants, top-down.</summary>
    internal static IEnumerable<Gtk.Widget> Descendants(Gtk.Widget w)
    {
        // Depth-first and pre-order: each child comes before its own descendants, which come
        // before its next sibling. The recursion nests one iterator per level of depth.
        for (Gtk.Widget c = w.GetFirstChild(); c != null; c = c.GetNextSibling())
        {
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }

    /// <summary>
    /// The two CSS classes are added on every call, to any widget passed in. The provider itself is
    /// loaded only on the first call that finds a display.
    /// </summary>
    public static void Style(Widget dialog)
    {
        dialog.AddCssClass(FormStyle.Sheet.CssClass);
        dialog.AddCssClass("rs-settings");
        if (_cssAdded || Display.GetDefault() is not { } display) return;
        _cssAdded = true;
        var css = CssProvider.New();
        css.LoadFromString(Css);
        StyleContext.AddProviderForDisplay(display, css, 601);   // priority above the base style
    }

    /// <summary>
    /// Lays out the General page's groups, then attaches the handlers. Most rows go through
    /// OnChange, so values set by LoadFromSettings are not saved back. The author row is the
    /// exception and saves only when its apply button is used.
    /// </summary>
    private Adw.PreferencesPage BuildGeneral()
    {
        var page = PreferencesPage.New();
        page.SetTitle("General"); page.SetName(GeneralPage); page.SetIconName("preferences-system-symbolic");
        // The tools' colours live on the Tools page (each Markup and Measurement tool expands to its initial style).
        var theme = PreferencesGroup.New();
        theme.SetTitle("Appearance");
        theme.SetDescription("The interface only: the drawing keeps its own colours. View ▸ Invert Drawing turns the sheet dark.");
        theme.Add(_theme.Row);
        page.Add(theme);
        var panels = PreferencesGroup.New();
        panels.SetTitle("Panels");
        _panelRows.SetSubtitle("Compact sets Properties' rows closer together and the Markups List's rows shorter");
        panels.Add(_panelRows.Row);
        _columnOrder.SetSubtitle("Which section sits at the top of the right-hand column");
        panels.Add(_columnOrder.Row);
        _stripStyle.SetSubtitle("Pictures: each sheet's picture. Names only: each sheet's number and title, no picture, quicker on big sets");
        panels.Add(_stripStyle.Row);
        _sheetsOnOpen.SetSubtitle("Off: each document opens with its sheets hidden (the strip, or the Sheets list at the left). The Sheets button still shows them");
        panels.Add(_sheetsOnOpen);
        page.Add(panels);
        page.Add(WheelSettingsGroup.Build());
        page.Add(TouchSettingsGroup.Build());
        page.Add(PhotoSizeSettingsGroup.Build());
        var markups = PreferencesGroup.New();
        markups.SetTitle("Markups");
        // The title shows the system user name as the value used when the field is left blank.
        _author.SetTitle("Author name (blank: " + Environment.UserName + ")");
        _author.SetShowApplyButton(true);
        markups.Add(_author);
        _scale.SetSubtitle(ScaleSubtitle);
        markups.Add(_scale.Row);
        page.Add(markups);
        var app = PreferencesGroup.New();
        app.SetTitle("Documents and updates");
        _autosave.SetSubtitle("Allelin PDF keeps unsaved changes this often and offers them back if Allelin PDF closes unexpectedly");
        app.Add(_autosave.Row);
        _compact.SetSubtitle("Saves add to the file; after this many, the next one rewrites it whole to fold them in. Signed files are never rewritten.");
        app.Add(_compact.Row);
        app.Add(_reopen);
        _openInTabs.SetSubtitle("New documents open as tabs of the window in front instead of windows of their own.");
        app.Add(_openInTabs);
        app.Add(_spelling);
        _penShapes.SetSubtitle("Shapes: hold the pen still at the end of a stroke to make a rough line, circle, ellipse, rectangle, triangle or arc a clean one (Undo brings back the stroke as drawn)");
        app.Add(_penShapes);
        _toolsStayOn.SetSubtitle("The Pen and the Highlighter always stay on. With this on, every drawing tool stays on after each markup until you press Esc or choose another tool. Off, Shift-click a tool to keep it.");
        app.Add(_toolsStayOn);
        _animations.SetSubtitle("Panels slide open and shut, and a markup you click in the Markups List or the Markups Table grows for a moment so you can spot it on the sheet. Off, everything appears at once.");
        app.Add(_animations);
        app.Add(_autoUpdate);
        // Under an organization's opt-out only the subtitle changes here. LoadFromSettings also
        // unchecks the switch and makes it insensitive.
        _usage.SetSubtitle(Telemetry.PolicyOff
            ? "Turned off by your organization."
            : "Sends Example Software which tools and commands you use, with the app version and your license's email, so we can see what to improve. Never your drawings, markups or file names.");
        app.Add(_usage);
        page.Add(app);
        var tips = PreferencesGroup.New();
        tips.SetTitle("Tips");
        tips.Add(_showTips);
        var reset = ActionRow.New();
        reset.SetTitle("Reset Tips");
        reset.SetSubtitle("Every tip and the tour's offer come back.");
        var resetButton = Button.NewWithLabel("Reset Tips");
        resetButton.SetValign(Align.Center);
        // The button disables itself after a reset. It is enabled again only when a new dialog is
        // built.
        resetButton.OnClicked += (_, _) => { TipsState.Reset(); resetButton.SetSensitive(false); };
        reset.AddSuffix(resetButton);
        reset.SetActivatableWidget(resetButton);
        tips.Add(reset);
        page.Add(tips);
        OnChange(_showTips, "active", () => AppSettings.ShowTips = _showTips.GetActive());
        page.Add(ProfileSettingsGroup.Build(_owner, refresh => _profileRefresh = refresh));
        page.Add(ShortcutsSettingsGroup.Build(_owner));
        page.Add(StandardsSettingsGroup.Build(_scale, ScaleSubtitle));
        page.Add(OcrSettingsGroup.Build());
        var reW = PreferencesGroup.New();
        var restoreDefaults = Button.NewWithLabel("Restore Defaults");
        restoreDefaults.SetHalign(Align.End);
        // After the defaults are restored, the rows are reloaded so they show the new values.
        restoreDefaults.OnClicked += (_, _) => { AppSettings.RestoreDefaults(true); LoadFromSettings(); };
        reW.Add(restoreDefaults);
        page.Add(reW);
        // The popup's index is turned into the stored theme key by AppearanceChoice.KeyAt.
        // LoadFromSettings maps it back with IndexOf.
        OnChange(_theme.Drop, "selected", () => AppSettings.Theme = AppearanceChoice.KeyAt((int)_theme.GetSelected()));
        // Index 1 stores "compact" and any other index stores "comfortable". Loading reads it back
        // through RightColumnRules.IsCompact.
        OnChange(_panelRows.Drop, "selected", () => AppSettings.RowPitch = _panelRows.GetSelected() == 1 ? "compact" : "comfortable");
        OnChange(_columnOrder.Drop, "selected", () => AppSettings.RightColumnOrder = _columnOrder.GetSelected() == 1 ? "list" : "properties");
        // The text is trimmed before it is stored, so an entry of only spaces stores an empty
        // name.
        _author.OnApply += (_, _) => AppSettings.AuthorName = _author.GetText().Trim();
        // The index is clamped to the last preset. With three presets, for example, an index of 5
        // would store PresetNames[2].
        OnChange(_scale.Drop, "selected", () =>
            AppSettings.DefaultScale = Measure.PresetNames[Math.Min((int)_scale.GetSelected(), Measure.PresetNames.Count - 1)]);
        // The autosave and compaction popups store the value from the Choices list at the same
        // position as the label, clamped to the list's last entry in the same way.
        OnChange(_autosave.Drop, "selected", () => AppSettings.AutosaveMinutes = AutosaveSetting.Choices[Math.Min((int)_autosave.GetSelected(), AutosaveSetting.Choices.Count - 1)]);
        OnChange(_compact.Drop, "selected", () => AppSettings.CompactAfter = Compaction.Choices[Math.Min((int)_compact.GetSelected(), Compaction.Choices.Count - 1)]);
        OnChange(_reopen, "active", () => AppSettings.ReopenDocuments = _reopen.GetActive());
        OnChange(_openInTabs, "active", () => AppSettings.OpenInTabs = _openInTabs.GetActive());
        // The clamp is done on the unsigned index, so only the first two StyleChoices can ever be
        // stored. An index of 3 becomes 1.
        OnChange(_stripStyle.Drop, "selected", () =>
            AppSettings.SheetsStripStyle = SheetsStrip.StyleChoices[(int)Math.Min(_stripStyle.GetSelected(), 1u)].Item2);
        OnChange(_sheetsOnOpen, "active", () => AppSettings.SheetsOnOpen = _sheetsOnOpen.GetActive());
        OnChange(_autoUpdate, "active", () => AppSettings.AutoCheckUpdates = _autoUpdate.GetActive());
        // Besides storing the choice, Telemetry is told of it straight away.
        OnChange(_usage, "active", () =>
        {
            AppSettings.ShareUsageStatistics = _usage.GetActive();
            Telemetry.SettingChanged(_usage.GetActive());
        });
        OnChange(_spelling, "active", () => AppSettings.CheckSpelling = _spelling.GetActive());
        OnChange(_penShapes, "active", () => AppSettings.PenShapes = _penShapes.GetActive());
        OnChange(_toolsStayOn, "active", () => AppSettings.ToolsStayOn = _toolsStayOn.GetActive());
        OnChange(_animations, "active", () => AppSettings.Animations = _animations.GetActive());
        return page;
    }

    /// <summary>Put every setting's value into its row. Runs when the dialog opens, after Restore Defaults, and whenever
    /// the settings change elsewhere while it's open.</summary>
    private void LoadFromSettings()
    {
        // Re-entry is ignored. A Changed event raised while rows are being filled will not start a
        // second load.
        if (_loading) return;
        _loading = true;
        // Each SetSelected and SetActive raises a notify on its row, which OnChange skips because
        // _loading is set. The finally resets the flag even if a setter throws. The Tools page's
        // rows are not touched here; they read their values once, when they are built.
        try
        {
            _theme.SetSelected((uint)AppearanceChoice.IndexOf(AppSettings.Theme));
            // The comparisons decide the index: compact maps to 1, and properties-on-top maps to
            // 0.
            _panelRows.SetSelected((uint)(RightColumnRules.IsCompact(AppSettings.RowPitch) ? 1 : 0));
            _columnOrder.SetSelected((uint)(RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder) ? 0 : 1));
            _stripStyle.SetSelected((uint)(AppSettings.NamesOnlyStrip ? 1 : 0));
            _sheetsOnOpen.SetActive(AppSettings.SheetsOnOpen);
            _author.SetText(AppSettings.AuthorName);
            // A scale name not found in the presets gives -1, which Math.Max turns into 0, the
            // first preset.
            _scale.SetSelected((uint)Math.Max(0, Measure.PresetNames.ToList().IndexOf(AppSettings.DefaultScale)));
            _autosave.SetSelected((uint)AutosaveSetting.IndexOf(AppSettings.AutosaveMinutes));
            _compact.SetSelected((uint)Compaction.IndexOf(AppSettings.CompactAfter));
            _reopen.SetActive(AppSettings.ReopenDocuments);
            _openInTabs.SetActive(AppSettings.OpenInTabs);
            _autoUpdate.SetActive(AppSettings.AutoCheckUpdates);
            _usage.SetActive(AppSettings.ShareUsageStatistics && !Telemetry.PolicyOff);   // an organization's opt-out: unchecked and disabled
            _usage.SetSensitive(!Telemetry.PolicyOff);
            _spelling.SetActive(AppSettings.CheckSpelling);
            _penShapes.SetActive(AppSettings.PenShapes);
            _toolsStayOn.SetActive(AppSettings.ToolsStayOn);
            _animations.SetActive(AppSettings.Animations);
            _showTips.SetActive(AppSettings.ShowTips);
            _profileRefresh?.Invoke();
        }
        finally { _loading = false; }
    }

    /// <summary>An ordinary one-choice-of-several setting.</summary>
    private static SettingsPopupRow Combo(string title, IEnumerable<string> items) => new(title, items);

    private static SwitchRow Switch(string title)
    {
        var row = SwitchRow.New();
        row.SetTitle(title);
        return row;
    }

    /// <summary>Run one settings row's action whenever the value *the user* changed, ignoring the ones <see cref="LoadFromSettings"/>
    /// sets: it must not write back to the same settings it was loaded from.</summary>
    private void OnChange(GObject.Object row, string name, System.Action set)
    {
        row.OnNotify += (_, e) =>
        {
            if (!_loading && e.Pspec.GetName() == name) set();
        };
    }

    /// <summary>
    /// Builds a Markup and then a Measurement group. Each holds one expander row for every listed
    /// tool of that group that creates markups. Only the Markup group gets the description.
    /// </summary>
    private Adw.PreferencesPage BuildTools()
    {
        var page = PreferencesPage.New();
        page.SetTitle("Tools");
        page.SetName(ToolsPage);
        page.SetIconName("applications-graphics-symbolic");
        foreach (var group in new[] { ToolGroup.Markup, ToolGroup.Measure })
        {
            var preferences = PreferencesGroup.New();
            preferences.SetTitle(group == ToolGroup.Markup ? "Markup tools" : "Measurement tools");
            if (group == ToolGroup.Markup)
                preferences.SetDescription("The style each tool starts with. Changing the style in the options row or the tool palette with nothing selected updates it too.");
            foreach (var tool in Tools.Listed.Where(t => t.Group == group && t.Creates))
                preferences.Add(ToolRow(tool));
            page.Add(preferences);
        }
        return page;
    }

    /// <summary>
    /// Builds one tool's expander row. Its enable switch shows whether a saved initial style
    /// exists, and its colour, fill, width and opacity controls start from the tool's base style
    /// merged with the saved one. The title note for tools outside the edition does not disable the
    /// row.
    /// </summary>
    private ExpanderRow ToolRow(ToolInfo tool)
    {
        var title = tool.Title + (tool.Free || Edition.IsPro ? "" : "  (Buy Allelin PDF to use this)");
        var row = ExpanderRow.New();
        row.SetTitle(title);
        row.SetShowEnableSwitch(true);                  // has an initial style (off = none to apply)
        var saved = AppSettings.ToolStyle(tool.Name);
        row.SetEnableExpansion(saved != null);
        // When the merged style has no stroke or no fill, the buttons below fall back to fixed hex
        // colours.
        var view = StyleView.From(Styles.Merge(Styles.ToolBase(tool.Name), saved));
        var stroke = A11y.Named(ColorDialogButton.New(ColorDialog.New()), "Stroke colour");
        stroke.SetValign(Align.Center);
        stroke.SetRgba(MainWindow.Rgba(view.Stroke ?? "#E00000"));
        var colour = ActionRow.New();
        colour.SetTitle("Colour");
        colour.AddSuffix(stroke);
        var fillOn = A11y.Named(Gtk.Switch.New(), "Fill on");
        fillOn.SetValign(Align.Center);
        fillOn.SetActive(view.Fill != null);
        var fill = A11y.Named(ColorDialogButton.New(ColorDialog.New()), "Fill colour");
        fill.SetValign(Align.Center);
        fill.SetRgba(MainWindow.Rgba(view.Fill ?? "#FFFFFF"));
        fill.SetSensitive(view.Fill != null);
        var fillRow = ActionRow.New();
        fillRow.SetTitle("Fill");
        fillRow.AddSuffix(fillOn);
        fillRow.AddSuffix(fill);
        var width = SpinRow.NewWithRange(0.25, 24, 0.25);
        width.SetTitle("Line width");
        width.SetSubtitle("Points");
        width.SetDigits(2);
        width.SetValue(view.Width);
        var opacity = SpinRow.NewWithRange(5, 100, 5);
        opacity.SetTitle("Opacity");
        opacity.SetSubtitle("Percent");
        // The opacity is stored as a fraction and shown as a percent. A stored 0.35, for example,
        // appears as 35.
        opacity.SetValue(Math.Round(view.Opacity * 100));
        // Called on every change of any control. With the enable switch off, the tool's saved
        // style is removed; with it on, the current values are merged in. Stroke is written under
        // both "stroke" and "color", fill is null when fill is off, and the opacity 35 is saved as
        // 0.35.
        void Save()
        {
            fill.SetSensitive(fillOn.GetActive());
            if (!row.GetEnableExpansion()) { AppSettings.SetToolStyle(tool.Name, null); return; }
            var c = MainWindow.Hex(stroke.GetRgba());
            AppSettings.MergeToolStyle(tool.Name, new JsonObject
            {
                ["stroke"] = c, ["color"] = c, ["fill"] = fillOn.GetActive() ? MainWindow.Hex(fill.GetRgba()) : null,
                ["width"] = width.GetValue(), ["opacity"] = opacity.GetValue() / 100,
            });
        }
        // The handlers are attached only after every control has its starting value, so building
        // the row saves nothing.
        stroke.OnNotify += (_, e) => { if (e.Pspec.GetName() == "rgba") Save(); };
        fill.OnNotify += (_, e) => { if (e.Pspec.GetName() == "rgba") Save(); };
        fillOn.OnNotify += (_, e) => { if (e.Pspec.GetName() == "active") Save(); };
        width.OnNotify += (_, e) => { if (e.Pspec.GetName() == "value") Save(); };
        opacity.OnNotify += (_, e) => { if (e.Pspec.GetName() == "value") Save(); };
        // Turning the switch off clears the saved style. Turning it back on saves whatever the
        // controls show at that moment.
        row.OnNotify += (_, e) => { if (e.Pspec.GetName() == "enable-expansion") Save(); };
        row.AddRow(colour);
        row.AddRow(fillRow);
        row.AddRow(width);
        row.AddRow(opacity);
        return row;
    }

}
