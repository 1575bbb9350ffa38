/*
 * Holds the user-facing wording for linking a project to a synced cloud folder: fixed titles,
 * labels and prompts, plus formatters that insert a service or file name, several ending with the
 * shared OnComputer hint.
 */
namespace Allelin;

/// <summary>
/// The wording of linking the cloud folder a project syncs.
/// </summary>
internal static class SyncCloudFolderText
{
  public const string ChooseTitle = "Choose the job folder";

  public const string ChoosePrompt =
    "Choose the cloud folder whose drawings sync with a project. Everyone who has joined " +
    "the server and opens a PDF in it syncs, with no other step.";

  public const string FolderLabel = "Folder";
  public const string ChooseButton = "Choose";
  /// <summary>
  /// Appended to the Unsupported, NoFolder and Failed messages, so editing it changes all three.
  /// </summary>
  public const string OnComputer =
    "This works when the folder is on your computer (the Dropbox / OneDrive / Google Drive app's folder).";

  public static string Unsupported(string service) =>
    $"Linking a folder isn't available for files opened from {service}. {OnComputer}";

  public static string SignedOut(string service) =>
    $"Sign in to {service} again (Connected Accounts…), then try again.";

  public static string NoFolder(string service) =>
    $"This document is at the top of your {service} or in Shared with Me, where a folder " +
    $"can't be linked. {OnComputer}";

  /// <summary>
  /// Failed("Link", "timed out") yields "Link: timed out", a blank line, then OnComputer.
  /// </summary>
  public static string Failed(string label, string reason) => $"{label}: {reason}\n\n{OnComputer}";

  public static string GoogleLinkNotAbove(string file) =>
    $"Choose the folder that holds “{file}”, or a folder above it.";

  /// <summary>
  /// A get-only property, not a constant; each read returns the same text.
  /// </summary>
  public static string GoogleSeesOnly =>
    "With Google Drive, Allelin PDF sees only files opened or saved with it. " +
    "Sheets added in Drive appear after you open them once with Open from Cloud.";
}
