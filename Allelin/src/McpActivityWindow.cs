using System;
using System.Collections.Generic;
using Adw;
using Gdk;
using Gtk;

namespace Allelin;

/// <summary>The AI assistants' request log, with everything they read.</summary>
///
/// <remarks>
/// <para>
/// The last requests are read from the log each time the window is shown.
/// Every Allelin window shows the same log in the same window.
/// </para>
/// </remarks>
internal sealed class McpActivityWindow
{
    public const string Title = "AI Assistant Activity";
    public const string EmptyText =
        "No requests yet. When an AI assistant reads your documents, each request is listed here.";
    public const string ListName = "AI assistant requests, newest first";

    private const string FailedClass = "rs-mcp-failed";
    private const string Css =
        ".rs-mcp-failed label { color: @rs_text_muted; }";

    /// <summary>
    /// There is one log and it is shared, so there is one window to show it,
    /// whichever window the assistant is being watched from.
    /// </summary>
    private static McpActivityWindow? _shared;

    /// <summary>
    /// The window is kept while the same log object is passed in; a different log object replaces
    /// it, even when both read the same file.
    /// </summary>
    public static void ShowShared(Gtk.Window owner, McpActivityLog log)
    {
        if (_shared is { } lost && !ReferenceEquals(lost._log, log))
        {
            // The bridge went away. Leaving its window behind would keep a
            // log nothing was writing to on screen, so close it and build a
            // fresh one for whichever session, if any, is running now.
            lost.Detach();
            lost._window.Destroy();
            _shared = null;
        }

        _shared ??= new McpActivityWindow(log);
        // Re-parented on every call, so the window stays above whichever Allelin window asked for it
        // last.
        _shared._window.SetTransientFor(owner);
        // Changes made while the window was hidden never started a reload, because the handler
        // checks visibility first, so the log is read again on every show.
        _shared.Reload();
        _shared._window.Present();
    }

    private static bool _cssAdded;

    private readonly McpActivityLog _log;
    private readonly Adw.Window _window = Adw.Window.New();
    private readonly ListBox _list = ListBox.New();
    private readonly Stack _stack = Stack.New();
    private readonly UiTimer _later;
    private readonly Action _changed;
    /// <summary>
    /// The most entries read per reload; older requests are not listed.
    /// </summary>
    private const int Shown = 500;

    private McpActivityWindow(McpActivityLog log)
    {
        _log = log;
        _window.SetTitle(Title);
        _window.SetDefaultSize(720, 440);
        _window.SetSizeRequest(420, 260);
        // Closing only hides the window, so the log subscription and this instance survive until a
        // different log replaces them.
        _window.SetHideOnClose(true);
        _window.AddCssClass(FormStyle.Sheet.CssClass);
        // The stylesheet is added once per process for every window. Without a default display the
        // flag stays false, and the next window built tries again.
        if (!_cssAdded && Gdk.Display.GetDefault() is { } screen)
        {
            _cssAdded = true;
            var provider = CssProvider.New();
            provider.LoadFromString(Css);
            StyleContext.AddProviderForDisplay(screen, provider, 601u);
        }

        _list.SetSelectionMode(SelectionMode.Single);
        FormTable.Style(_list, FormStyle.Sheet);

        // The description is each element's own accessible name, not the
        // heading: if the heading is the name, one list heading covers it
        // and the rows read as unnamed entries.
        A11y.Label(_list, ListName,
            "Time, client, tool and the documents each request touched");
        var scroll = ScrolledWindow.New();
        scroll.SetVexpand(true);
        scroll.SetChild(_list);

        var header = Box.New(Orientation.Horizontal, 12);
        header.SetMarginStart(12);
        header.SetMarginEnd(12);
        header.SetSizeRequest(-1, FormStyle.Sheet.TableRowHeight);
        header.AddCssClass("rs-dim");
        // the same cells as the rows, so the columns line up
        var headings = new[] { "Time", "Client", "Tool", "Touched" };
        for (var index = 0; index < headings.Length; index++)
        {
            header.Append(Cell(headings[index], index));
        }

        var table = Box.New(Orientation.Vertical, 0);
        table.Append(header);
        table.Append(Separator.New(Orientation.Horizontal));
        table.Append(scroll);

        var status = Adw.StatusPage.New();
        EmptyState.Style(status);
        status.SetTitle("No requests yet");
        status.SetDescription(EmptyText);
        status.SetIconName("dialog-information-symbolic");
        A11y.Label(status, "No requests yet", EmptyText);
        _stack.AddNamed(table, "list");
        _stack.AddNamed(status, "empty");
        _stack.SetTransitionType(StackTransitionType.None);

        // The window's own close button, not a second dialog button row: the
        // window is read-only.
        var bar = Adw.HeaderBar.New();
        var page = ToolbarView.New();
        page.AddTopBar(bar);
        page.SetContent(_stack);
        _window.SetContent(page);

        // Anything can write to the log: the bridge from any client, and any
        // Allelin window, whichever one owns this window right now.
        _later = new UiTimer(TimeSpan.FromMilliseconds(200), Reload, false);
        // Changed can be raised from any thread, so the handler only queues work on the GLib main
        // loop. The timer then runs the reload, rather than each write rebuilding the list.
        _changed = () => GLib.Functions.IdleAdd(200, () =>
        {
            if (_window.GetVisible())
            {
                _later.Start();
            }
            // Returning false removes the idle source after one run.
            return false;
        });
        _log.Changed += _changed;
        // A reload still pending when the window closes is dropped. Returning false lets the close
        // go ahead, which hides the window.
        _window.OnCloseRequest += (_, _) =>
        {
            _later.Stop();
            return false;
        };
    }

