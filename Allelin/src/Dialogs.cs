using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Adw;
using Gio;
using Gtk;
using GObject;
using Pango;
using EventArgs = System.EventArgs;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>Native dialogs built on GTK</summary>
internal static class Dialogs
{
    /// <summary>
    /// Everywhere a choice is asked, cancelling is one answer - its id for
    /// <see cref="ChooseAsync"/>. A caller that must tell cancelling apart
    /// from an empty answer says this rather than a private id of its own.
    /// </summary>
    public const string Cancel = "cancel";

    /// <summary>Ask the reader to choose; the first response is the default unless another is suggested</summary>
    public static Task<string> ChooseAsync(Widget parent, string heading, string body,
        IEnumerable<(string Id, string Label)> responses, string? suggested = null, string? destructive = null,
        Widget? extra = null)
    {
        // Listed once, because the responses are walked several times below.
        List<(string Id, string Label)> shown = responses.ToList();
        // With no responses at all, the fallback answer is the Cancel id.
        string initial = shown.Count > 0 ? shown[0].Id : Cancel;
        // Closing the sheet answers Cancel only when Cancel is offered; otherwise it answers the
        // first response. InfoAsync, for example, answers "ok" when dismissed.
        string close = shown.Any(row => row.Id == Cancel) ? Cancel : initial;
        // The default button is the suggested id, or else the first response.
        string main = suggested ?? initial;
        MessageSheet sheet = new(heading, body);
        foreach ((string id, string label) in shown)
        {
            Button button = sheet.Add(id, label);
            if (id == suggested) button.AddCssClass("suggested-action");
            if (id == destructive) button.AddCssClass("destructive-action");
        }
        return sheet.Show(parent, close, main, extra);
    }

    /// <summary>A message with a single OK</summary>
    public static Task InfoAsync(Widget parent, string heading, string body = "")
        => ChooseAsync(parent, heading, body, new[] { ("ok", "OK") });

