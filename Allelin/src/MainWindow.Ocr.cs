#nullable enable

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using GLib;
using Gio;
using Gtk;
using GObject;
using GtkWindow = Gtk.Window;
using WebKit;
using AW = Adw.Window;

namespace Allelin;

// Copying and pasting markups, and recognizing text on the sheets.
//
// The OCR part owns the whole user path: the Recognize Text command, the sheets it reads, the
// progress sheet with its Cancel button, the telemetry around a finished run, the sidecar file
// written beside the document, and the text layer written into the PDF when asked for one.
internal sealed partial class MainWindow
{
    private bool _ocrRunning, _ocrOverlay, _ocrAutoHooked;

    // A text field in the page takes the command before the markups do.
    private async System.Threading.Tasks.Task CopySelectionAsync(bool cut)
    {
        // A text field in the page that takes the command handles it, and the markups are left
        // alone.
        if (EditPageText(cut ? "Cut" : "Copy")) return;
        string clip = await ClipboardCallAsync(cut ? MarkupClipboard.CutScript : MarkupClipboard.CopyScript);
        // An empty clip means nothing was copied, so the clipboard keeps what it had.
        if (clip.Length == 0)
        {
            Window.ErrorBell();
            return;
        }
        Window.GetClipboard().SetText(clip);
        SheetClipboard.MarkupsCopied();
    }

    // A snapshot goes on the clipboard as its text and, when there is one, its picture.
    private void OnSnapshotCopied(SnapshotCopy copy)
    {
        if (copy.Failed)
        {
            Window.ErrorBell();
            ShowToolDefaultsNote("The snapshot couldn't be made. Try a smaller area.");
            return;
        }
        // A snapshot with no text puts nothing on the clipboard, even when it has a picture.
        if (copy.Clip.Length == 0) return;
        var text = Gdk.ContentProvider.NewForBytes("text/plain;charset=utf-8",
            GLib.Bytes.New(System.Text.Encoding.UTF8.GetBytes(copy.Clip)));
        var content = copy.Png is { } png
            ? Union(text, Gdk.ContentProvider.NewForBytes("image/png", GLib.Bytes.New(png)))
            : text;
        Window.GetClipboard().SetContent(content);
        SheetClipboard.MarkupsCopied();
    }

    // The union takes over one reference of each part, so each part is referenced for it first.
    private static Gdk.ContentProvider Union(params Gdk.ContentProvider[] parts)
    {
        // The wrappers in parts keep and later release their own references. Without this extra
        // one, the union would be left holding a part that has already been freed.
        nint[] handles = parts.Select(p =>
        {
            nint handle = p.Handle.DangerousGetHandle();
            GObject.Internal.Object.Ref(handle);
            return handle;
        }).ToArray();
        // Passing true hands the union's own reference to the returned wrapper.
        return Gdk.ContentProvider.NewFromPointer(
            Gdk.Internal.ContentProvider.NewUnion(handles, (nuint)handles.Length), true);
    }

    private async System.Threading.Tasks.Task PasteAsync(PasteAt at = PasteAt.Pointer)
    {
        // A paste from the context menu always goes to the markups, never to a page text field.
        if (at != PasteAt.Context)
        {
            if (EditPageText(at == PasteAt.InPlace ? "PasteAsPlainText" : "Paste")) return;
        }
        if (!_loaded || !Allowed(Command.Paste)) return;

        string? text;
        // A clipboard that can't be read is treated like one holding no markups: a bell and
        // nothing pasted.
        try
        {
            text = await Window.GetClipboard().ReadTextAsync();
        }
        catch (GLib.GException)
        {
            text = null;
        }
        if (!MarkupClipboard.IsMarkups(text))
        {
            Window.ErrorBell();
            return;
        }
        var result = MarkupClipboard.ReadResult(await ClipboardCallAsync(MarkupClipboard.PasteScript(text!, at)));
        // The bell and the note are independent, so a failed paste still shows its note.
        if (!result.Ok) Window.ErrorBell();
        if (MarkupClipboard.Note(result) is { } note) ShowToolDefaultsNote(note);
    }

