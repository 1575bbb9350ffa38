/*
 * Fills the inspector's History row for the open markup and adds a history suffix to a list
 * caption. Showing a markup resets the row's shared state (id, events, note, loading) and restarts
 * a one-shot timer. When the timer fires, the events are fetched from the page script. A reply is
 * kept only if it belongs to the newest load of the same markup. RenderHistory then draws up to
 * eight newest entries and offers the full list in a modal window.
 */
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm
{
	private string HistoryCaption(string normal)
	{
		// Without a ChangedSince value the caption comes back unchanged; only in file scope is the
		// base caption rebuilt from the row and change counts before the suffix is added.
		if (ChangedSince is not { } since) return normal;
		var culture = System.Globalization.CultureInfo.CurrentCulture;
		var bare = _listScope == ListScope.File
			? MarkupList.Caption(_list.Rows.Count, _changeTotal, culture)
			: normal;
		return bare + HistoryRows.CaptionSuffix(since, culture);
	}

	private void BuildHistoryRows()
	{
		AddRow("History:", _historyPanel);
		// The timer is one-shot: each tick stops it before starting a load, so one load runs per
		// Start made in ShowHistoryRows.
		_historyTimer.Tick += (_, _) => { _historyTimer.Stop(); _ = LoadHistoryAsync(); };
		FormClosed += (_, _) => _historyTimer.Dispose();
	}

	/// <summary>Loads the open markup's history from the page; an answer that arrives after
	/// another load started, or for another markup, is dropped.</summary>
	private async Task LoadHistoryAsync()
	{
		var id = _historyId;
		if (id is null || IsDisposed) return;
		// Each load bumps the generation; after the await, a reply is dropped if the form is gone,
		// a later load has started, or another markup is now open.
		var generation = ++_historyGeneration;
		var answer = HistoryEvents.Parse(await PageAsync(
			"return window.allelin.history ? await window.allelin.history.events(id) : null;", HistoryEvents.Args(id)));
		if (IsDisposed || generation != _historyGeneration || id != _historyId) return;
		_historyEvents = answer?.Events.ToList() ?? [];
		// A missing or empty error leaves no note; a non-empty one becomes a muted note drawn
		// under the entries.
		_historyNote = answer?.Error is { Length: > 0 } error ? HistoryText.ServerUnavailable(error) : null;
		_historyLoading = false;
		RenderHistory();
	}

	private void ShowHistoryRows(JsonObject? markup)
	{
		var id = markup is null ? null : Markup.Id(markup);
		ShowRow(_historyPanel, id is not null);
		// State is reset only when the markup changes, so showing the same markup again keeps its
		// drawn entries until the new reply lands.
		if (id != _historyId)
		{
			_historyId = id;
			_historyEvents = [];
			_historyNote = null;
			_historyLoading = id is not null;
			RenderHistory();
		}
		// Refresh, but only of the markup already open.
		_historyTimer.Stop();
		// Stop then Start restarts the interval, so a burst of calls leads to one load after the
		// last of them.
		if (id is not null) _historyTimer.Start();
	}

	private Label HistoryLabel(string text, bool muted)
	{
		var label = new Label
		{
			Text = text,
			AutoSize = true,
			UseMnemonic = false,
			MaximumSize = new System.Drawing.Size(LogicalToDeviceUnits(190), 0),
			Margin = new System.Windows.Forms.Padding(0, 0, 0, muted ? 4 : 0),
			Font = muted ? new System.Drawing.Font(Font.FontFamily, Font.SizeInPoints * 0.9f) : Font,
			ForeColor = muted ? Chrome.TextMuted : Chrome.Text,
			BackColor = Chrome.Canvas,
		};
		// Only muted labels own a font of their own; the others share the form's font, which must
		// not be disposed here.
		if (muted) label.Disposed += (_, _) => label.Font.Dispose();
		return label;
	}

	private void RenderHistory()
	{
		// History shows the same calendar its date caption does.
		var culture = System.Globalization.CultureInfo.CurrentCulture;
		_historyPanel.SuspendLayout();
		try
		{
			// The controls are copied to a list first because removing them changes the collection
			// being walked.
			foreach (Control c in _historyPanel.Controls.Cast<Control>().ToList())
			{
				_historyPanel.Controls.Remove(c);
				c.Dispose();
			}
			if (_historyLoading) _historyPanel.Controls.Add(HistoryLabel("…", true));
			else if (_historyEvents.Count == 0) _historyPanel.Controls.Add(HistoryLabel("No history yet", true));
			var newest = HistoryEvents.NewestFirst(_historyEvents);
			// At most eight entries are drawn, each as a summary line and a muted time line; with
			// eleven entries eight are shown and the link offers all eleven.
			foreach (var ev in newest.Take(8))
			{
				var (summary, when) = HistoryText.Describe(ev, culture);
				var line = HistoryLabel(summary, false);
				line.AccessibleName = HistoryText.Spoken(ev, culture);
				_historyPanel.Controls.Add(line);
				_historyPanel.Controls.Add(HistoryLabel(when, true));
			}
			if (newest.Count > 8)
			{
				var more = new LinkLabel
				{
					Text = HistoryText.ShowAll(newest.Count),
					AutoSize = true,
					Margin = new System.Windows.Forms.Padding(0, 2, 0, 4),
					BackColor = Chrome.Canvas,
				};
				// The handler holds this render's list, so the window shows the entries as they
				// were when the link was drawn.
				more.LinkClicked += (_, _) => ShowAllHistory(newest);
				_historyPanel.Controls.Add(more);
			}
			if (_historyNote is not null) _historyPanel.Controls.Add(HistoryLabel(_historyNote, true));
		}
		finally
		{
			_historyPanel.ResumeLayout();
		}
	}

	// Every remembered entry in a window built for reading: not the side panel.

	private void ShowAllHistory(IReadOnlyList<HistoryEvent> newest)
	{
		using var window = new Form
		{
			Text = "History",
			FormBorderStyle = FormBorderStyle.Sizable,
			MinimizeBox = false,
			ShowInTaskbar = false,
			StartPosition = FormStartPosition.CenterParent,
			AutoScaleMode = AutoScaleMode.Dpi,
			Font = new System.Drawing.Font("Segoe UI", 9f),
			ClientSize = new System.Drawing.Size(LogicalToDeviceUnits(420), LogicalToDeviceUnits(320)),
		};
		// A multiline TextBox breaks lines only on CR LF, so the bare line feeds in the text are
		// widened.
		var text = new TextBox
		{
			Multiline = true,
			ReadOnly = true,
			ScrollBars = ScrollBars.Vertical,
			Dock = DockStyle.Fill,
			BorderStyle = BorderStyle.FixedSingle,
			Text = HistoryText.AllText(newest, System.Globalization.CultureInfo.CurrentCulture)
				.Replace("\n", "\r\n"),
			AccessibleName = "History",
		};
		var close = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new System.Windows.Forms.Padding(8), FlowDirection = FlowDirection.RightToLeft };
		buttons.Controls.Add(close);
		window.Controls.Add(text);
		window.Controls.Add(buttons);
		// Enter and Escape both close the window through the OK button.
		window.AcceptButton = window.CancelButton = close;
		// Puts the caret at the start with nothing selected when the box takes focus.
		text.Select(0, 0);
		window.ShowDialog(this);
	}
}