    /// <summary>
    /// True only for "ok". When destructive, nothing is suggested, so the default falls to the
    /// first response, Cancel, and Enter does not confirm.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Widget parent, string heading, string body,
        string okLabel = "OK", bool destructive = false)
        => await ChooseAsync(parent, heading, body, new[] { (Cancel, "Cancel"), ("ok", okLabel) },
            suggested: destructive ? null : "ok", destructive: destructive ? "ok" : null) == "ok";

    /// <summary>True when no file has the name the save dialog's answer became (its extension added), or the reader chose Replace</summary>
    public static async Task<bool> ReplaceAddedAsync(Widget parent, string path)
        => !System.IO.File.Exists(path) || await ConfirmAsync(parent, $"Replace \"{System.IO.Path.GetFileName(path)}\"?",
            "A file with that name already exists. Replacing it overwrites its contents.", "Replace", destructive: true);

    /// <summary>A named file type, with its patterns</summary>
    public static FileFilter Filter(string name, params string[] patterns)
    {
        FileFilter filter = FileFilter.New();
        filter.SetName(name);
        foreach (string pattern in patterns) filter.AddPattern(pattern);
        return filter;
    }

    /// <summary>
    /// Both cases are listed, so upper-case names match wherever patterns are case-sensitive.
    /// </summary>
    public static FileFilter PdfFilter() => Filter("PDF documents", "*.pdf", "*.PDF");

    /// <summary>A native file dialog, modal and with its filters, optionally opening inside a folder</summary>
    private static FileDialog MakeFileDialog(string title, string? folder, params FileFilter[] filters)
    {
        FileDialog dialog = FileDialog.New();
        dialog.SetTitle(title);
        dialog.SetModal(true);
        // The first filter is the one shown at first. With no filters, the dialog keeps its own
        // default.
        if (filters.Length > 0)
        {
            Gio.ListStore store = Gio.ListStore.New(FileFilter.GetGType());
            foreach (FileFilter filter in filters) store.Append(filter);
            dialog.SetFilters(store);
            dialog.SetDefaultFilter(filters[0]);
        }
        // A folder that no longer exists is ignored, and the dialog opens where it chooses.
        if (folder is not null && System.IO.Directory.Exists(folder)) dialog.SetInitialFolder(FileHelper.NewForPath(folder));
        return dialog;
    }

    /// <summary>Ask for one or more PDF files (complete paths); an empty list when the person backs out</summary>
    public static Task<List<string>?> OpenPdfFilesAsync(Gtk.Window parent, string? folder)
        => OpenFilesAsync(parent, "Open PDF", folder, PdfFilter(), Filter("All files", "*"));

    /// <summary>Open either kind of document, PDF or picture, by name</summary>
    public static Task<List<string>?> OpenDocumentFilesAsync(Gtk.Window parent, string? folder = null)
    {
        // Each picture pattern is also given in upper case; a pattern such as "*.png" adds
        // "*.PNG".
        string[] pictures = PictureDocs.Patterns.SelectMany(p => new[] { p, p.ToUpperInvariant() }).ToArray();
        return OpenFilesAsync(parent, "Open", folder, Filter("PDFs and pictures",
            new[] { "*.pdf", "*.PDF" }.Concat(pictures).ToArray()), PdfFilter(), Filter("Pictures", pictures),
            Filter("All files", "*"));
    }

    /// <summary>Ask for one or more files (complete paths); an empty list when the person backs out</summary>
    public static async Task<List<string>?> OpenFilesAsync(Gtk.Window parent, string title,
        string? folder, params FileFilter[] filters)
    {
        FileDialog dialog = MakeFileDialog(title, folder, filters);
        try
        {
            // Dismissing the dialog raises GException, which is caught below and answered with an
            // empty list.
            ListModel? files = await dialog.OpenMultipleAsync(parent);
            List<string> paths = new();
            // Items without a local path are skipped, so the list can be shorter than the
            // selection.
            for (uint index = 0; files is not null && index < files.GetNItems(); index++)
                if (files.GetObject(index) is Gio.File file && file.GetPath() is { } path) paths.Add(path);
            return paths;
        }
        catch (GLib.GException) { return new List<string>(); }
    }

    /// <summary>Ask for a file to open; null when the person backs out</summary>
    public static async Task<string?> OpenFileAsync(Gtk.Window parent, string title,
        string? folder, params FileFilter[] filters)
    {
        FileDialog dialog = MakeFileDialog(title, folder, filters);
        // Dismissal raises GException, caught to give null. A chosen file with no local path also
        // gives null.
        try { return (await dialog.OpenAsync(parent))?.GetPath(); }
        catch (GLib.GException) { return null; }
    }

    /// <summary>Ask where to save, with its name filled in; null when the person backs out</summary>
    public static async Task<string?> SaveFileAsync(Gtk.Window parent, string title,
        string? folder, string name, params FileFilter[] filters)
    {
        FileDialog dialog = MakeFileDialog(title, folder, filters);
        dialog.SetInitialName(name);
        // As with opening, a target with no local path comes back as null.
        try { return (await dialog.SaveAsync(parent))?.GetPath(); }
        catch (GLib.GException) { return null; }
    }

    /// <summary>Ask for a folder; null when the person backs out</summary>
    public static async Task<string?> SelectFolderAsync(Gtk.Window parent, string title,
        string? folder = null)
    {
        FileDialog dialog = MakeFileDialog(title, folder);
        try { return (await dialog.SelectFolderAsync(parent))?.GetPath(); }
        catch (GLib.GException) { return null; }
    }

    /// <summary>A word to type, the consequence named again on the button that acts</summary>
    public static async Task<bool> ConfirmTypedAsync(Widget parent, string heading, string body,
        string word, string okLabel, string fieldLabel)
    {
        Entry entry = Gtk.Entry.New();
        entry.SetPlaceholderText(word);
        A11y.Label(entry, fieldLabel, fieldLabel);
        MessageSheet sheet = new(heading, body);
        sheet.Add(Cancel, "Cancel");
        Button ok = sheet.Add("ok", okLabel);
        ok.AddCssClass("destructive-action");
        ok.SetSensitive(false);
        // The button enables only when the trimmed text equals the word exactly, case included.
        entry.OnChanged += (_, _) => ok.SetSensitive(entry.GetText().Trim() == word);
        // Both the close answer and the default button are Cancel, so neither closing nor Enter
        // can confirm.
        Task<string> shown = sheet.Show(parent, Cancel, Cancel, SheetField(entry));
        entry.GrabFocus();
        // The text is tested again at answer time as well as the button's answer.
        return await shown == "ok" && entry.GetText().Trim() == word;
    }

    /// <summary>The one field a sheet carries, in the sheet's own inset</summary>
    private static Widget SheetField(Widget field)
    {
        Box box = Box.New(Orientation.Vertical, 0);
        box.AddCssClass(FormStyle.Sheet.CssClass);
        box.Append(field);
        return box;
    }

    /// <summary>Ask for one line of text; null when the person backs out</summary>
    public static async Task<string?> AskTextAsync(Widget parent, string heading,
        string body, string initial, string okLabel = "OK", Widget? extra = null)
    {
        Entry entry = Gtk.Entry.New();
        entry.SetText(initial);
        // Enter in the field activates the sheet's default widget.
        entry.SetActivatesDefault(true);
        entry.SetHalign(Align.Start);
        A11y.Label(entry, heading, body);
        Box content = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        content.Append(SheetField(entry));
        if (extra is not null) content.Append(extra);
        Task<bool> shown = FormSheet.AskAsync(parent, heading, body, content, okLabel);
        entry.GrabFocus();
        // The text is returned untrimmed, even when empty.
        return await shown ? entry.GetText() : null;
    }
}

/// <summary>A message with its own row of buttons, shown as a sheet (GTK)</summary>
internal sealed class MessageSheet
{
    private const int Chars = 56;
    private const int MinWidth = 300;
    private readonly string _heading;
    private readonly string _body;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly TaskCompletionSource<string> _reply = new();
    private readonly List<(string Id, Button Button)> _buttons = new();

