namespace Allelin;

/// <summary>
/// Two fingers pinching on the touchpad zoom the page as they stretch and shrink, around
/// their own middle. Only a touchpad pinch passes the event check; every other event is
/// refused, so it goes on to the scroll pane.
///
/// WebKit builds no touch events for a touchpad, so the zoom is handed to the page's own
/// script as it happens.
/// </summary>
static class PinchZoom
{
	public static void Attach(WebKit.WebView web)
	{
		var gesture = Gtk.GestureZoom.New();
		// Capture phase lets the gesture see the event before the scroll pane takes it.
		gesture.SetPropagationPhase(Gtk.PropagationPhase.Capture); // before the scroll pane takes it
		var last = 1.0;
		var live = false;
		void Run(string js)
		{
			// A failing script only loses one zoom step. A fault in the task is observed, and a
			// throw from the call is dropped.
			try
			{
				_ = web.EvaluateJavascriptAsync(js).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
			}
			catch (Exception e) when (e is GLib.GException or InvalidOperationException)
			{
			}
		}
		void End()
		{
			if (!live) return; // end and cancel also arrive for a refused gesture
			live = false;
			Run("window.allelin?.gestureEnded?.(); 0");
		}
		gesture.OnBegin += (g, _) =>
		{
			if (g.GetCurrentEvent()?.GetEventType() is var t && t != Gdk.EventType.TouchpadPinch)
			{
				g.SetState(Gtk.EventSequenceState.Denied); // claiming it would keep it from the scroll
				return;
			}
			g.SetState(Gtk.EventSequenceState.Claimed);
			// Each pinch reports scale from 1, so the ratio restarts.
			last = 1;
			live = true;
			Run("window.allelin?.gestureBegan?.(); 0");
		};
		gesture.OnScaleChanged += (g, e) =>
		{
			var scale = e.Scale;
			if (!live || !double.IsFinite(scale) || scale <= 0) return;
			// The page gets the change since the last step. For example, 1.1 then 1.21 gives a
			// step of 1.1.
			var step = scale / last;
			// Steps under 0.05% are skipped. Last is not moved, so they add up into the next step.
			if (Math.Abs(step - 1) < 0.0005) return;
			last = scale;
			g.GetBoundingBoxCenter(out var cx, out var cy);
			Run($"window.allelin?.zoomAt?.({Js.Arg(step)}, {Js.Arg(Math.Round(cx, 1))}, {Js.Arg(Math.Round(cy, 1))}); 0");
		};
		gesture.OnEnd += (_, _) => End();
		gesture.OnCancel += (_, _) => End();
		web.AddController(gesture);
	}
}
