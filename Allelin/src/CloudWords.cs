using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// The cloud's user-visible words, in one place, so the open, save, quit, close, conflict
/// and error wordings exist once.
static class CloudWords
{
    // =====================================================================================
    // The words themselves
    // =====================================================================================

    public const string OpenFromCloud = "Open from Cloud…";
    public const string OpenSetFromCloud = "Open Set from Cloud…";
    public const string SaveToCloud = "Save to Cloud…";
    public const string ConnectedAccounts = "Connected Accounts…";
    public const string ClearCache = "Clear Cloud Cache…";

    /// <summary>
    /// These action identifiers are kept apart from the menu words above, so rewording a label
    /// leaves them unchanged.
    /// </summary>
    public const string OpenFromCloudId = "file.openFromCloud";
    public const string OpenSetFromCloudId = "file.openSetFromCloud";
    public const string SaveToCloudId = "file.saveToCloud";
    /// App-wide — it manages accounts, not a file, so it opens no matter which document is
    /// in front.
    public const string ConnectedAccountsId = "app.connectedAccounts";

    /// The preferences window's own names for the one account tab.
    public const string AccountsTab = "Accounts";
    /// Its title and the word the header bar's button says.
    public const string ConnectedAccountsTitle = "Connected Accounts";

    public const string OpenTitle = "Open from Cloud";
    public const string OpenSetTitle = "Open Set from Cloud";
    public const string SaveTitle = "Save to Cloud";
    public const string OpenButton = "Open";
    public const string OpenSetButton = "Open Set";
    public const string SaveButton = "Save";
    public const string ReplaceButton = "Replace";
    public const string CancelButton = "Cancel";
    public const string SaveAsLabel = "Save As:";
    public const string NewFolder = "New Folder…";
    public const string NewFolderTitle = "New Folder";
    public const string NewFolderPrompt = "Name:";
    public const string NewFolderDefault = "New Folder";
    public const string Create = "Create";
    public const string AddAccount = "Add Account…";
    public const string SignIn = "Sign In…";
    public const string SignOut = "Sign Out";
    public const string SignInAgain = "Sign In Again";
    public const string Search = "Search";
    public const string Refresh = "Refresh";
    public const string TryAgain = "Try Again";
    public const string Loading = "Loading…";
    public const string Empty = "Sign in to a service to see its files.";
    public const string EmptyFolder = "No folders or PDFs here.";
    public const string NameColumn = "Name";
    public const string ModifiedColumn = "Modified";
    public const string SizeColumn = "Size";
    public const string SignedOut = "Signed out";
    public const string NotConfigured = "Not set up in this build";
    public const string ReadOnlyFolder = "This folder can't be saved to";
    public const string SettingsLabel = "Cloud accounts:";
    public const string DropboxRoot = "Dropbox";
    public const string BoxRoot = "All Files";
    public const string MyFiles = "My Files";
    public const string SharedWithMe = "Shared with Me";
    /// Google Drive's own name for the user's files.
    public const string MyDrive = "My Drive";
    public const string Documents = "Documents";
    public const string Drawings = "Drawings";
    // The widgets' accessible names.
    public const string AccountsName = "Accounts and places";
    public const string BreadcrumbName = "Folder path";
    public const string ListingName = "Files and folders";
    public const string SearchName = "Filter this folder by name";
    public const string FileNameName = "File name";
    public const string UpButtonName = "Up one folder";

    public const string AddAccountTitle = "Add Account";
    public const string AddAccountPrompt = "Sign in to a service in your browser. Allelin PDF keeps the sign-in on this computer only.";
    public const string Waiting = "Waiting for the browser…";
    public const string SignInCancelled = "The sign-in was cancelled.";
    /// <summary>
    /// The range named here has to match CloudConfig.RedirectPorts, which is ten ports starting at
    /// 51760, so 51760 to 51769. Changing either one leaves this message out of step.
    /// </summary>
    public const string PortsInUse = "Allelin PDF couldn't listen for the browser's answer (ports 51760–51769 are in use).";
    public const string SignInFailedTitle = "Couldn't sign in";
    /// <summary>
    /// This is a mid-sentence phrase, lowercase with no closing period. That is the form Reason
    /// completes where BrowserFailed or ListFailed put a reason after a colon.
    /// </summary>
    public const string StateMismatch = "the answer did not match this sign-in";

    public const string SignOutBody = "Documents already open stay open. Their next Save asks you to sign in again before it uploads.";

    public const string Stopping = "Stopping after this file…";
    public const string CancelTip = "Stop; what was downloaded stays";

