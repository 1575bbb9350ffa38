using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GioActionGroup = Gio.ActionGroup;
using AdwActionRow = Adw.ActionRow;
using AdwAlertDialog = Adw.AlertDialog;
using AdwDialog = Adw.Dialog;
using AdwEntryRow = Adw.EntryRow;
using AdwNavigationPage = Adw.NavigationPage;
using AdwNavigationSplitView = Adw.NavigationSplitView;
using AdwPreferencesDialog = Adw.PreferencesDialog;
using AdwPreferencesGroup = Adw.PreferencesGroup;
using AdwPreferencesPage = Adw.PreferencesPage;
using AdwSwitchRow = Adw.SwitchRow;
using AdwToast = Adw.Toast;
using AdwToolbarView = Adw.ToolbarView;
using AdwWindow = Adw.Window;
using GioMenu = Gio.Menu;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>Keeps the options title measured: refits on page-size changes, remeasures once
    /// shown without a title column, and again when the font, DPI or theme changes.</summary>
    sealed class OptionsTitleWatch
    {
        public MainWindow Owner = null!;
        public Gtk.Settings Settings = null!;

        internal void OnPageNotify(GObject.Object sender, GObject.Object.NotifySignalArgs e)
        {
            if (e.Pspec.GetName() == "page-size")
            {
                Owner.QueueFitOptions();
            }
        }

        internal void OnShown(Gtk.Widget sender, EventArgs e)
        {
            if (Owner._options.TitleColumn == 0)
            {
                Owner.RemeasureOptionsTitle();
            }
        }

        internal void OnSettingsNotify(GObject.Object sender, GObject.Object.NotifySignalArgs e)
        {
            if (Owner._closed) return;
            if (e.Pspec.GetName() is "gtk-font-name" or "gtk-xft-dpi" or "gtk-theme-name")
            {
                Owner.RemeasureOptionsTitle();
            }
        }

        internal void Detach() => Settings.OnNotify -= OnSettingsNotify;
    }

    /// <summary>Calls the overlay-pages flow makes into the page, with each source file served once.</summary>
    sealed class OverlayPagesCalls
    {
        public Dictionary<string, string> Urls = null!;
        public MainWindow Owner = null!;

        internal string ServeOnce(string file)
        {
            if (!Urls.TryGetValue(file, out var url))
            {
                Urls[file] = url = Owner.ServeSource(file);
            }
            return url;
        }

        internal string RawLabel(int i) => Owner._model.RawLabelFor(i);

        internal string Title(int i) => Owner._model.TitleFor(i);

        internal Task<(int, string)> CountSheets(string file) => Owner.CountOverlaySheetsAsync(file, ServeOnce);

        internal Task<PageCallResult> Preview(JsonObject spec) =>
            Owner.PageAsync(OverlayPages.PreviewBody, OverlayPages.RunArgs(spec), OverlayPages.PreviewTimeout);

        internal Task<PageCallResult> SourceImage(JsonObject source) =>
            Owner.PageAsync(OverlayPages.SourceImageBody, OverlayPages.SourceImageArgs(source, 2400), OverlayPages.PreviewTimeout);

        internal void Release()
        {
            Owner.RunScriptAsync("if (window.allelin && window.allelin.overlayPages) { window.allelin.overlayPages.cancel(); window.allelin.overlayPages.release(); } 0");
        }
    }

    /// <summary>The batch-compare sheet: asks, then reads the form into settings (null when dismissed).</summary>
    sealed class BatchCompareForm
    {
        public ReviewSheet Sheet = null!;
        public MainWindow Owner = null!;
        public FormGrid Form = null!;
        public List<Gtk.DropDown> Drops = null!;
        public Gtk.CheckButton Cloud = null!;
        public Gtk.CheckButton Report = null!;

        internal async Task<BatchCompareSettings?> AskAsync()
        {
            return await Sheet.AskAsync(Owner.Window, new Gtk.Widget[] { Form.Grid })
                ? BatchCompareSettings.FromForm(Drops.Select(d => (int)d.GetSelected()).ToArray(), Cloud.GetActive(), Report.GetActive())
                : null;
        }
    }

    /// <summary>A colour dot that follows the compare colour chosen in a drop-down.</summary>
    sealed class CompareColourDot
    {
        public string? DotClass;
        public Gtk.Box Dot = null!;
        public Gtk.DropDown Drop = null!;

        internal void Update()
        {
            if (DotClass != null)
            {
                Dot.RemoveCssClass(DotClass);
            }
            int i = Math.Clamp((int)Drop.GetSelected(), 0, CompareDocs.Colours.Count - 1);
            int hot = Theme.Hot.ToList().FindIndex(c => c.Item2 == CompareDocs.Colours[i].Item2);
            DotClass = "rs-hot-" + Math.Max(0, hot).ToString(CultureInfo.InvariantCulture);
            Dot.AddCssClass(DotClass);
        }

        internal void OnDropNotify(GObject.Object sender, GObject.Object.NotifySignalArgs e)
        {
            if (e.Pspec.GetName() == "selected")
            {
                Update();
            }
        }
    }

    /// <summary>One panel sliding in or out of a paned: positions each step, lands the dividers, or backs out.</summary>
    sealed class PanelSlide
    {
        public bool Vertical;
        public Gtk.Paned Paned = null!;
        public bool FromStart;
        public MainWindow Owner = null!;
        public double From;
        public double To;
        public bool Show;
        public Gtk.Widget Shown = null!;
        public Gtk.Widget Panel = null!;
        public bool InColumn;
        public Action? Landed;
        public Action StopAnimation = null!;

        internal int Extent() => Vertical ? Paned.GetHeight() : Paned.GetWidth();

        internal int Position(double extent) =>
            FromStart ? (int)Math.Round(extent) : Extent() - (int)Math.Round(extent);

        internal void ShrinkMoving(bool on)
        {
            if (FromStart)
            {
                Paned.SetShrinkStartChild(on);
                return;
            }
            Paned.SetShrinkEndChild(on);
        }

        internal bool Reapply()
        {
            Owner.ApplyPanelSizes();
            return false;
        }

        internal void Step(double t)
        {
            Paned.SetPosition(Position(From + (To - From) * t));
        }

        internal void Land()
        {
            if (!Show)
            {
                Shown.SetVisible(false);
            }
            ShrinkMoving(false);
            Owner._slides.Remove(Panel);
            if (InColumn && !Owner.ColumnSliding)
            {
                Owner.RelaxColumnMinimums(false);
            }
            bool wasLayingOut = Owner._layingOut;
            Owner._layingOut = true;
            try
            {
                if (Show)
                {
                    Paned.SetPosition(Position(To));
                }
            }
            finally
            {
                Owner._layingOut = wasLayingOut;
            }
            if (Show && ReferenceEquals(Panel, Owner._layersPaned))
            {
                Owner.PlaceInspectorDivider();
            }
            if (!Show)
            {
                Landed?.Invoke();
            }
            if (Show && ReferenceEquals(Panel, Owner._rightPaned) && Owner._inspector.GetVisible() && Owner._markupsPanel.GetVisible())
            {
                Owner.PlaceInspectorDivider();
            }
            if (Show && ReferenceEquals(Panel, Owner._rightPaned))
            {
                Owner.PlaceLayersDivider();
            }
            if (Show && ReferenceEquals(Paned, Owner._layersPaned))
            {
                Owner.PlaceLayersDivider();
            }
        }

        internal void Abort()
        {
            StopAnimation();
            if (InColumn && !Owner.ColumnSliding)
            {
                Owner.RelaxColumnMinimums(false);
            }
        }
    }

    /// <summary>Passes tablet pressure to the page for the pen or an eraser tip, throttled to real changes.</summary>
    sealed class PenPressure
    {
        public MainWindow Owner = null!;
        public Gtk.GestureStylus Stylus = null!;
        public Stopwatch Clock = null!;
        public long SentAt;
        public double Sent;

        internal void Send()
        {
            if (Owner._closed || !Owner._pageReady || !AppSettings.PenPressure)
            {
                return;
            }
            var tool = Stylus.GetDeviceTool();
            bool eraser = tool != null && tool.GetToolType() == Gdk.DeviceToolType.Eraser;
            if (Owner._tool != "pen" && !eraser)
            {
                return;
            }
            double pressure = 0;
            if (!Stylus.GetAxis(Gdk.AxisUse.Pressure, out pressure) || !(pressure > 0))
            {
                return;
            }
            long now = Clock.ElapsedMilliseconds;
            if (now - SentAt < 25 && Math.Abs(pressure - Sent) < 0.05)
            {
                return;
            }
            Sent = pressure;
            SentAt = now;
            Owner.RunScriptAsync($"window.allelin.tabletPressure && window.allelin.tabletPressure({pressure.ToString("0.###", CultureInfo.InvariantCulture)}, {{ eraser: {(eraser ? "true" : "false")} }}); 0");
        }

        internal void OnDown(Gtk.GestureStylus sender, Gtk.GestureStylus.DownSignalArgs e) => Send();

        internal void OnMotion(Gtk.GestureStylus sender, Gtk.GestureStylus.MotionSignalArgs e) => Send();
    }

    /// <summary>The page choice when placing a PDF: scale matching is offered only where the page allows it.</summary>
    sealed class PlacePageChoice
    {
        public PlacePdf.Probe Probe = null!;
        public bool Metric;
        public Gtk.DropDown Pages = null!;
        public Gtk.CheckButton Check = null!;
        public Gtk.Label Note = null!;

        internal string Title(PlacePdf.PageInfo p, int i) => PlacePdf.PageTitle(i, p, Metric);

        internal void Update()
        {
            int page = (int)Pages.GetSelected();
            Check.SetSensitive(Probe.CanMatch(page));
            Check.SetActive(Probe.CanMatch(page));
            Note.SetLabel(PlacePdf.ScaleNote(Probe, page));
        }

        internal void OnPagesNotify(GObject.Object sender, GObject.Object.NotifySignalArgs e)
        {
            if (e.Pspec.GetName() == "selected")
            {
                Update();
            }
        }
    }

    /// <summary>The resubmittal sheet's form and the reviewer's PDF it reads comments from.</summary>
    sealed partial class ResubmittalForm
    {
        public FormGrid Form = null!;
        public MainWindow Owner = null!;
        public string Folder = null!;
        public string? Reviewer;
        public Gtk.Label PdfNote = null!;
        public Gtk.Button Pick = null!;
        public ReviewSheet Sheet = null!;
        public Gtk.TextView Comments = null!;
        public Gtk.Entry Project = null!;
        public Gtk.Entry Submission = null!;
        public Gtk.Entry Date = null!;
        public Gtk.Entry Firm = null!;
        public Gtk.DropDown Sens = null!;
        public Gtk.DropDown Dpi = null!;
        public Gtk.CheckButton Xlsx = null!;

        internal Gtk.Entry AddEntry(string label, string text, string hint, FormWidth width = FormWidth.Full)
        {
            var entry = Gtk.Entry.New();
            entry.SetText(text);
            entry.SetPlaceholderText(hint);
            entry.SetHexpand(width == FormWidth.Full);
            A11y.Label(entry, label, null);
            Form.Row(label + ":", entry, width, entry, false);
            return entry;
        }

        internal async void OnPickPdf(Gtk.Button sender, EventArgs e)
        {
            string? path = await Dialogs.OpenFileAsync(Owner.Window, "Choose the reviewer's marked-up PDF. Its markups with words become numbered comments.", Folder, new[] { Dialogs.PdfFilter() });
            if (path == null) return;
            Reviewer = path;
            PdfNote.SetText(ResubmittalReport.PdfNote(Path.GetFileName(path)));
            Pick.SetLabel("Change PDF…");
        }
    }
}
