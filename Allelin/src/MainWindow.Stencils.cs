using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    string _stencilName;   // Name on the markup's packet; null when unnamed
    byte[] _stencilThumb;  // The markup's packet thumbnail as a PNG, or null
    string _stencilNote;   // A stencil state note for the band; null when none
    UiTimer _stencilNoteTimer;

    internal string StencilName => _stencilName;

    internal byte[] StencilThumb => _stencilThumb;

    /// A stencil choice from the page: keeps the recent list, passes a changed
    /// hand-drawn flag on to the other open windows, and keeps the chosen name
    /// and thumbnail.
    void OnStencilMessage(Stencils.Chosen chosen)
    {
        if (chosen == null || _closed) return;
        AppSettings.SetRecentStencils(chosen.Recent);
        // Only a hand flag that is given and differs is saved and sent; other windows get it only
        // once their pages are ready.
        if (chosen.Hand is { } hand && hand != AppSettings.StencilsHandDrawn)
        {
            AppSettings.SetStencilsHandDrawn(hand);
            foreach (var w in OpenWindows().Where(w => w != this && w._pageReady))
                w.RunScriptAsync(Stencils.SetHandScript(hand));
        }
        _stencilName = chosen.Name;
        _stencilThumb = Stencils.ThumbBytes(chosen.Thumb);
        UpdateOptions();
        ToolPalette.Mirror(this);
    }

    /// A state note on the status band for a moment; its timer clears it.
    void ShowStencilNote(string text)
    {
        if (_closed || string.IsNullOrWhiteSpace(text)) return;
        _stencilNote = text;
        // Created once and stopped on close; each later note restarts it, so a note stays the full
        // NoteTime after the latest one.
        if (_stencilNoteTimer == null)
        {
            _stencilNoteTimer = new UiTimer(Stencils.NoteTime, () => { _stencilNote = null; if (!_closed) UpdateStatusBar(); });
            Closed += () => _stencilNoteTimer.Stop();
        }
        _stencilNoteTimer.Stop();
        _stencilNoteTimer.Start();
        UpdateStatusBar();
    }

    /// The state note while it's up, else the usual band text.
    string StencilNoteOr(string usual) => string.IsNullOrEmpty(_stencilNote) ? usual : _stencilNote;

    /// The full push: the recent stencils, the hand-drawn flag and the library.
    void PushStencils()
    {
        if (!_pageReady) return;
        RunScriptAsync(Stencils.SetRecentScript(AppSettings.RecentStencils));
        RunScriptAsync(Stencils.SetHandScript(AppSettings.StencilsHandDrawn));
        // Clearing the last-sent copy makes the call below send the library even when it hasn't
        // changed.
        _stencilMineSent = "";
        PushStencilsMine();
    }

    /// The library, sent only when it differs from what the page last received.
    void PushStencilsMine()
    {
        if (!_pageReady || _closed) return;
        string json = Stencils.MineJson(AppSettings.ToolChestEntries);
        // Unchanged library JSON isn't sent again.
        if (json == _stencilMineSent) return;
        _stencilMineSent = json;
        RunScriptAsync(Stencils.SetMineScript(json));
    }

    /// The stencil actions, both behind the Tool Chest command gate.
    void BuildStencilActions()
    {
        DocAction("choose-stencil", Gated(Command.ToolChest, ShowStencilPicker));
        DocAction("save-stencil", Gated(Command.ToolChest, () => SaveSelectionAsStencilAsync()));
    }

    /// Activates the stencil tool and opens its picker; beeps when the page
    /// isn't ready or the edition lacks the tool.
    internal void ShowStencilPicker()
    {
        if (!_pageReady || _closed || !EditionRules.ToolAllowed("stencil", Edition.IsPro)) { Window.GetDisplay().Beep(); return; }
        OpenStencilPickerAsync();
    }

    async Task OpenStencilPickerAsync()
    {
        // The tool is activated only if it isn't already current.
        if (_tool != "stencil") await ActivateToolAsync("stencil", false);
        // The window may have closed during the await.
        if (_closed) return;
        // Does nothing when the page lacks the stencil picker.
        await RunScriptAsync("if (window.allelin && window.allelin.stencils) window.allelin.stencils.showPicker(); 0");
        FocusDrawing();
    }

    /// A stencil pack from the picker: an export the page made, saved where the person says; or
    /// an import asked for, read from the file they pick (the page parses it) and added to the
    /// Tool Chest under the pack's name, leaving out stencils already there.
    async Task OnStencilPackAsync(Stencils.Pack pack)
    {
        if (pack is null || _closed) return;
        Gtk.FileFilter[] filters = [Dialogs.Filter("Stencil packs", "*.allelin-tools.json", "*.json"), Dialogs.Filter("All files", "*")];
        string folder = _path != null ? System.IO.Path.GetDirectoryName(_path) : null;
        try
        {
            if (pack.Action == "export")
            {
                var target = await Dialogs.SaveFileAsync(Window, "Export Stencil Pack", folder, pack.File, filters);
                if (target == null || _closed) return;
                await System.IO.File.WriteAllTextAsync(target, pack.Text);
                ShowStencilNote(Stencils.Exported(pack.Count, System.IO.Path.GetFileName(target)));
                return;
            }
            var file = await Dialogs.OpenFileAsync(Window, "Import Stencil Pack", folder, filters);
            if (file == null || _closed) return;
            var text = await System.IO.File.ReadAllTextAsync(file);
            var (error, name, entries) = Stencils.ParseReadPack(await ScriptStringAsync(Stencils.ReadPackExpression(text)));
            if (_closed) return;
            if (error != null) { await Dialogs.InfoAsync(Window, "Import Stencil Pack", error); return; }
            // Each stencil joins the pack's set unless it names one.
            var named = entries.Select(e => JsonNode.Parse(e) is JsonObject o && !o.ContainsKey("set") && name.Length > 0
                ? new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))) { ["set"] = name }.ToJsonString() : e);
            var fresh = Stencils.FreshEntries(AppSettings.ToolChestEntries, named);
            AppSettings.AddToolChestEntries(fresh);
            PushStencilsMine();
            ShowStencilNote(Stencils.Imported(fresh.Count, name));
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            if (!_closed) await Dialogs.InfoAsync(Window, pack.Action == "export" ? "Export Stencil Pack" : "Import Stencil Pack", e.Message);
        }
    }
}
