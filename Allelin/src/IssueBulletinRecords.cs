namespace Allelin;

/// <summary>The changes and revisions a bulletin can draw on, and the kinds it may be issued as.</summary>
internal sealed record BulletinCandidates(
	IReadOnlyList<BulletinChange> Changes,
	IReadOnlyList<string> Revisions,
	string Current, string Next,
	IReadOnlyList<string> Kinds,
	string Letter,
	bool Cancelled) {
	/// <summary>No changes and no revisions; the next issue is number 1.</summary>
	public static BulletinCandidates Empty { get; } = new([], [], "", "1", IssueBulletin.DefaultKinds, "", false);
}

/// <summary>One issue's inputs.</summary>
internal sealed record BulletinRequest(IReadOnlyList<string> Picks, string Kind, string Number,
                                       string Date, string Subject, string Project,
                                       string To, string From, string Revision,
                                       string LetterText, bool Letter, bool Transmittal, bool Tag,
                                       string Firm = "") {
	/// <summary>The issue's name, built from its kind and number.</summary>
	public string Name => IssueBulletin.Name(Kind, Number);
}

/// <summary>Everything one issue produced: the bytes, the bookkeeping, and the issue record the
/// caller stores.</summary>
internal sealed record BulletinResult(long Bytes, int Pages, int Sheets, int Changes,
                                      string Name, string Revision, bool Added, bool Cancelled,
                                      int Failed, System.Text.Json.Nodes.JsonObject Issue);
