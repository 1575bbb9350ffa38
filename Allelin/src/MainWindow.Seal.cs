/*
 * Reacts to UI setting changes by working out which right-column sections were detached or docked
 * and sliding them accordingly, and drives the page's scale ruler through scripts. It also runs
 * the seal feature. SealSetAsync checks the document, asks the sheet for a preset and choices,
 * resolves the preset and an optional signing identity, then hands off to sealing the open file, a
 * copy or the picked set. The copy and set paths both go through SealRunAsync, which runs one
 * batch script in the page. Every path re-checks _closed after each await and guards against
 * overlapping signing through _signing, which SyncSealActions also reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Adw;
using Gdk;
using GLib;
using Gtk;
using Soup;
using GtkWindow = Gtk.Window;


namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// The page's ruler open state as last reported through OnRulerMessage; SyncRulerActions shows
    /// it as the menu check.
    /// </summary>
    private bool _rulerShown;

    /// <summary>
    /// Compares the detached flags remembered from the last call with the current settings to find
    /// what changed, stores the new flags, refreshes layout, then decides which sections slide and
    /// whether the whole column slides.
    /// </summary>
    private void OnUiSettingsChanged()
    {
        if (_closed)
        {
            return;
        }
        // These transition flags must be computed before the remembered fields are overwritten
        // below; e.g. list docked last time (_listWasDetached false) and detached now gives
        // listGoneOut true.
        var listGoneOut = !_listWasDetached && AppSettings.ListDetached;
        var inspectorCameBack = _propertiesWasDetached && !AppSettings.PropertiesDetached;
        var listCameBack = _listWasDetached && !AppSettings.ListDetached;
        var layersCameBack = _layersWasDetached && !AppSettings.LayersDetached;
        // Uses the old flags, so it means the column held a shown inspector or list before this
        // change; && binds tighter than ||.
        var wentFalsePropertiesOrList = _inspectorOn && !_propertiesWasDetached || _listOn && !_listWasDetached;
        // Only after the transitions above are read, since they need the previous values.
        _propertiesWasDetached = AppSettings.PropertiesDetached;
        _listWasDetached = AppSettings.ListDetached;
        _layersWasDetached = AppSettings.LayersDetached;
        ApplyRowPitch();
        ThumbnailSizeChanged();
        SyncSections();
        UpdateDetachMenu();
        ApplyRightColumnOrder();
        var wanted = RightOpen;
        var propertiesOrList = ColumnHasInspector || ColumnHasList;
        // Individual sections animate only when the column is already open and stays open; opening
        // or closing the column itself is handled by SlideSide further down.
        if (wanted && _columnShown)
        {
            // The column had neither inspector nor list and now has one: any running slides are
            // dropped, visibility is set directly and the layers pane slides in.
            if (!wentFalsePropertiesOrList && propertiesOrList)
            {
                foreach (var slide in new Widget[] { _inspector, _markupsPanel })
                {
                    // Remove hands back the running slide so it can be cancelled, so it stops
                    // animating a section whose visibility is set directly just below.
                    if (_slides.Remove(slide, out var running))
                    {
                        running.cancel();
                    }
                }

                if (_slides.Remove(LayersSection, out var layersRunning))
                {
                    layersRunning.cancel();
                }
                _inspector.SetVisible(_inspectorOn);
                _markupsPanel.SetVisible(_listOn);
                LayersSection.SetVisible(_layersOn);
                SlidePanel(_layersPaned, true, null);
            }
            else if (wentFalsePropertiesOrList && !propertiesOrList && ColumnHasLayers)
            {
                SlidePanel(_layersPaned, false, null);
            }
            else if (propertiesOrList && !PairArriving)
            {
                // A section that returns beside the other one is hidden first so that its slide
                // starts from hidden.
                if (inspectorCameBack && ColumnHasInspector && ColumnHasList)
                {
                    _inspector.SetVisible(false);
                    SlidePanel(_inspector, true, null);
                }

                if (listCameBack && ColumnHasList && ColumnHasInspector)
                {
                    _markupsPanel.SetVisible(false);
                    SlidePanel(_markupsPanel, true, null);
                }
            }

            // A returning layers section slides in only when the layers pane has no slide of its
            // own running.
            if (layersCameBack && ColumnHasLayers && propertiesOrList && !_slides.ContainsKey(_layersPaned))
            {
                LayersSection.SetVisible(false);
                SlidePanel(LayersSection, true, null);
            }
        }

        // A section with a running slide is left to that slide; the others get their visibility
        // straight from the toggles.
        if (!_slides.ContainsKey(_inspector))
        {
            _inspector.SetVisible(_inspectorOn);
        }

        if (!_slides.ContainsKey(_markupsPanel))
        {
            _markupsPanel.SetVisible(_listOn);
        }

        SyncColumnStack();
        // A section going detached behind the user's back shuts the column through the slide, not
        // through a silent hide.
        if (wanted != _columnShown)
        {
            // Opens or closes the whole right column by sliding it.
            SlideSide(PanelSide.Right, wanted);
        }
        else if (!ColumnSliding)
        {
            // With the column neither changing nor sliding, the divider can be placed right away.
            PlaceInspectorDivider();
        }

        // Stored after the comparison above so the next call compares against this state.
        _columnShown = wanted;
        // Runs after the column state is settled, so the list's callbacks see the final layout.
        if (listCameBack && ColumnHasList)
        {
            ListCameBack();
        }

        if (listGoneOut)
        {
            ListWentOut();
        }

        // Toolbar, action states and pins are refreshed last because they read everything set
        // above.
        UpdateToolbar();
        SyncActionStates();
        UpdatePins();
    }

    // --- ruler ---------------------

    private void BuildRulerActions()
    {
        Toggle("scale-ruler", ToggleScaleRuler, "<Control><Alt>r");
        Toggle("ruler-constrain", ToggleRulerConstrain, "<Control><Alt><Shift>r");
        // Unsubscribed when the window closes, so setting changes stop reaching a closed window.
        AppSettings.RulerChanged += OnRulerSettings;
        Closed += () => AppSettings.RulerChanged -= OnRulerSettings;
    }

    private void ToggleScaleRuler()
    {
        // Without a loaded page there is no ruler to toggle.
        if (!_loaded) return;
        // The `window.allelin.ruler &&` guard makes the script do nothing when the page has no
        // ruler.
        RunScriptAsync("window.allelin.ruler && window.allelin.ruler.toggle()");
    }

    /// <summary>Ctrl+Alt+Shift+R.</summary>
    private void ToggleRulerConstrain()
    {
        if (!_loaded) return;
        RunScriptAsync("window.allelin.ruler && window.allelin.ruler.constrain()");
    }

    /// <summary>The page's ruler state: the menu check follows it, and the message is remembered.</summary>
    private void OnRulerMessage(JsonElement m)
    {
        // The bool overload updates the check; Remember keeps the full message.
        OnRulerMessage(ScaleRuler.ParseOn(m));
        ScaleRuler.Remember(m);
    }

    private void OnRulerMessage(bool on)
    {
        _rulerShown = on;
        SyncActionStates();
    }

    /// <summary>Restores the clean slate: the ruler closed and the current preferences sent to the page.</summary>
    private void ResetScaleRuler()
    {
        // Sets the state to closed locally without asking the page; preferences go out only when
        // the page can run scripts.
        OnRulerMessage(false);
        if (_pageReady) RunScriptAsync(ScaleRuler.CurrentPrefsScript());
    }

    /// <summary>
    /// A ruler setting change resends the preferences to a ready page and refreshes the menu
    /// checks, including the constrain check, which follows the setting rather than the page.
    /// </summary>
    private void OnRulerSettings()
    {
        if (_closed) return;
        if (_pageReady) RunScriptAsync(ScaleRuler.CurrentPrefsScript());
        SyncActionStates();
    }

    private void SyncRulerActions(Action<string, bool> enable, Action<string, bool> check)
    {
        enable("scale-ruler", _loaded);
        check("scale-ruler", _rulerShown);
        enable("ruler-constrain", _loaded);
        check("ruler-constrain", AppSettings.RulerConstrain);
    }

    // --- Seal ---


    private void BuildSealActions()
    {
        // The tasks are discarded, so the menu does not wait for the sheets they open.
        DocAction("seal-set", () => _ = SealSetAsync());
        DocAction("seal-presets", () => _ = SealPresetsAsync());
    }

    /// <summary>Menu entries for applying a preset and editing the presets, in a gated section of their own.</summary>
    private static Gio.Menu WithSeal(Gio.Menu document, bool pro)
    {
        // Both entries sit in one section whose availability AppendGated decides from the pro
        // flag.
        AppendGated(document, pro, Section(("Seal Set…", "seal-set", null), ("Seal Presets…", "seal-presets", null)));
        return document;
    }

    private void SyncSealActions(Action<string, bool> enable)
    {
        // Both seal actions share one gate: edition, a loaded and ready page, a file path, the
        // page count and no signing in progress.
        var ready = SealMenu.Enabled(Edition.IsPro, _pageReady && _loaded, _path is not null, PageTotal, _signing);
        enable("seal-set", ready);
        enable("seal-presets", ready);
    }

    /// <summary>Opens the editor over the saved presets. Cancel writes nothing, saving replaces them.</summary>
    private async Task SealPresetsAsync(string select = null)
    {
        // Quietly does nothing without pro or a ready, loaded page.
        if (!RequirePro() || !_pageReady || !_loaded)
        {
            return;
        }

        // The script returns null when the page has no seal object.
        var templates = await PageAsync("const s = window.allelin.seal; return s ? s.templates() : null;", new JsonObject());
        // The window can close while the page answers, so the result is dropped in that case.
        if (_closed)
        {
            return;
        }
        var presets = SealPreset.Load(AppSettings.SealPresetsJson);
        // The sheet gets two callbacks: one resolves a preset's statement on the page for preview,
        // one imports a seal picture.
        var saved = await SealPresetsSheet.AskAsync(
            Window,
            presets,
            templates.Ok ? SealPage.ParseTemplates(templates.Value) : [],
            select,
            preset => PreviewStatementAsync(preset),
            ChooseSealFileAsync);
        // Null means the user cancelled, so the saved presets stay as they were.
        if (saved is null || _closed)
        {
            return;
        }
        // Replaces the whole stored preset list with the edited one.
        AppSettings.SealPresetsJson = SealPreset.Save(saved);
        if (Program.Debug)
        {
            Console.Error.WriteLine($"[seal] presets saved: {saved.Count}");
        }
    }

    /// <summary>The statement the seal would print for this preset on the open document, as the page
    /// resolves it. Empty when the page cannot resolve it.</summary>
    private async Task<string> PreviewStatementAsync((string Text, SealPreset Preset) p)
    {
        // Without an open path the statement is resolved against the name "Sheet.pdf".
        var before = await PageAsync(
            "return window.allelin.seal.resolveStatement(text, fields);",
            SealPage.ResolveArgs(p.Text, p.Preset, Path.GetFileName(_path ?? "Sheet.pdf")));
        // A failed call, a non-string result or a null string all come back as "".
        return before.Ok && before.Value.ValueKind == JsonValueKind.String ? before.Value.GetString() ?? "" : "";
    }

    /// <summary>Fills the editor's stamp row from a picture: a PNG or JPEG through the main process, a
    /// PDF through the open page. The entry lands in the Tool Chest under the file's name, replacing a
    /// picture stamp of that name.</summary>
    private async Task<string> ChooseSealFileAsync(GtkWindow parent)
    {
        var path = await Dialogs.OpenFileAsync(
            parent,
            "Choose the seal as a PNG, JPEG or PDF picture. It joins the Tool Chest as a picture stamp.",
            Stamps.PictureFolder(AppSettings.StampPictureFolder),
            Dialogs.Filter("Pictures and PDFs", SealText.PicturePatterns));
        if (path is null)
        {
            return null;
        }
        // Remembers the folder for the next picture dialog; a path with no directory part stores
        // "".
        AppSettings.StampPictureFolder = Path.GetDirectoryName(path) ?? "";

        string image = null;
        double aspect = 1;
        // The extension test ignores case, so ".PDF" also takes the page route.
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            byte[] pdf;
            try
            {
                // Only read and permission errors are shown to the user; other exceptions
                // propagate to the caller.
                pdf = await File.ReadAllBytesAsync(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // TrimEnd turns "Choose File…" into "Choose File" for the dialog title.
                await Dialogs.InfoAsync(parent, "Choose File…".TrimEnd('…'), e.Message);
                return null;
            }
            // The PDF goes to the page as base64, and the page turns it into a picture and its
            // aspect.
            var taken = await PageAsync(
                "return await window.allelin.seal.pictureFromPdf(b64);",
                new JsonObject { ["b64"] = Convert.ToBase64String(pdf) });
            if (taken.Ok)
            {
                (image, aspect) = SealPage.ParsePicture(taken.Value);
            }
            // Covers both a failed page call and a result that parsed to no image.
            if (image is null)
            {
                await Dialogs.InfoAsync(parent, "Choose File…".TrimEnd('…'), SealText.PdfUnreadable(Path.GetFileName(path)));
                return null;
            }
        }
        else if (LoadStampPicture(path) is { } picture
            && Stamps.Picture(picture.Item1, picture.Item2, picture.Item3, false, 230) is {} stamp)
        {
            image = "data:image/png;base64," + Convert.ToBase64String(stamp.ToPng());
            aspect = stamp.Aspect;
        }
        else
        {
            await Dialogs.InfoAsync(parent, "Choose File…".TrimEnd('…'), "That picture couldn't be opened.");
            return null;
        }

        var entry = SealPreset.PictureEntry(path, image, aspect);
        var name = SealText.ImportedName(path);
        // Keeps entries that don't parse, have another name, or aren't picture stamps; e.g. a text
        // stamp named like the file stays, while a picture stamp of that name is dropped and
        // replaced by the new entry.
        var entries = AppSettings.ToolChestEntries
            .Where(e => ToolPreset.Parse(e) is not { } p || p.Name != name || !Stamps.IsPicture(p))
            .ToList();
        entries.Add(entry);
        AppSettings.SetToolChestEntries(entries);
        // The sheet receives the imported entry's name.
        return name;
    }

    /// <summary>The menu item's run: the preset to use and what the sheet asked for, or no preset for the
    /// editor. Refuses, with the reason, when the open document is not one this copy can seal.</summary>
    private async Task SealSetAsync()
    {
        // _signing stops a second run from starting while a signature is in progress.
        if (!RequirePro() || !_pageReady || !_loaded || _path is null || _docUrl is null || _signing)
        {
            return;
        }
        var presets = SealPreset.Load(AppSettings.SealPresetsJson);
        // With no presets, the user may open the editor, but no seal is applied in either case.
        if (presets.Count == 0)
        {
            if (await Dialogs.ConfirmAsync(
                Window,
                "No seal presets yet",
                "A preset holds the seal and signature pictures, the licensee, the statement and the certificate. Make one first.",
                "Seal Presets…",
                destructive: false))
            {
                await SealPresetsAsync();
            }
            return;
        }

        var certificates = DigitalSign.Identities(SignSheet.OpenedFiles);
        var choice = await SealSetSheet.AskAsync(
            Window,
            presets,
            AppSettings.SealSetChoices,
            Path.GetFileName(_path),
            _setFolder is not null ? _setFiles.Count : 0,
            certificates.Select(i => i.Name).ToList());
        if (choice is null || _closed)
        {
            return;
        }
        // Opens the editor with the chosen preset selected instead of sealing.
        if (choice.EditPresets)
        {
            await SealPresetsAsync(choice.Preset.Name);
            return;
        }

        var preset = choice.Preset;
        var choices = choice.Choices;
        // Choices are stored before the preset is resolved, so they persist even when resolving
        // fails.
        AppSettings.SealSetChoices = choices;
        JsonObject resolved;
        try
        {
            // Resolving against the Tool Chest entries can fail with SealUnresolved, whose message
            // is shown and ends the run.
            resolved = preset.Resolve(AppSettings.ToolChestEntries);
        }
        catch (SealUnresolved e)
        {
            await Dialogs.InfoAsync(Window, SealText.CantSealTitle(preset.Name), e.Message);
            return;
        }
        SigningIdentity identity = null;
        if (choices.Sign)
        {
            // The identity is matched by name to the preset's certificate; no match stops the run
            // before anything is sealed.
            identity = certificates.FirstOrDefault(i => i.Name == preset.Certificate);
            if (identity is null)
            {
                await Dialogs.InfoAsync(
                    Window,
                    SealText.CantSignTitle(preset.Certificate),
                    "That certificate is not in your certificate store. Choose another in Seal Presets…, or seal without signing.");
                return;
            }
            // Null here means the identity could not be made ready or was cancelled, so nothing is
            // sealed.
            identity = await SignSheet.ResolveAsync(Window, identity);
            if (identity is null || _closed)
            {
                return;
            }
        }

        var sheets = new SealSheets(choices.SheetsMode, choices.SheetsText, choices.SkipCovers);
        // Set takes precedence over Copies, and the open document is sealed only when neither is
        // chosen.
        if (choices.Set)
        {
            await SealSetFilesAsync(preset, resolved, sheets, identity, choices);
            return;
        }

        if (choices.Copies)
        {
            await SealCopyAsync(preset, resolved, sheets, identity, choices);
            return;
        }

        await SealOpenAsync(preset, resolved, sheets, identity, choices);
    }

    /// <summary>Seals the open file in place; with a certificate, signs it, then reopens it from disk.</summary>
    private async Task SealOpenAsync(
        SealPreset preset,
        JsonObject resolved,
        SealSheets sheets,
        SigningIdentity identity,
        SealSetChoices choices)
    {
        // The URL is captured once so the same value is handed to SetSigner and cleared in the
        // finally block.
        var url = _docUrl;
        if (url is null)
        {
            return;
        }
        var file = Path.GetFileName(_path ?? "");
        if (identity is not null)
        {
            // Checked before the sheets are drawn: an open document that cannot be signed must leave
            // it exactly as it was, not sealed and unsigned.
            var capability = DigitalSign.Parse(
                (await PageAsync("return window.allelin.digitalSignatures.canSign();", new JsonObject())).Value);
            if (_closed)
            {
                return;
            }
            if (!DigitalSignPage.Ok(capability))
            {
                await Dialogs.InfoAsync(
                    Window,
                    SealText.CantSignDocTitle(file),
                    DigitalSignPage.Reason(capability, "The document isn't ready.") + "\n\nNothing was sealed.");
                return;
            }
        }

        // Draws the seals on the open document's sheets in the page; nothing is saved at this
        // step.
        var applied = await PageAsync("return await window.allelin.seal.apply(spec);", SealPage.ApplyArgs(resolved, sheets));
        if (_closed)
        {
            return;
        }
        if (!applied.Ok)
        {
            await Dialogs.InfoAsync(Window, SealText.CouldntSealTitle(file), applied.Error);
            return;
        }
        // Gives the number of markups placed and the list of changed sheets.
        var (sealed_, changed) = SealPage.ParseApply(applied.Value);
        if (Program.Debug)
        {
            Console.Error.WriteLine($"[seal] applied {sealed_} markups on {changed.Count} sheets");
        }
        // No sheet changed, so there is nothing to report as sealed and nothing to sign.
        if (changed.Count == 0)
        {
            await Dialogs.InfoAsync(Window, "No sheets to seal", SealText.NoSheetsBody(file));
            return;
        }
        Telemetry.Capture("seal_set_applied", new Dictionary<string, object>
        {
            ["scope"] = "document",
            ["sheets"] = changed.Count,
            ["signed"] = identity is not null,
            ["verification"] = choices.Verification,
        });
        // The verification page is appended before signing, and a failure here returns before any
        // signature.
        if (choices.Verification)
        {
            var appended = await PageAsync("return await window.allelin.seal.appendVerification(info);",
                SealPage.VerificationArgs(preset.VerificationInfo(identity?.Name), file, changed),
                PageToolsPage.Timeout);
            if (_closed)
            {
                return;
            }
            if (!appended.Ok)
            {
                await Dialogs.InfoAsync(
                    Window,
                    "Sealed, but couldn't add the verification page",
                    appended.Error + "\n\nThe seals are on the sheets; nothing was signed.");
                return;
            }
        }
        if (identity is null)
        {
            await Dialogs.InfoAsync(Window, SealText.SealedTitle(changed.Count, file), SealText.SealedBody(changed));
            return;
        }

        // While _signing is set, SyncSealActions disables the seal actions.
        _signing = true;
        SyncActionStates();
        (bool Ok, string Error) signed;
        try
        {
            // Registers the signer for one document; the set run passes one per file instead.
            SetSigner(url, identity, 1);
            signed = DigitalSignPage.ParseSign(await PageAsync(
                "return await window.allelin.digitalSignatures.sign(options);",
                new JsonObject { ["options"] = preset.SignOptions(identity.Name, null) },
                DigitalSignPage.SignTimeout));
        }
        finally
        {
            // Clears the signer and the flag even if the page call throws.
            DocumentScheme.SetSigner(url, null);
            _signing = false;
            if (!_closed)
            {
                SyncActionStates();
            }
        }
        if (_closed)
        {
            return;
        }
        // On failure the seals stay in the page unsaved and the file on disk keeps its old
        // content.
        if (!signed.Ok)
        {
            await Dialogs.InfoAsync(
                Window,
                SealText.SealedNotSignedTitle(file),
                signed.Error + "\n\nThe seals are on the sheets and not yet saved; the file on disk has not been changed.");
            return;
        }
        Console.Error.WriteLine("[seal] signed " + file + " as " + identity.Name);
        if (_path is null)
        {
            return;
        }
        // Marks the document clean and remembers its state before reopening it from disk, so the
        // view shows the signed file.
        _dirty = false;
        RememberFileState();
        OpenDocument(_path, true, false, true);
        await Dialogs.InfoAsync(
            Window,
            SealText.SealedSignedTitle(file),
            SealText.SealedSignedBody(changed.Count, changed, identity.Name, choices.Verification));
    }

    /// <summary>Seals a copy of the open file under a name the user picks, with its verification page
    /// beside it when asked for. The open document is not changed.</summary>
    private async Task SealCopyAsync(
        SealPreset preset,
        JsonObject resolved,
        SealSheets sheets,
        SigningIdentity identity,
        SealSetChoices choices)
    {
        var path = _path;
        if (path is null)
        {
            return;
        }
        var output = await Dialogs.SaveFileAsync(
            Window,
            "Where to write the sealed copy. The open document is not changed.",
            Path.GetDirectoryName(path),
            SealText.CopyName(path),
            Dialogs.PdfFilter());
        if (output is null || _closed)
        {
            return;
        }

        var urls = new List<string>();
        // The output path is registered as a document URL that the batch run receives for this
        // file; every URL registered here is unregistered after the run.
        var sealUrl = DocumentScheme.Register(output);
        urls.Add(sealUrl);
        // The single file entry pairs the open file with the URL of its sealed copy.
        var files = new List<JsonObject> { SealPage.CopyFile(FileArg(new SetFile(path, Path.GetFileName(path), Path.GetDirectoryName(path) ?? "")), sealUrl) };
        string verificationUrl = null;
        if (choices.Verification)
        {
            // The verification copy is placed in the output's folder, named from the output file.
            verificationUrl = DocumentScheme.Register(Path.Combine(Path.GetDirectoryName(output) ?? "", SealText.VerificationCopyName(output)));
            urls.Add(verificationUrl);
        }
        await SealRunAsync(preset, resolved, sheets, identity, files, verificationUrl, $"“{Path.GetFileName(output)}”", choices);
        foreach (var url in urls)
        {
            DocumentScheme.Unregister(url);
        }
    }

    /// <summary>Seals every file of the picked set in place as one set run; the verification page goes
    /// in the set's folder.</summary>
    private async Task SealSetFilesAsync(
        SealPreset preset,
        JsonObject resolved,
        SealSheets sheets,
        SigningIdentity identity,
        SealSetChoices choices)
    {
        // Returns silently when no set is picked or it holds no files.
        if (_setFolder is null || _setFiles.Count == 0)
        {
            return;
        }
        var files = _setFiles.Select(FileArg).ToList();
        // The verification page goes in the set folder, named from that folder.
        var verificationUrl = choices.Verification
            ? DocumentScheme.Register(Path.Combine(_setFolder, SealText.VerificationCopyName(_setFolder)))
            : null;
        try
        {
            await SealRunAsync(preset, resolved, sheets, identity, files, verificationUrl, SealText.TheSet(files.Count), choices);
        }
        finally
        {
            // Unregistered in finally so the URL is released even if the run throws.
            if (verificationUrl is not null)
            {
                DocumentScheme.Unregister(verificationUrl);
            }
        }
    }

    /// <summary>Runs the seal over the given files as one set operation, signing each when a certificate
    /// was chosen, and reports how the run ended.</summary>
    private async Task SealRunAsync(
        SealPreset preset,
        JsonObject resolved,
        SealSheets sheets,
        SigningIdentity identity,
        IReadOnlyList<JsonObject> files,
        string verificationUrl,
        string where,
        SealSetChoices choices)
    {
        // The open document's URL is the signing target; with no document open the run does not
        // start.
        var signUrl = _docUrl;
        if (signUrl is null)
        {
            return;
        }
        var signOptions = identity is not null ? preset.SignOptions(identity.Name, signUrl) : null;
        var args = SealPage.SetArgs(resolved, sheets, signOptions, verificationUrl, preset.VerificationInfo(identity?.Name));
        SetRun run;
        try
        {
            if (identity is not null)
            {
                // One signature per file plus one for the verification page; e.g. three files with
                // verification register a count of 4.
                var session = SetSigner(signUrl, identity, files.Count + (verificationUrl is not null ? 1 : 0));
                if (session is not null)
                {
                    try
                    {
                        // Batch authorization runs off the UI thread; a SignFailure is shown and
                        // ends the run, and the finally block still clears the signer.
                        await Task.Run(() => session.AuthorizeBatch());
                    }
                    catch (SignFailure e)
                    {
                        await Dialogs.InfoAsync(Window, SealText.CantSignTitle(identity.Name), e.Message);
                        return;
                    }
                    if (_closed)
                    {
                        return;
                    }
                }
            }
            // The script seals every file, saving only changed ones, then builds the verification
            // page only if asked and no file was cancelled; a verification error becomes an {
            // error } value instead of failing the run.
            run = await RunSetOpAsync(
                SetOp.Seal,
                "const results = JSON.parse(await window.allelin.batch.runAll(files, 'seal', args.op, { save: 'changed' }));\n"
                + "let verification = null;\n"
                + "if (args.verification && !results.some(function (r) { return r.cancelled; })) {\n"
                + "  try { verification = await window.allelin.batch.sealVerification(Object.assign({}, args.verification, { results: results })); }\n"
                + "  catch (e) { verification = { error: String(e && e.message || e) }; }\n"
                + "}\n"
                + "return JSON.stringify({ results: results, verification: verification });",
                files,
                args);
        }
        finally
        {
            DocumentScheme.SetSigner(signUrl, null);
        }
        // A null run or a failure that ReportSetFailureAsync has already shown ends here with no
        // report.
        if (run is null || await ReportSetFailureAsync(SetOp.Seal, run))
        {
            return;
        }
        Telemetry.Capture("seal_set_applied", new Dictionary<string, object>
        {
            ["scope"] = "set",
            ["files"] = run.Results.Count(r => r.Ok),
            ["signed"] = identity is not null,
            ["verification"] = choices.Verification,
        });
        await AfterSetRunAsync(run);
        // The report combines the per-file results with the verification outcome carried in Extra.
        var (title, body) = SealPage.SetReport(run.Results, run.Extra, identity?.Name, where);
        await ShowSetReportAsync(title, body);
    }

    /// <summary>Searches cover the picked set only when one is picked, holds files and the list shows it.</summary>
    private SearchScope SearchScopeNow
        => _setFolder is not null && _setFiles.Count > 0 && _listScope == ListScope.Set
            ? SearchScope.Set
            : SearchScope.File;
}
