using System;

namespace Allelin;

/// <summary>
/// One change in a markup's history as the page records it: when, by whom, what was done
/// ("created", "edited", "moved", "deleted"…), and for an edit the field with its old and new value.
/// </summary>
internal sealed record HistoryEvent(DateTimeOffset? At, string Author, string Action, string Field = "", string From = "", string To = "");
