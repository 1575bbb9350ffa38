using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// MainWindow: the guided tour (Help ▸ Take the Tour, the first run's offer, --tour) and the page's tips.
internal sealed partial class MainWindow
{
    private bool _tourPending, _tourDebug;

    /// <summary>Help ▸ Take the Tour.</summary>
    private void TakeTour() => _app.StartTour(this);

    /// <summary>Starts the tour once this window's document shows its first page; at once when it
    /// already does. A debug run (--tour) reports each step and exits when the tour ends.</summary>
    internal void BeginTourWhenReady(bool debug = false)
    {
        _tourPending = true;
        _tourDebug |= debug;
        if (_loaded && _pageReady) _ = StartTourAsync();
    }

    private void OnTourFirstPage()
    {
        if (_tourPending) _ = StartTourAsync();
    }

    private async Task StartTourAsync()
    {
        _tourPending = false;
        var started = await PageAsync(
            "if (!window.allelin.tour) throw new Error('This version of the drawing view has no tour.'); return window.allelin.tour.start(steps)",
            new JsonObject { ["steps"] = TourGuide.Shared.Script(Edition.IsPro) });
        if (_closed || started.Ok) return;
        if (_tourDebug)
        {
            Console.Error.WriteLine("[tour] " + started.Error);
            Environment.Exit(1);
        }
        await Dialogs.InfoAsync(Window, "The tour can't start", started.Error);
    }

    /// <summary>Each tip shows once, and none while tips are off.</summary>
    private void ShowTipOnce(string id)
    {
        if (!AppSettings.ShowTips || AppSettings.TipsSeen.Contains(id) || TourGuide.Shared.Tip(id) is not { } tip) return;
        TipsState.MarkSeen(id);
        Call($"tips && window.allelin.tips.show({Js(id)}, {Js(tip.Title)}, {Js(tip.Body)})");
    }

    /// <summary>A tool picked: the tip on making a markup's look the tool's default.</summary>
    private void ToolPickedForTips() => ShowTipOnce("setDefault");

    /// <summary>The page's "tipWanted" (a tip about to show), "tourEvent" (a tour step shown) and
    /// "tipDone" (a tip, or the tour, closed).</summary>
    private void OnTipMessage(string type, JsonElement m)
    {
        var id = PageMessage.Str(m, "id");
        switch (type)
        {
            case "tipWanted":
                ShowTipOnce(id);
                break;
            case "tourEvent":
                CrashLog.Trail.Record("tour", id);
                if (_tourDebug) Console.Error.WriteLine($"[tour] step {PageMessage.Int(m, "step") + 1}: {id}");
                break;
            case "tipDone" when id == TourGuide.TourId:
                AppSettings.TourDone = true;
                if (_tourDebug)
                {
                    Console.Error.WriteLine("[tour] done");
                    Environment.Exit(0);
                }
                break;
            case "tipDone":
                TipsState.MarkSeen(id);
                break;
        }
    }
}