    public const long SheetThreshold = 20_000_000;
    public const string Upload = "Upload";
    public const string CloseAnyway = "Close Anyway";
    public const string QuitQuestion = "Upload the saved changes before quitting?";
    public const string QuitAnyway = "Quit Anyway";

    public const string ConflictBody = "Upload Anyway adds yours as a new version; theirs stays in the version history.";
    public const string UploadAnyway = "Upload Anyway";
    public const string SaveCopyLocally = "Save a Copy Locally…";
    public const string SignInToUploadBody = "The document is saved on this computer. It uploads once you sign in again.";
    public const string SignInToOpenBody = "The copy on this computer was removed. It downloads again once you sign in.";
    public const string SignInAgainBody = "The sign-in has ended. Sign in again to see this account's files.";
    public const string UploadFailedBody = "Your changes are saved on this device. The next Save tries the upload again.";
    public const string ReplaceBody = "Replace uploads your copy as a new version of that file; the earlier versions stay in the service's history.";
    public const string SetStopped = "The files downloaded so far are kept; opening the set again downloads the rest.";
    public const string NoPdfs = "No PDFs in this folder";
    public const string GoogleSetName = "Google Drive set";
    public const string ClearCacheQuestion = "Clear the cloud cache?";
    public const string ClearButton = "Clear";
    public const string CacheEmpty = "There are no cloud files to remove.";

    /// <summary>
    /// 0 gives "No accounts", 1 gives "1 account" and 3 gives "3 accounts". Larger counts are
    /// joined with the running culture's default integer format.
    /// </summary>
    public static string AccountCount(int n) => n switch { 0 => "No accounts", 1 => "1 account", _ => n + " accounts" };

    /// <summary>
    /// Reason ends the sentence, so "timeout" becomes "Dropbox couldn't list this folder: timeout."
    /// </summary>
    public static string ListFailed(string name, string reason) => $"{name} couldn't list this folder: {Reason(reason)}";

    /// <summary>
    /// Only exactly 1 is singular, so 0 reads "0 PDFs".
    /// </summary>
    public static string PdfCount(int n) => n == 1 ? "1 PDF" : n + " PDFs";

    /// <summary>
    /// An empty who leaves the bare service name with no separator: "Box", or "Box · user" when the
    /// account is known.
    /// </summary>
    public static string AccountRow(string name, string who) => who.Length > 0 ? $"{name} · {who}" : name;

    /// <summary>
    /// All trailing periods are stripped before one is added, so "bad scope." and "bad scope" both
    /// end "…: bad scope.". An empty description reads "no reason given.".
    /// </summary>
    public static string SignInRefused(string name, string description) =>
        $"{name} refused the sign-in: {(description.Length > 0 ? description.TrimEnd('.') : "no reason given")}.";

    /// The email when there is one, the display name otherwise.
    public static string AccountWho(string displayName, string email) => email.Length > 0 ? email : displayName;

    public static string BrowserSignedIn(string name) => $"You're signed in to {name}. You can close this tab and go back to Allelin PDF.";

    /// <summary>
    /// Reason always ends the reason with ".", "!" or "?", so "You can close this tab." starts a
    /// new sentence.
    /// </summary>
    public static string BrowserFailed(string reason) =>
        $"Allelin PDF couldn't finish the sign-in: {Reason(reason)} You can close this tab.";

    /// <summary>
    /// An empty who drops the parentheses: "Sign out of Box?".
    /// </summary>
    public static string SignOutQuestion(string name, string who) =>
        $"Sign out of {name}{(who.Length > 0 ? $" ({who})" : "")}?";

    public static string Downloading(string name) => $"Downloading from {name}…";

    /// Bytes moved of the total when the size is known ("Uploading to Dropbox… 4.2 MB of
    /// 12 MB") and just the name when it is not. `culture` is the same parameter
    /// `CloudFormat.Size` documents — `null` for the running culture.
    public static string Uploading(string name, long done, long? total, CultureInfo? culture = null) =>
        total is > 0
            ? $"Uploading to {name}… {CloudFormat.Size(done, culture)} of {CloudFormat.Size(total!.Value, culture)}"
            : $"Uploading to {name}…";

    /// "Saved to Dropbox 9:41 AM" — the footer's line once an upload finished.
    public static string Saved(string name, DateTimeOffset when, CultureInfo? culture = null) =>
        $"Saved to {name} {CloudFormat.Time(when, culture)}";

