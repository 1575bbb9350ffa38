/*
 * Holds the main window's dialog forms and two async guards. Each form object owns its dialog's
 * widgets and state, and its signal handlers re-derive previews, row visibility and button
 * sensitivity whenever a field changes. Photo edits and set searches go to the page through
 * PageAsync as a script plus a JSON argument object. The search and the second-pane loader compare
 * a run or load token after each await, so work that has been overtaken leaves shared state alone.
 * The stamp form switches between a decoded picture and a PDF stamp, and the makingPdf and
 * fillingPages flags keep its loads from re-entering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;

namespace Allelin {
    internal sealed partial class MainWindow {
        /// <summary>The resubmittal form: once its sheet is confirmed, the settings it holds.</summary>
        private sealed partial class ResubmittalForm {
            /// <summary>
            /// A cancelled sheet yields null, and no field is read.
            /// </summary>
            internal async Task<ResubmittalSettings> AskAsync() {
                if (!await Sheet.AskAsync(Owner.Window, new Gtk.Widget[] { Form.Grid })) return null;
                Gtk.TextBuffer buffer = Comments.GetBuffer();
                // The bounds cover the whole comments buffer, so all of its text is read; the
                // false argument leaves out hidden characters.
                buffer.GetBounds(out TextIter start, out TextIter end);
                return ResubmittalSettings.FromForm(
                    Project.GetText(), Submission.GetText(), Date.GetText(), Firm.GetText(),
                    (int)Sens.GetSelected(), (int)Dpi.GetSelected(), buffer.GetText(start, end, false),
                    Reviewer, Xlsx.GetActive());
            }
        }

        /// <summary>
        /// Searches every file of the open set: the text indexes are read off the main thread,
        /// the page does the matching, and a run that was superseded or a window that closed
        /// meanwhile leaves the results alone.
        /// </summary>
        async Task<int> SearchSetAsync(int run, string query, SearchOptions options) {
            // Checked before any work, so a search queued behind a newer one, or one with no open
            // set, does nothing.
            if (_closed || run != _searchRun || _setFolder == null) return 0;
            string folder = _setFolder;
            // The folder, file list and key are copied here on the main thread, so the background
            // task does not read the window's fields while they may change.
            List<SetFile> files = _setFiles.ToList();
            string openKey = OpenKey;
            // The URLs are built on the main thread and only looked up by path inside Task.Run;
            // ToDictionary throws if two files share a path under SetPaths.Comparer.
            Dictionary<string, string> urls = files.ToDictionary(f => f.Path, f => DocUrl(f.Path), SetPaths.Comparer);
            (JsonArray entries, Dictionary<string, string> indexes, int cached) = await Task.Run(() => TextIndexCache.Files(files, folder, openKey, f => urls[f.Path], _searchIndexes, null, null));
            // The window may close, or a newer search may start, while the indexes are read.
            if (_closed || run != _searchRun) return 0;
            if (Program.Debug && cached > 0) {
                Console.Error.WriteLine($"[search] {cached} text indexes read from disk (cached)");
            }
            PageCallResult result = await PageAsync("return await window.allelin.searchSet(files, q, o, openKey)", SearchScripts.SetArgs(entries, query, options, openKey, _searchMode), SetBatch.Timeout);
            // Indexes read by this run go into the shared cache once the page call returns, even
            // when a newer run has taken over the results.
            foreach (var (key, value) in indexes) _searchIndexes.Note(key, value);
            if (_closed) return 0;
            // Only the current run clears the running flag and shows results; a failed page call
            // passes its error to Finish.
            if (run == _searchRun) {
                _setSearchRunning = false;
                _search.Finish(result.Ok ? null : result.Error);
                ShowSearchResults();
            }
            // The result is always 0; results reach the window through _search and
            // ShowSearchResults.
            return 0;
        }

        /// <summary>The fields of the sequence dialog, its preview, and its answer.</summary>
        private sealed class SequenceForm {
            public Gtk.Entry name;
            public Gtk.Entry prefix;
            public Gtk.Entry start;
            public Gtk.Entry step;
            public Gtk.Entry padding;
            public Gtk.DropDown format;
            public Gtk.DropDown kind;
            public Gtk.CheckButton keep;
            public Gtk.Label preview;
            /// <summary>
            /// Completed once, by whichever of Respond or OnClosed comes first.
            /// </summary>
            public TaskCompletionSource<string> reply;
            public Adw.Dialog dialog;

            internal SequenceRequest Request() =>
                new SequenceRequest(name.GetText(), prefix.GetText(), Number(start), Number(step), Number(padding), (int)format.GetSelected(), (int)kind.GetSelected(), keep.GetActive());

            /// <summary>
            /// Surrounding spaces and a leading sign are accepted, so " 12 " gives 12 and "-3"
            /// gives -3; an empty field, "1.5" or "abc" gives 0.
            /// </summary>
            static int Number(Gtk.Entry field) => int.TryParse(field.GetText().Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

            /// <summary>
            /// Runs on every field edit and dropdown change, rebuilding the request from the
            /// current fields each time.
            /// </summary>
            internal void Update() {
                SequenceDef def = Request().Def;
                preview.SetLabel(Sequences.Preview(def, def.Start, 3));
            }

            internal void OnFieldChanged(Gtk.Editable sender, EventArgs args) => Update();

            /// <summary>
            /// The notify signal fires for every property, and only a change of "selected" changes
            /// the preview.
            /// </summary>
            internal void OnDropDownNotify(GObject.Object sender, GObject.Object.NotifySignalArgs e) {
                if (e.Pspec.GetName() == "selected") Update();
            }

            /// <summary>
            /// Closing the dialog any way answers "cancel"; after Respond this call finds the reply
            /// already set and does nothing.
            /// </summary>
            internal void OnClosed(Adw.Dialog sender, EventArgs args) => reply.TrySetResult("cancel");

            /// <summary>
            /// The reply is set before Close, so the closed handler that follows cannot replace it
            /// with "cancel".
            /// </summary>
            internal void Respond(string response) {
                reply.TrySetResult(response);
                dialog.Close();
            }

            internal void OnCancel(Gtk.Button sender, EventArgs args) => Respond("cancel");

            internal void OnStart(Gtk.Button sender, EventArgs args) => Respond("start");
        }

        /// <summary>The choices of the review sheet, or null when it was cancelled.</summary>
        async Task<int[]> AskReviewAsync(ReviewSheet sheet, Gtk.Box box, List<Gtk.DropDown> drops) {
            // The selected indexes come back in the order of drops.
            return await sheet.AskAsync(Window, new Gtk.Widget[] { box }) ? drops.Select(d => (int)d.GetSelected()).ToArray() : null;
        }

        /// <summary>The buttons that add photos to one item.</summary>
        private sealed class PhotoListActions {
            public MainWindow owner;
            public string id;

            /// <summary>
            /// The returned tasks are not awaited, so the click handler returns at once.
            /// </summary>
            internal void OnAddFromFiles(Gtk.Button sender, EventArgs args) => owner.AddPhotosFromFilesAsync(id);

            internal void OnPaste(Gtk.Button sender, EventArgs args) => owner.PastePhotoAsync(id);
        }

        /// <summary>One photo's row: open it, caption it, move it, or take it away.</summary>
        private sealed class PhotoRowActions {
            /// <summary>
            /// Position of the photo in the item's list when this row was built; the page calls use
            /// it to address the photo.
            /// </summary>
            public int index;
            public PhotoRow photo;
            public Gtk.Entry caption;
            /// <summary>
            /// The caption last sent, so an unchanged caption is not sent again.
            /// </summary>
            public string shown;
            public PhotoListActions list;

            internal void OnOpen(Gtk.Button sender, EventArgs args) => list.owner.OpenPhotoAsync(list.id, index, photo.Ref);

            /// <summary>
            /// Both Enter and focus loss call this; after Enter the focus loss finds the text equal
            /// to shown and sends nothing.
            /// </summary>
            internal void CommitCaption() {
                string text = caption.GetText();
                if (text == shown) return;
                shown = text;
                list.owner.PageAsync("return window.allelin.photos.setCaption(id, index, text);", new JsonObject { ["id"] = list.id, ["index"] = index, ["text"] = text });
            }

            internal void OnCaptionActivate(Gtk.Entry sender, EventArgs args) => CommitCaption();

            internal void OnCaptionLeave(Gtk.EventControllerFocus sender, EventArgs args) => CommitCaption();

            internal void MoveUp() {
                // Asks the page to move the photo from index to the slot above; the page carries
                // out the move.
                list.owner.PageAsync("return window.allelin.photos.move(id, from, to);", new JsonObject { ["id"] = list.id, ["from"] = index, ["to"] = index - 1 });
            }

            internal void MoveDown() {
                list.owner.PageAsync("return window.allelin.photos.move(id, from, to);", new JsonObject { ["id"] = list.id, ["from"] = index, ["to"] = index + 1 });
            }

            internal void Remove() {
                list.owner.PageAsync("return window.allelin.photos.remove(id, index);", new JsonObject { ["id"] = list.id, ["index"] = index });
            }
        }

        /// <summary>Whether a load of the second pane has been overtaken: the window closed,
        /// another load began, the pane was replaced, or the split was shut.</summary>
        bool SecondLoadStale(int token, WebKit.WebView pane2) {
            // Any one of the four conditions makes the load stale; ReferenceEquals checks that
            // pane2 is still the very view held in _web2.
            return _closed || token != _secondLoad || !ReferenceEquals(_web2, pane2) || !_split.IsOpen;
        }

        /// <summary>The stamp dialog: a text stamp, or a picture stamp made from a PNG, a JPEG or a page of a PDF.</summary>
        private sealed class StampForm {
            /// <summary>
            /// Bytes of the chosen PNG or JPEG; null once a PDF is chosen.
            /// </summary>
            public byte[] source;
            public int sourceWidth;
            public int sourceHeight;
            public Gtk.CheckButton transparent;
            public Gtk.Scale threshold;
            public Gtk.DropDown kind;
            public Gtk.Button create;
            public Gtk.Entry name;
            /// <summary>
            /// True while a PDF page is being made into a stamp; it blocks a second load and keeps
            /// Create insensitive.
            /// </summary>
            public bool makingPdf;
            public Stamps.PdfStamp pdf;
            public Gtk.Entry title;
            public List<Gtk.Widget> paperRow;
            public List<Gtk.Widget> noteRow;
            public List<Gtk.Widget> pageRow;
            public Gtk.Label thresholdValue;
            public Gtk.Picture preview;
            public List<Gtk.Widget> textRows;
            public List<Gtk.Widget> pictureRows;
            public Gtk.Button choose;
            public Gtk.DropDown pageList;
            public MainWindow owner;
            public string pdfPath;
            /// <summary>
            /// True while this code sets the page list itself, so OnPageSelected does not start a
            /// load in answer.
            /// </summary>
            public bool fillingPages;

            internal SignaturePicture Picture() {
                if (source != null) {
                    return Stamps.Picture(source, sourceWidth, sourceHeight, transparent.GetActive(), (int)threshold.GetValue());
                }
                return null;
            }

            /// <summary>
            /// Selection 1 is the picture stamp; any other selection is treated as a text stamp.
            /// </summary>
            internal bool IsPicture() => kind.GetSelected() == 1u;

            /// <summary>
            /// A picture stamp needs a name, no conversion in progress, and a PDF or a decodable
            /// picture; a text stamp needs only a non-blank title.
            /// </summary>
            internal void UpdateCreate() {
                create.SetSensitive(IsPicture()
                    ? name.GetText().Trim().Length > 0 && !makingPdf && (pdf != null || Picture() != null)
                    : title.GetText().Trim().Length > 0);
            }

            /// <summary>
            /// The paper row shows for a picture without a PDF, the note row for a PDF, and the
            /// page row only when that PDF has more than one page.
            /// </summary>
            internal void UpdatePdfRows() {
                foreach (Gtk.Widget w in paperRow) w.SetVisible(IsPicture() && pdf == null);
                foreach (Gtk.Widget w in noteRow) w.SetVisible(IsPicture() && pdf != null);
                foreach (Gtk.Widget w in pageRow) w.SetVisible(IsPicture() && pdf != null && pdf.PageCount > 1);
            }

            /// <summary>
            /// With a PDF loaded the preview already holds the PDF rendering, so only a picture
            /// source redraws it.
            /// </summary>
            internal void UpdatePicture() {
                threshold.SetSensitive(transparent.GetActive());
                thresholdValue.SetLabel(((int)threshold.GetValue()).ToString(CultureInfo.CurrentCulture));
                if (pdf == null) {
                    SignaturePicture picture = Picture();
                    preview.SetPaintable(picture != null ? SignatureDialog.Texture(picture, false) : null);
                }
                UpdateCreate();
            }

            internal void UpdateKind() {
                foreach (Gtk.Widget w in textRows) w.SetVisible(!IsPicture());
                foreach (Gtk.Widget w in pictureRows) w.SetVisible(IsPicture());
                UpdatePdfRows();
                (IsPicture() ? name : title).GrabFocus();
                UpdateCreate();
            }

            internal async Task LoadPdfAsync(string path, int page) {
                // A second request while one runs is dropped, not queued.
                if (makingPdf) return;
                makingPdf = true;
                choose.SetSensitive(false);
                pageList.SetSensitive(false);
                UpdateCreate();
                (Stamps.PdfStamp Stamp, string Error) made;
                try {
                    made = await owner.MakePdfStampAsync(path, page);
                } finally {
                    makingPdf = false;
                    choose.SetSensitive(true);
                    pageList.SetSensitive(true);
                }
                if (owner._closed) return;
                Stamps.PdfStamp stamp = made.Stamp;
                // The cast makes this a plain reference test, whatever equality operator the stamp
                // type may define.
                if ((object)stamp == null) {
                    owner.Window.GetDisplay().Beep();
                    Dialogs.InfoAsync(owner.Window, made.Error ?? "That PDF couldn't be made into a stamp.", "");
                    // A failed page change on the same file puts the list back on the page still
                    // shown, under fillingPages so that reset starts no new load.
                    if (pdfPath == path && pdf != null) {
                        fillingPages = true;
                        pageList.SetSelected((uint)pdf.Page);
                        fillingPages = false;
                    }
                    UpdateCreate();
                    return;
                }
                // Only a different file rebuilds the page list; a page change of the same file
                // keeps it.
                bool newFile = pdfPath != path;
                pdfPath = path;
                pdf = stamp;
                source = null;
                if (newFile) {
                    fillingPages = true;
                    pageList.SetModel(Gtk.StringList.New(Enumerable.Range(0, stamp.PageCount).Select(i => Stamps.PageTitle(i, stamp.PageCount)).ToArray()));
                    // The stored page is clamped into the list, so page 5 of a 3-page PDF selects
                    // index 2.
                    pageList.SetSelected((uint)Math.Clamp(stamp.Page, 0, stamp.PageCount - 1));
                    fillingPages = false;
                    // A name the user typed is kept; only an empty name takes the file's base
                    // name.
                    if (name.GetText().Trim().Length == 0) {
                        name.SetText(System.IO.Path.GetFileNameWithoutExtension(path));
                    }
                }
                Gdk.Texture texture = null;
                byte[] picture = stamp.Picture;
                if (picture != null) {
                    try {
                        // A rendering that fails to decode leaves the preview empty, while the
                        // stamp itself stays loaded.
                        texture = Gdk.Texture.NewForPixbuf(ThumbnailTextures.Decode(picture));
                    } catch (Exception e) when (e is GLib.GException || e is ArgumentException) {
                        texture = null;
                    }
                }
                preview.SetPaintable(texture);
                UpdatePdfRows();
                UpdateCreate();
            }

            internal void OnPageSelected(GObject.Object sender, GObject.Object.NotifySignalArgs e) {
                if (e.Pspec.GetName() == "selected" && !fillingPages && pdfPath != null) {
                    // The load is not awaited; if one is already running, LoadPdfAsync drops this
                    // one.
                    LoadPdfAsync(pdfPath, (int)pageList.GetSelected());
                }
            }

            internal void OnNameChanged(Gtk.Editable sender, EventArgs args) => UpdateCreate();

            internal void OnTitleChanged(Gtk.Editable sender, EventArgs args) => UpdateCreate();

            internal void OnTransparentToggled(Gtk.CheckButton sender, EventArgs args) => UpdatePicture();

            internal void OnThresholdChanged(Gtk.Range sender, EventArgs args) => UpdatePicture();

            internal void OnKindNotify(GObject.Object sender, GObject.Object.NotifySignalArgs e) {
                if (e.Pspec.GetName() == "selected") UpdateKind();
            }

            internal async void OnChoose(Gtk.Button sender, EventArgs args) {
                string path = await Dialogs.OpenFileAsync(owner.Window, "Choose your stamp as a PDF, or as a PNG or JPEG picture.", Stamps.PictureFolder(AppSettings.StampPictureFolder), new Gtk.FileFilter[] {
                    Dialogs.Filter("PDFs and pictures", new[] { "*.pdf", "*.PDF", "*.png", "*.PNG", "*.jpg", "*.jpeg", "*.JPG", "*.JPEG" }),
                    Dialogs.PdfFilter(),
                    Dialogs.Filter("Pictures", new[] { "*.png", "*.PNG", "*.jpg", "*.jpeg", "*.JPG", "*.JPEG" }),
                    Dialogs.Filter("All files", new[] { "*" }),
                });
                if (path == null || owner._closed) return;
                // GetDirectoryName returns null for a root path, and the folder is then stored as
                // empty.
                AppSettings.StampPictureFolder = System.IO.Path.GetDirectoryName(path) ?? "";
                // A PDF always opens at its first page.
                if (Stamps.IsPdfPath(path)) {
                    await LoadPdfAsync(path, 0);
                    return;
                }
                (byte[] Bytes, int Width, int Height)? loaded = LoadStampPicture(path);
                if (loaded is not { } picture) {
                    owner.Window.GetDisplay().Beep();
                    Dialogs.InfoAsync(owner.Window, "That picture couldn't be opened.", "");
                    return;
                }
                source = picture.Bytes;
                sourceWidth = picture.Width;
                sourceHeight = picture.Height;
                // Choosing a picture drops the PDF and its path, so later page selections start no
                // loads.
                pdf = null;
                pdfPath = null;
                if (name.GetText().Trim().Length == 0) {
                    name.SetText(System.IO.Path.GetFileNameWithoutExtension(path));
                }
                UpdatePdfRows();
                UpdatePicture();
            }
        }
    }
}