    private async System.Threading.Tasks.Task PasteOnSheetsAsync()
    {
        // With no sheets there is nothing to offer, so the scope sheet isn't shown.
        if (!_loaded || PageTotal == 0 || !Allowed(Command.PasteOnSheets)) return;

        string? text;
        try
        {
            text = await Window.GetClipboard().ReadTextAsync();
        }
        catch (GLib.GException)
        {
            text = null;
        }
        if (!MarkupClipboard.IsMarkups(text))
        {
            Window.ErrorBell();
            return;
        }
        SheetScopeModel scope = PageToolScope(false, true, null, null, null);
        var answer = await PasteOnSheetsSheet.AskAsync(Window, scope);
        // The window may have closed while the sheet was open.
        if (answer == null || _closed) return;

        var result = MarkupClipboard.ReadResult(await ClipboardCallAsync(
            MarkupClipboard.PasteOnSheetsScript(text!, scope.Indexes(answer.Scope))));
        if (!result.Ok) Window.ErrorBell();
        if (MarkupClipboard.OnSheetsNote(result) is { } note) ShowToolDefaultsNote(note);
    }

    /// <summary>
    /// For example, letter K with Shift and Alt gives "&lt;Shift&gt;&lt;Alt&gt;K". A zero letter
    /// means the tool has no accelerator.
    /// </summary>
    private static string? Accel(ToolInfo t) =>
        t.Letter != 0 ? (t.Shift ? "<Shift>" : "") + (t.Alt ? "<Alt>" : "") + t.Letter : null;

    private static IOcrEngine OcrEngineNow() => TesseractOcrEngine.FindOrStub(null);

    private void BuildOcrActions()
    {
        Action("recognize-text", () => { _ = RecognizeTextAsync(); }, []);
        Toggle("show-recognized-text", () =>
        {
            _ocrOverlay = !_ocrOverlay;
            if (_pageReady) RunScriptAsync(OcrScripts.ShowOverlay(_ocrOverlay));
        }, []);
    }

    private static Gio.Menu WithOcr(Gio.Menu document, bool pro)
    {
        AppendGated(document, pro, new[]
        {
            Section(new (string, string, string?)[] { ("Recognize Text (OCR)…", "recognize-text", null) }),
        });
        return document;
    }

    private void SyncOcrActions(Action<string, bool> enable, Action<string, bool> check)
    {
        // The command stays off while a run is going, so a second run can't start over the first.
        enable("recognize-text", Edition.IsPro && _pageReady && _loaded && _path != null &&
                                 PageTotal > 0 && !_ocrRunning);
        enable("show-recognized-text", _pageReady && _loaded);
        check("show-recognized-text", _ocrOverlay);
    }

    // A press while a run is going is ignored. The Pro edition must be set up and the document
    // shown before there is anything to read.
    private async System.Threading.Tasks.Task RecognizeTextAsync()
    {
        if (!RequirePro() || !_pageReady || !_loaded || _path == null || _ocrRunning) return;

        var engine = OcrEngineNow();

        // Find what the run would read before asking, so the dialog can show the count.
        OcrCandidates untexted = OcrCandidates.Empty;
        // Without an engine, no probe is made and the count stays zero. The dialog is given the
        // engine so it can say what is wrong.
        if (engine.Unavailable == null)
        {
            var probe = await PageAsync("if (!window.allelin.ocr) throw new Error('This version of the drawing view has no OCR.'); return await window.allelin.ocr.candidates(s, i)",
                                        OcrScripts.CandidatesArgs(OcrScope.Untexted, null));
            if (_closed) return;
            if (!probe.Ok)
            {
                ReportFailureMessage("ocr", probe.Error);
                await Dialogs.InfoAsync(Window, "Couldn't read the sheets", probe.Error);
                return;
            }
            untexted = OcrCandidates.Parse(probe.Value);
        }

        // Captured before the dialog, so the Current scope reads the sheet shown when the command
        // was given, even if the page turns while the dialog is open.
        var shown = _pageIndex;
        string current = _model.LabelFor(shown);

        var choice = await OcrDialog.AskAsync(Window, current, PageTotal,
                                              untexted.Pages.Count, engine);
        if (choice == null || _closed) return;

        IReadOnlyList<OcrCandidate> pages = untexted.Pages;
        if (choice.Scope != OcrScope.Untexted)
        {
            var custom = await PageAsync("if (!window.allelin.ocr) throw new Error('This version of the drawing view has no OCR.'); return await window.allelin.ocr.candidates(s, i)",
                                         OcrScripts.CandidatesArgs(
                                             choice.Scope,
                                             choice.Scope == OcrScope.Current ? shown : null));
            // A listing that fails gives an empty list, which the run reports as no sheets to
            // read.
            pages = custom.Ok ? OcrCandidates.Parse(custom.Value).Pages
                              : System.Array.Empty<OcrCandidate>();
        }

        await RunOcrAsync(engine, pages, choice.Embed, region: false, quiet: false, keep: choice.Keep);
    }