    /// <summary>
    /// Unsubscribing stops the log from reaching into a window that is about to be destroyed, and
    /// stops it keeping that window reachable.
    /// </summary>
    private void Detach()
    {
        _log.Changed -= _changed;
        _later.Stop();
    }

    /// <summary>
    /// Character widths of the first three columns. Any later column expands to fill the row, up to
    /// 60 characters; for example, column 1 is both 18 wide and at most 18.
    /// </summary>
    private static readonly int[] Widths = { 20, 18, 24 };

    private static Label Cell(string text, int column)
    {
        var label = Label.New(text);
        label.SetXalign(0);
        label.SetEllipsize(Pango.EllipsizeMode.End);
        label.SetValign(Align.Center);
        if (column < Widths.Length)
        {
            label.SetWidthChars(Widths[column]);
        }
        else
        {
            label.SetHexpand(true);
        }
        label.SetMaxWidthChars(column < Widths.Length ? Widths[column] : 60);
        return label;
    }

    public void Reload()
    {
        var entries = _log.Read(Shown);
        // Rows are rebuilt from scratch, so any selection is lost on each reload.
        _list.RemoveAll();
        foreach (var entry in entries)
        {
            var row = Box.New(Orientation.Horizontal, 12);
            row.SetMarginStart(12);
            row.SetMarginEnd(12);
            row.SetSizeRequest(-1, FormStyle.Sheet.TableRowHeight);
            // A failed request reads "name (message)", or "name (error)" when there is no message.
            var tool = entry.Tool + (entry.Ok
                ? "" : " (" + (string.IsNullOrEmpty(entry.Error) ? "error" : entry.Error) + ")");
            var cells = new[] { entry.TimeText(), entry.Client, tool, entry.TouchedText };
            for (var index = 0; index < cells.Length; index++)
            {
                row.Append(Cell(cells[index], index));
            }
            if (!entry.Ok)
            {
                row.AddCssClass(FailedClass);
            }
            row.SetTooltipText(entry.Description());
            // The request reads as cells to the eye; to a reader it is one
            // sentence.
            A11y.Label(row,
                $"{entry.TimeText()}, {entry.Client}, {tool}"
                + (entry.TouchedText.Length > 0 ? ", " + entry.TouchedText : ""),
                null);
            _list.Append(row);
        }
        // An empty read shows the status page instead of a bare header.
        _stack.SetVisibleChildName(entries.Count == 0 ? "empty" : "list");
    }
}