    public MessageSheet(string heading, string body)
    {
        _heading = heading;
        _body = body;
    }

    /// <summary>A button that answers with its id and closes the sheet</summary>
    public Button Add(string id, string label)
    {
        Button button = Button.NewWithLabel(label);
        button.OnClicked += (_, _) =>
        {
            // Ignores a click that reaches a button while it is insensitive.
            if (!button.GetSensitive()) return;
            // The first answer wins. The close that ForceClose triggers later tries to answer
            // `close` and is ignored.
            _reply.TrySetResult(id);
            _dialog.ForceClose();
        };
        _buttons.Add((id, button));
        return button;
    }

    /// <summary>Present the sheet; closing it answers <paramref name="close"/>, <paramref name="main"/> is the default button</summary>
    public Task<string> Show(Widget parent, string close, string main, Widget? extra)
    {
        FormStyle style = FormStyle.Sheet;
        // With an empty heading, the body becomes the title and no lead line is shown.
        string title = _heading.Length > 0 ? _heading : _body;
        string lead = _heading.Length > 0 ? _body : "";
        Box text = Box.New(Orientation.Vertical, style.CaptionSpacing);
        text.SetSizeRequest(MinWidth, -1);
        Label titleLabel = FormGrid.Title(title);
        titleLabel.SetMaxWidthChars(Chars);
        titleLabel.SetWrapMode(Pango.WrapMode.WordChar);
        text.Append(titleLabel);
        if (lead.Length > 0)
        {
            Label leadLabel = FormGrid.Lead(lead, Chars);
            leadLabel.SetWrapMode(Pango.WrapMode.WordChar);
            text.Append(leadLabel);
        }
        List<Widget> parts = new() { text };
        if (extra is not null) parts.Add(extra);
        parts.Add(FormGrid.ButtonRow(style, System.Array.Empty<Widget>(),
            _buttons.Select(entry => (Widget)entry.Button).ToArray()));
        // Closing without a button (Escape or the close control) answers `close`.
        _dialog.OnClosed += (_, _) => _reply.TrySetResult(close);
        _dialog.SetTitle(title);
        _dialog.AddCssClass(style.CssClass);
        _dialog.SetChild(FormGrid.SheetContent(parts.ToArray()));
        _dialog.SetFollowsContentSize(true);
        // When no id matches, FirstOrDefault gives the default tuple, whose Button is null, and no
        // default widget is set.
        Button? initial = _buttons.FirstOrDefault(entry => entry.Id == main).Button;
        if (initial is not null) _dialog.SetDefaultWidget(initial);
        A11y.Present(_dialog, parent);
        initial?.GrabFocus();
        return _reply.Task;
    }
}

/// <summary>The app's icon on the running system theme (GTK)</summary>
internal static class AppIcon
{
    private static bool _done;

    /// <summary>
    /// Make the app's icon available to dialogs: the theme's own when it has
    /// one, else the one shipped in the program's icons folder.
    /// </summary>
    public static void Ensure()
    {
        if (_done) return;
        Gdk.Display? display = Gdk.Display.GetDefault();
        if (display is null) return;
        // Set only after a display exists. A call made before there is one leaves _done false and
        // tries again later.
        _done = true;
        IconTheme theme = IconTheme.GetForDisplay(display);
        // The theme's own icon wins. The bundled folder is added only when its icon file is
        // present.
        if (theme.HasIcon("com.eldenor.Allelin")) return;
        string folder = System.IO.Path.Combine(AppContext.BaseDirectory, "icons");
        if (System.IO.File.Exists(System.IO.Path.Combine(folder, "com.eldenor.Allelin.png"))) theme.AddSearchPath(folder);
    }
}

/// <summary>About (GTK)</summary>
internal static class AboutApp
{
    /// <summary>Show About: the informational sheet, the app icon at the head of it</summary>
    public static void Show(Gtk.Window owner)
    {
        // Run first so the icon name below can resolve to the bundled copy.
        AppIcon.Ensure();
        Adw.AboutDialog dialog = Adw.AboutDialog.New();
        dialog.SetApplicationName(Edition.DisplayName);
        dialog.SetApplicationIcon("com.eldenor.Allelin");
        dialog.SetVersion(Updater.VersionLabel(Updater.CurrentVersion));
        dialog.SetComments(Edition.EditionName);
        dialog.SetDeveloperName("Example Software");
        dialog.SetWebsite("https://www.pdf-editor.example/");
        dialog.SetCopyright("© 2026 Example Software");
        dialog.SetLicenseType(Gtk.License.Custom);
        dialog.SetLicense("See LICENSE.txt and THIRD-PARTY-NOTICES.txt in /usr/share/doc/allelin. Renders PDFs with pdf.js (Apache-2.0) and writes them with pdf-lib (MIT).");
        dialog.Present(owner);
    }
}