    // Runs OCR on `pages` and, when asked, writes the layer back and saves.
    private async System.Threading.Tasks.Task RunOcrAsync(IOcrEngine engine,
        IReadOnlyList<OcrCandidate> pages, bool embed, bool region, bool quiet, bool keep = true)
    {
        // This is checked before the running flag, so an empty request shows its note even while
        // another run is going.
        if (pages.Count == 0)
        {
            if (!quiet) await Dialogs.InfoAsync(Window, "No sheets to read", "Every sheet already has text of its own.");
            return;
        }
        if (_path == null || _ocrRunning || _closed) return;

        // Set before the first await, so a second press or a background request returns early.
        _ocrRunning = true;
        SyncActionStates();
        // The address the document is served from while the run reads it.
        var url = DocumentScheme.Register(_path);

        // Every call into the page during the run may take up to five minutes.
        var run = new OcrRun((body, args) => PageAsync(body, args, System.TimeSpan.FromMinutes(5)),
                             engine, url, PageTotal)
        {
            Log = line =>
            {
                if (Program.Debug) Console.Error.WriteLine("[ocr] " + line);
            },
            Keep = keep,
        };

        // A quiet run never gets a progress sheet.
        OcrProgressSheet? progress = quiet ? null : new OcrProgressSheet(run.Cancel);

        OcrReport report;
        try
        {
            if (progress != null) run.Progress = progress.Update;
            var work = run.RunAsync(pages, region);
            // Present the sheet only when the run outlives a quarter of a second, so a short one
            // never flashes a modal over the drawing at all.
            await System.Threading.Tasks.Task.WhenAny(work, System.Threading.Tasks.Task.Delay(250));
            // The sheet is presented only when the run is still going and the window is open.
            if (!work.IsCompleted && !_closed) progress?.Present(Window);
            report = await work;
        }
        finally
        {
            // This runs even when the run throws, so the address is withdrawn and the command
            // becomes available again.
            progress?.Close();
            DocumentScheme.Unregister(url);
            _ocrRunning = false;
            if (!_closed) SyncActionStates();
        }

        if (_closed) return;

        // When a save is needed, nothing is stored: no sidecar, no layer, no telemetry.
        if (report.NeedsSave)
        {
            if (!quiet)
            {
                await Dialogs.InfoAsync(Window, "Save the document first", "The sheets were changed (moved, turned, cropped or replaced) since the file was saved. Save it, then recognize the text.");
            }
            return;
        }

        // The sidecar is written beside the drawing whatever is decided about the layer below.
        await StoreOcrSidecarAsync();

        bool wrote = false;
        // A cancelled run embeds nothing, though its sidecar has already been written.
        if (embed && !report.Cancelled && report.Pages.Count > 0)
        {
            var rebuilt = await PageAsync("return await window.allelin.ocr.embed(p)",
                          new JsonObject { ["p"] = new JsonArray(report.Pages
                              .Select(i => (JsonNode)i!).ToArray()) },
                          System.TimeSpan.FromMinutes(5));
            if (_closed) return;
            if (!rebuilt.Ok)
            {
                if (!quiet) ReportFailureMessage("ocr", rebuilt.Error);
                await Dialogs.InfoAsync(Window, "Couldn't write the text layer", rebuilt.Error);
                return;
            }
            // wrote is true only when the save succeeds, and the summary and telemetry go by it.
            wrote = await SaveAsync(false);
        }

        // Quiet runs send no telemetry and show no summary.
        if (quiet || _closed) return;

        Telemetry.Capture("ocr_completed", OcrText.CompletedProperties(report, wrote));

        if (report.Failed is { Length: > 0 } broke) ReportFailureMessage("ocr", broke);

        var (title, body) = OcrText.Summary(report, wrote);
        await Dialogs.InfoAsync(Window, title, body);
    }

