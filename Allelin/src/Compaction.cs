using System.Globalization;
using System.Text.Json;

namespace Allelin;

/// <summary>Compact: rewriting a PDF whose saves were appended, so the file shrinks to what it holds.</summary>
internal static class Compaction
{
    /// <summary>The settings' choices: compact only when asked, or once this many saves were appended.</summary>
    public static readonly IReadOnlyList<int> Choices = [0, 5, 10, 20];

    public static readonly IReadOnlyList<string> Labels =
        [.. Choices.Select(n => n == 0 ? "Only when asked" : string.Create(CultureInfo.InvariantCulture, $"After {n} saves"))];

    /// <summary>How long the status bar's compact note stays.</summary>
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(4);

    public static int IndexOf(int after) => Math.Max(0, Choices.ToList().IndexOf(after));

    /// <summary>Tells the page when to compact on its own as it saves.</summary>
    public static string SetScript(int after) =>
        "if (window.allelin.setCompactAfter) window.allelin.setCompactAfter(" + after.ToString(CultureInfo.InvariantCulture) + "); 0";

    public static SavePlan? ParsePlan(JsonElement value) => SavePlan.Parse(value);

    /// <summary>Whether Compact can run, and why not when it can't.</summary>
    public static (bool, string?) MenuState(SavePlan? plan) => (plan is { Ok: true }, DisabledReason(plan));

    /// <summary>Why there is nothing to compact; null when there is.</summary>
    public static string? DisabledReason(SavePlan? plan) =>
        plan is null ? "This document can't be compacted."
        : plan.Ok ? null
        : plan.Reason ?? "There is nothing to compact.";

    public static string RefusedTitle(string? name) => "“" + (name ?? "This document") + "” can't be compacted";

    /// <summary>Asks the page to compact and save; a failure is posted back as <paramref name="failMessage"/>.</summary>
    public static string CompactScript(string post, string failMessage) =>
        "Promise.resolve(window.allelin.compact()).catch(function (e) { " + post + "(" + failMessage + "); }); 0";
}
