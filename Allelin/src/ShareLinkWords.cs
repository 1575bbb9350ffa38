using System.Text.Json;

namespace Allelin;

/// <summary>
/// Strings and parsing for Share Link — the page exporter's status reply and
/// the native table's row (<c>docs/markups/links.md</c>).
/// </summary>
/// <remarks>
/// Pure, for the reason <c>SyncWords</c> is: every word the UI reads — and a
/// reply the page never produced — is probed in the terminal rather than by
/// clicking through a document and a network. "Share", never "publish": a
/// share that becomes permanent discussion is the failure the product design's
/// friction rules exist for.
/// </remarks>
internal static class ShareLinkWords
{
    /// <summary>
    /// The ellipsis is the single character U+2026, marking a row that opens a dialog. Title is the
    /// same words without it.
    /// </summary>
    public const string MenuItem = "Share Link…";
    public const string Title = "Share Link";

    /// <summary>Shown while a link is being made — before the whole-document receipt exists.</summary>
    public const string Note =
        "Anyone with the link can view this document and its markups in a web browser, without Allelin PDF.";

    /// <summary>
    /// Each visible label carries a colon and its Name twin is the bare word, so change the pair
    /// together.
    /// </summary>
    public const string ShareLabel = "Share:";
    public const string ShareName = "Share";
    public const string WholeDocument = "Whole document";
    /// <summary>
    /// The label goes in as given. ShareStatus.Parse leaves it empty only when the page reports no
    /// sheet, and then this reads "This sheet ()".
    /// </summary>
    public static string ThisSheet(string label) => "This sheet (" + label + ")";

    /// <summary>The scope dropdown's items, in display order.</summary>
    public static IReadOnlyList<string> ScopeChoices(string sheetLabel) =>
        [WholeDocument, ThisSheet(sheetLabel)];

    public const string AllowComments = "Allow comments";
    public const string CommentsNote = "Comments come back to the project as replies from a guest.";
    public const string AskEmail = "Ask for the recipient's email";

    public const string ExpiresLabel = "Expires:";
    public const string ExpiresName = "Expires";

    /// <summary>Offered expiries, in display order. "Never" is the full-weight receipt.</summary>
    public static readonly IReadOnlyList<string> ExpiryChoices = ["Never", "In 7 days", "In 30 days"];

    /// <summary>The expiry days behind each choice; 0 is never.</summary>
    public static readonly IReadOnlyList<int> ExpiryDays = [0, 7, 30];

    /// <summary>Defaults to 30 days — lighter than a permanent default share.</summary>
    public const int DefaultExpiryIndex = 2;

    public const string CreateButton = "Create Link";
    public const string LinkName = "Link";
    public const string Created = "Link created and copied to the clipboard.";
    public const string CopyLink = "Copy Link";

    public const string ListCaption = "Links for this document";
    public const string Empty = "No links yet.";
    public const string Copy = "Copy";
    public const string TurnOff = "Turn Off";
    /// <summary>
    /// Both names carry the row's title, so the Copy and Turn Off buttons of different rows are
    /// told apart by name.
    /// </summary>
    public static string CopyRowName(string title) => "Copy link for " + title;
    public static string TurnOffRowName(string title) => "Turn off link for " + title;
    public const string Cancel = "Cancel";
    public const string Done = "Done";
    public const string TurnOffQuestion = "Turn off this link?";
    public const string TurnOffBody = "People who have it can no longer open it.";

    /// <summary>Not shared yet (local-only). Never routed automatically — sharing publishes.</summary>
    public const string NotAvailable =
        "Share Link needs a document synced with a project. Use Sync ▸ Connect Document to Project… first.";

    public const string Failed = "Something went wrong. Try again.";

    /// <summary>The page's own words pass through; an empty failure is spelt out.</summary>
    public static string Problem(string message) =>
        string.IsNullOrWhiteSpace(message) ? Failed : message;
}