    /// "Not uploaded to OneDrive: sign in again" — the footer's held-back line.
    public static string NotUploaded(string name, string reason) => $"Not uploaded to {name}: {Reason(reason).TrimEnd('.')}";

    /// "Dropbox ▸ Plans 2406 ▸ report.pdf" as the status bar reads, with the pending flag.
    public static string Where(string name, IReadOnlyList<string> folderPath, bool pending) =>
        string.Join(" ▸ ", new[] { name }.Concat(folderPath.Where(f => f.Length > 0))) + (pending ? " · not uploaded" : "");

    /// "Downloading drawing.pdf (3 of 12)…"
    public static string DownloadingFile(string file, int index, int count) =>
        $"Downloading {file} ({index.ToString(CultureInfo.CurrentCulture)} of {count.ToString(CultureInfo.CurrentCulture)})…";

    /// The whole set's toolbar progress line, in `Uploading`'s words. `culture` is
    /// `CloudFormat.Size`'s parameter: `null` for the running culture.
    public static string UploadingSheet(string name, long done, long? total, CultureInfo? culture = null) =>
        Uploading(name, done, total, culture);

    /// The document-is-closing prompt.
    public static string CloseQuestion(string name) => $"Upload the saved changes to {name} before closing?";

    /// The quit prompt's detail line: how many documents hold unuploaded changes.
    public static string QuitDetail(int n) => n == 1
        ? "1 document has saved changes that are not uploaded yet."
        : n + " documents have saved changes that are not uploaded yet.";

    /// The conflict alert's question: someone else saved a newer version after the file was
    /// opened.
    public static string Conflict(string file, string name) => $"Someone uploaded a newer version of “{file}” to {name} since you opened it.";

    public static string SignInToUpload(string name) => $"Sign in to {name} to upload";

    public static string SignInToOpen(string name) => $"Sign in to {name} to open this file";

    /// The sign-in alert's question.
    public static string SignInAgainQuestion(string name, string who) => $"Sign in to {name}{(who.Length > 0 ? $" as {who}" : "")} again?";

    public static string UploadFailed(string name) => $"Couldn't upload to {name}";

    public static string ReplaceQuestion(string file) => $"“{file}” already exists in this folder. Replace it?";

    public static string CouldNotOpen(string file, string name) => $"Couldn't open “{file}” from {name}";

    public static string CouldNotOpenSet(string name) => $"Couldn't open the set from {name}";

    /// What Open Set says when Google Drive hid a picked folder's PDFs.
    public static string GoogleFolderHidden =>
        "Google Drive didn't let Allelin PDF see the PDFs in that folder. Open Set from Cloud again and pick the set's PDFs instead of the folder.";

    public static string ClearCacheDetail(long bytes, CultureInfo? culture = null) =>
        $"This removes {CloudFormat.Size(bytes, culture)} of downloaded cloud files. Files that are open or not uploaded yet are kept.";

    /// The short status line for an error of each kind, in sentence case.
    public static string Error(CloudErrorKind kind, string detail = "", int status = 0, long limit = 0) => kind switch
    {
        CloudErrorKind.NotConfigured => "Not set up in this build.",
        CloudErrorKind.Cancelled => "Cancelled.",
        CloudErrorKind.SignedOut => "You need to sign in again.",
        CloudErrorKind.Network => detail.Length > 0 ? $"The service couldn't be reached ({detail.TrimEnd('.')})." : "The service couldn't be reached. Check your internet connection.",
        CloudErrorKind.Http => detail.Length > 0 ? detail.TrimEnd('.') + "." : $"The service answered with an error ({status.ToString(CultureInfo.InvariantCulture)}).",
        CloudErrorKind.TooLarge => $"The file is larger than the service takes ({CloudFormat.Size(limit)}).",
        CloudErrorKind.NotFound => "The file or folder isn't there any more.",
        CloudErrorKind.Conflict => "Someone uploaded a newer version.",
        CloudErrorKind.PortsInUse => PortsInUse,
        CloudErrorKind.Refused => detail,
        _ => detail.Length > 0 ? detail : "Something went wrong.",
    };

    /// "no reason given." when the service had nothing to say; otherwise the reason, ending
    /// with the period the sentence it sits in needs.
    static string Reason(string reason)
    {
        // Trimming comes first, so a whitespace-only reason counts as none and trailing spaces
        // can't hide a final period.
        var text = reason.Trim();
        // A final ".", "!" or "?" is kept as it is: "Denied!" stays, "timeout" becomes "timeout."
        // and "" becomes "no reason given.".
        return text.Length == 0 ? "no reason given." : text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? text : text + ".";
    }
}
