using System.Globalization;

namespace Allelin;

/// <summary>Report a Bug's wording: the kinds, the document line, the list of what is sent, and the
/// notes after sending.</summary>
internal static class BugReportText
{
    public static readonly IReadOnlyList<string> Kinds = ["Something went wrong", "Something looks wrong", "A crash", "An idea"];

    public const string Note = "Only what is listed below is sent. Nothing is sent until you choose Send.";

    public static string DocumentBox(string name, long bytes) => $"Include “{name}” ({CloudFormat.Size(bytes)})";

    /// <summary>One line per thing that goes with the report, in the order it is written.</summary>
    public static IEnumerable<string> WhatIsSent(bool email, (int W, int H)? screenshot, bool log, bool diagnostics,
        bool documentAttached, string? documentName, long documentBytes, string? crash, bool sentUp, string os)
    {
        yield return "• What you wrote above" + (email ? ", and your email so we can reply" : "");
        if (screenshot is { } s) yield return $"• The screenshot ({s.W} × {s.H})";
        if (diagnostics) yield return $"• Diagnostics: versions, {os} and displays, settings and recent logs";
        if (log) yield return "• This document's log";
        if (documentAttached && documentName is not null) yield return $"• “{documentName}” ({CloudFormat.Size(documentBytes)})";
        if (crash is not null) yield return $"• The crash report “{crash}”";
        yield return sentUp ? "Sent over an encrypted connection; if that fails, an email is prepared instead."
            : "An email is prepared with the report attached; you send it.";
    }

    /// <summary>Empty (no reply wanted) or one @ with something on both sides and a dot after it.</summary>
    public static bool EmailLooksRight(string email)
    {
        if (email.Length == 0) return true;
        var at = email.IndexOf('@');
        return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.') && !email.Any(char.IsWhiteSpace);
    }

    public static string SentDetail(string refId, string email) =>
        (refId.Length > 0 ? $"Reference {refId}. " : "") + (email.Length > 0 ? $"We'll reply to {email}." : "Thank you.");

    public static string AttachDetail(string zip) => $"Your email program has the message. Attach “{Path.GetFileName(zip)}” from {Path.GetDirectoryName(zip)} before sending it.";

    public static string CrashDetail(DateTime when, string app) =>
        $"{app} stopped unexpectedly on {when.ToString("f", CultureInfo.CurrentCulture)}. Sending the report helps fix it; you can see everything before it goes.";
}
