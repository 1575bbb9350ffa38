namespace Allelin;

/// A core operation's progress: a status line, a bar, and a Cancel button.
internal sealed class DocToolsProgressSheet
{
	private readonly DocToolsProgressModel _model;
	private readonly Action _onCancel;
	private bool _closed;
	private bool _shown;
	private uint _pulse;
	private readonly Adw.Dialog _dialog = Adw.Dialog.New();
	private readonly Gtk.Label _label = Gtk.Label.New("");
	private readonly Gtk.ProgressBar _bar = Gtk.ProgressBar.New();
	private readonly Gtk.Button _cancel = Gtk.Button.NewWithLabel("Cancel");

	public DocToolsProgressSheet(string verb, Action onCancel)
	{
		_model = new DocToolsProgressModel(verb);
		_onCancel = onCancel;
		_label.SetEllipsize(Pango.EllipsizeMode.End);
		A11y.Label(_cancel, "Cancel");
		A11y.Label(_bar, verb);
		_cancel.OnClicked += (_, _) => Cancel();
		var content = SheetRows.Progress(_label, _bar, _cancel);
		_dialog.SetTitle(verb);
		_dialog.AddCssClass(FormStyle.Sheet.CssClass);
		_dialog.SetChild(content);
		_dialog.SetContentWidth(400);
		_dialog.SetFollowsContentSize(true);
		// Escape and the titlebar close only raise a close attempt, which is routed to Cancel. The
		// sheet stays up until Close is called.
		_dialog.SetCanClose(false);
		_dialog.OnCloseAttempt += (_, _) => Cancel();
		_dialog.SetDefaultWidget(_cancel);
		Sync();
	}

	public void Present(Gtk.Widget parent)
	{
		// A sheet closed before it was presented is never shown.
		if (_closed) return;
		_shown = true;
		A11y.Present(_dialog, parent);
	}

	private void Sync()
	{
		_label.SetText(_model.Label);
		if (_model.Determinate)
		{
			_bar.SetFraction(_model.Fraction);
			StopPulse();
		}
		else if (_pulse == 0)
		{
			// Until the model can give a fraction, the bar pulses so it shows
			// that work is underway.
			_pulse = GLib.Functions.TimeoutAdd(0, 120, () =>
			{
				// The timer ends itself once the work is closed or gains a fraction. Clearing
				// _pulse stops StopPulse from removing a source that is already gone.
				if (_closed || _model.Determinate)
				{
					_pulse = 0;
					return false;
				}
				_bar.Pulse();
				return true;
			});
		}
	}

	public void Update(DocToolsProgressMessage p)
	{
		if (_closed) return;
		_model.Apply(p);
		Sync();
	}

	private void Cancel()
	{
		// Escape, the titlebar close and the button all land here, and only the
		// first request counts.
		if (_model.Stopping || _closed) return;
		// Sync after Stop so the status line shows the stopping state before the caller is told.
		_cancel.SetSensitive(false);
		_model.Stop();
		Sync();
		_onCancel();
	}

	public void Close()
	{
		if (_closed) return;
		_closed = true;
		StopPulse();
		// ForceClose is needed because ordinary closing is disabled. A sheet that was never
		// presented has nothing to close.
		if (_shown) _dialog.ForceClose();
	}

	private void StopPulse()
	{
		if (_pulse == 0) return;
		GLib.Functions.SourceRemove(_pulse);
		_pulse = 0;
	}
}
