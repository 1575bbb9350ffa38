using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The answer the review function gave: every sheet of the set, what the last run of Check Set found, where
/// the set stands against the last issue, and the issue going out (the change-cloud baseline Check Set
/// compares against, with the sign-offs recorded against it).
/// </summary>
/// <param name="Rows">Every sheet of the set.</param>
/// <param name="Line">What Check Set says about where the set stands on the last run and the last issue.</param>
/// <param name="LastAt">The time of that run, empty when none has been made.</param>
/// <param name="BaselineName">The last issue's name, empty when none is recorded.</param>
/// <param name="BaselineDate">The last issue's date.</param>
/// <param name="HasReport">Whether Check Set has run.</param>
/// <param name="Issue">The issue going out, with its sign-offs, so a record can keep them.</param>
internal sealed record IssueReviewData(
	IReadOnlyList<IssueRow> Rows,
	string Line,
	string LastAt,
	string BaselineName,
	string BaselineDate,
	bool HasReport,
	JsonObject? Issue)
{
	/// <summary>Nothing run yet: what the panel shows until Check Set has been.</summary>
	public static IssueReviewData Empty { get; } =
		new([], IssueReview.NoReportLine, "", "", "", HasReport: false, Issue: null);
}