    // Writes the recognized text the page hands back into the sidecar beside the drawing.
    private async System.Threading.Tasks.Task StoreOcrSidecarAsync()
    {
        if (!_pageReady || _path == null || _closed) return;

        var path = _path;
        var read = await PageAsync("return window.allelin.ocr ? window.allelin.ocr.sidecar(n) : ''",
                                   new JsonObject { ["n"] = System.IO.Path.GetFileName(path) });
        // A failed read leaves any existing sidecar as it was.
        if (!read.Ok) return;

        var text = Ocr.Text(read.Value);
        // Empty text writes nothing, so an earlier sidecar is kept.
        if (text is { Length: > 0 } && !OcrSidecar.Write(path, text))
            Console.Error.WriteLine("[ocr] could not write " + OcrSidecar.PathFor(path));
    }

    // Hands the page the sidecar saved beside the document, when there is one.
    private string OcrPreloadScript() =>
        OcrScripts.Preload(_path != null ? OcrSidecar.Read(_path) : null);

    // Keeps the page in step with the automatic setting and the edition, and hooks both changes
    // the first time through.
    private void PushOcrAuto()
    {
        // The handlers are hooked once per window. They unhook themselves on the first change
        // after the window closes.
        if (!_ocrAutoHooked)
        {
            _ocrAutoHooked = true;
            AppSettings.OcrAutomaticChanged += OnOcrAutomaticChanged;
            Edition.Changed += OnOcrAutomaticChanged;
        }
        // Automatic recognition is switched on in the page only on Pro, whatever the setting says.
        if (_pageReady && !_closed) RunScriptAsync(OcrScripts.SetAuto(Edition.IsPro && AppSettings.OcrAutomatic));
        if (_pageReady && !_closed && _ocrOverlay)
            RunScriptAsync(OcrScripts.ShowOverlay(true));
    }

    private void OnOcrAutomaticChanged()
    {
        if (_closed)
        {
            AppSettings.OcrAutomaticChanged -= OnOcrAutomaticChanged;
            Edition.Changed -= OnOcrAutomaticChanged;
            return;
        }
        PushOcrAuto();
    }

    // Quiet recognition of the sheets the page asks for, on Pro with the automatic setting on.
    private async void OnOcrWanted(OcrWanted wanted)
    {
        if (!Edition.IsPro || !AppSettings.OcrAutomatic ||
            _ocrRunning || wanted.Pages.Count == 0 || _path == null) return;

        var engine = OcrEngineNow();
        // A background request with no engine is dropped without a word.
        if (engine.Unavailable != null) return;

        var listed = await PageAsync("if (!window.allelin.ocr) throw new Error('This version of the drawing view has no OCR.'); return await window.allelin.ocr.candidates(s, i)",
                                     OcrScripts.CandidatesArgs(OcrScope.All, null));
        if (!listed.Ok || _closed) return;

        // Only the sheets the page still wants are read.
        var picked = wanted.Pick(OcrCandidates.Parse(listed.Value));
        // When every wanted sheet has been dropped by the pick, nothing runs.
        if (picked.Count == 0) return;

        if (Program.Debug)
            Console.Error.WriteLine(
                $"[ocr] reading {picked.Count} title block{(picked.Count == 1 ? "" : "s")} for sheet numbers");

        // No layer is embedded and no progress sheet is shown for a background run.
        await RunOcrAsync(engine, picked, false, region: true, quiet: true, keep: true);
    }
}
