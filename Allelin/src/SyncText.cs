using System.Globalization;

namespace Allelin;

/// <summary>
/// The words of the sync connection, held in one place so a change of wording is a
/// change here and not a hunt through the shell. Everything user-facing about a
/// project link, an update, or the join dialog lives below: the window builds its
/// banners and toasts from this class and owns nothing but the ceremony around
/// displaying them.
/// </summary>
static class SyncText
{
    // The update banner: the project holds an issue this document doesn't. Nothing is
    // done automatically - the user asks for it.
    public const string VersionTitle = "A new issue of this sheet was uploaded";
    public const string UpdateSheetsButton = "Update Sheets";

    // Both banners' and dialogs' dismiss: close without answering, and the same offer
    // comes around again for the same version.
    public const string LaterButton = "Later";

    // The pull.
    public const string PullFailedTitle = "Couldn't download the project's sheet";

    // A pull that applied nothing: the project's PDF has no page with this sheet's
    // number, so there is nothing to slip in.
    public const string NothingToUpdateTitle = "Nothing to update";
    public const string NothingToUpdateBody = "The project's PDF has no sheets matching this document's sheet numbers.";

    // The approval dialog. It opens under a live document, and the decision is the
    // user's: Replace is what the plan proposed, Upload tells the project about it.
    public const string ReplaceButton = "Replace";
    /// <summary>
    /// Dialog wording. It is separate from SyncScripts.UploadBody, which is a script.
    /// </summary>
    public const string UploadBody = "Everyone in the project will be offered the new issue; their markups stay in place.";
    public const string UploadButton = "Upload";
    public const string NotNowButton = "Not Now";
    public const string UploadFailedTitle = "Upload failed";

    // The server, and where its address is entered. Hosted is recognized for its
    // subdomain: it is this same server, under the firm's name.
    public const string ServerProduct = "Allelin PDF Server";
    public const string HostedDomain = "sheetsync.example";
    public const string JoinTitle = "Join a Sync Server";
    public const string JoinPrompt = "Enter your office's sync server and the invite code you were given.\n" + "Self-hosted: the address your IT set up.\n" + "Hosted by ElvaNor: https://yourfirm.sheetsync.example";

    // Placeholders for the join dialog's fields: hints, not defaults.
    public const string ServerPlaceholder = "https://sync.yourfirm.com:8787";
    public const string CodePlaceholder = "J6GV-0WDS-ZJ3B";
    public const string EmailPlaceholder = "you@yourfirm.com";

    public const string ConnectPrompt = "Markups on this document will sync with everyone in the project. "
        + "The path is where the sheet lives inside the project.";

    /// <summary>The header button's title: the sheet's project, plus what the connection
    /// has to say for itself right now. The button carries this and nothing but it, and
    /// <c>Tooltip</c> carries the rest - the path and the server.</summary>
    public static string Status(SyncLink link, SyncStatus status)
    {
        // No link means no title at all: null, not an empty string.
        if (link == null)
            return null;

        // A missing or empty state reads as "connecting", so a status not yet heard from still
        // gets a glyph.
        string state = status?.State is { Length: > 0 } state_ ? state_ : "connecting";
        int pending = status?.Pending ?? 0;

        // Only the exact words "live" and "offline" get their own glyph. Every other state,
        // including one this class has never seen, shows the dotted circle.
        string glyph = state == "live" ? "●"     // shut
                     : state == "offline" ? "○"  // open: the markup isn't leaving this computer
                     : "◌";

        // For example, state "offline", 3 pending and project "Tower" give "○ Tower · 3 pending ·
        // offline". With state "live" and nothing pending it is just "● Tower".
        return glyph + " " + link.DisplayName
            + (pending > 0 ? $" · {pending} pending" : "")
            + (state == "offline" ? " · offline" : "");
    }

    /// <summary>The mouse-over for the header button: the path, the project and the server
    /// the markup is going to, and the server's own words on why it isn't there.</summary>
    public static string Tooltip(SyncLink link, SyncStatus status)
    {
        string text = $"Syncing \"{link.Path}\" with {link.DisplayName} on {link.Server}";
        string error = status?.Error;

        // The server's error gets a second line only when it has text; otherwise the tooltip is
        // one line.
        return text + (error is { Length: > 0 } ? "\n" + error : "");
    }

    /// <summary>
    /// The banner's second line: who uploaded it, and what the update does about it.
    /// </summary>
    public static string VersionBody(SyncVersion v, SyncLink link)
    {
        // By must not be null here: an empty By becomes "Someone", but a null one is not caught.
        string who = v.By.Length > 0 ? v.By : "Someone";

        // Formatted with the user's culture, because this is shown, not parsed.
        return string.Format(CultureInfo.CurrentCulture,
            "{0} uploaded version {1} of {2} to the project. Update Sheets slip-sheets it in: " +
            "your markups stay in place and keep syncing.",
            who,
            v.DocRev,
            link?.Path is { Length: > 0 } path ? path : "this document");
    }

    /// <summary>
    /// The pull's slip plan, named for the project's file: the last segment of the link's
    /// path, or the project's name where the path has none. Null when nothing matched.
    /// </summary>
    public static SlipPlan PullPlan(SheetMatch match, SyncLink link,
        int pageIndex, string pageLabel, int pageCount)
    {
        // Null is the "nothing to update" answer, and callers have to check for it before using
        // the plan.
        if (match.Matches.Count == 0)
            return null;

        // For example, "Level 2/A-101.pdf" gives "A-101.pdf". A path with no segments falls back
        // to the path itself.
        string name = link.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? link.Path;

        // The name is empty only when the path is empty, and then the project's display name
        // stands in.
        return SlipPlan.For(match, name.Length > 0 ? name : link.DisplayName, pageIndex, pageLabel, pageCount);
    }

    /// <summary>
    /// The upload offer, as a question. Upload changes what everyone else sees, so the
    /// user is asked.
    /// </summary>
    public static string UploadTitle(SyncLink link) => "Upload the new sheets to " + link.DisplayName + "?";

    /// <summary>
    /// Whether new sheets should be offered for upload - one answer, so every entry point
    /// agrees. Not without a link, not while the file is being folded in from sync (those
    /// changes came from the server), and not while a batch is running.
    /// </summary>
    public static bool OfferUpload(bool linked, bool batchRunning, bool fromSync) =>
        linked && !batchRunning && !fromSync;

    // The join dialog.

    /// <summary>Toast title after joining: the project's name, with the plain fallback for a project that has none.</summary>
    public static string JoinedTitle(string projectName) =>
        "Joined " + (projectName.Length > 0 ? projectName : "the project");

    /// <summary>
    /// Takes the same "the project" fallback as JoinedTitle, so projectName must not be null.
    /// </summary>
    public static string JoinedBody(string projectName, string server) =>
        $"This computer can now connect documents to "
        + $"{(projectName.Length > 0 ? projectName : "the project")} on {server}.";

    public static string ConnectTitle(string fileName) => "Connect \"" + fileName + "\" to a project";

    /// <summary>The join dialog's empty state, naming the server rather than saying "a" one.</summary>
    public static string NoProjects(string server) => "You are not a member of any project on " + server + " yet. Ask for an invite code.";
}
