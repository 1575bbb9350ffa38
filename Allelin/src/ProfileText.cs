using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The profiles' words: the menu's dialogs, Manage Profiles, and the settings' readouts.</summary>
internal static class ProfileText
{
    public static string ImportTitle(string name) => $"Import “{name}”";

    /// <summary>Who made the profile and when, above the groups to take.</summary>
    public static string ImportInfo(JsonObject profile, CultureInfo culture)
    {
        var firm = ProfileFile.Firm(profile);
        var revision = ProfileFile.Revision(profile);
        var saved = revision > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)revision).ToLocalTime().ToString("d", culture) : null;
        var from = string.Join(", ", new[] { firm.Length > 0 ? "from " + firm : null, saved != null ? "saved " + saved : null }.OfType<string>());
        return (from.Length > 0 ? "This profile is " + from + ". " : "") + "Choose what to take from it; the rest of your setup stays as it is.";
    }

    public static string ImportedTitle(string name) => $"Imported “{name}”";

    public static string ImportedBody(IReadOnlyList<string> report) =>
        report.Count == 0 ? "Nothing was imported." : string.Join("\n", report);

    public static string SwitchTitle(string name) => $"Switch to “{name}”?";

    public const string SwitchBody =
        "Your tool sets, stamps, defaults, shortcuts and standards become the profile's. The setup you have now is kept as the profile “Previous Settings”.";

    public static string DeleteTitle(string name) => $"Delete “{name}”?";

    public static string DeleteBody(bool withOpenNote) =>
        "The profile's file goes to the Trash." + (withOpenNote ? " Your current setup stays as it is." : "");

    public static string RenamePrompt(string name) => $"Rename “{name}”";

    /// <summary>The reveal button: the selected profile's file, or the library folder.</summary>
    public static string RevealTitle(bool revealsFolder = false, bool editable = false) =>
        revealsFolder ? "Open Profiles Folder" : OperatingSystem.IsWindows() ? "Show in Explorer" : "Show in Files";

    /// <summary>The manager's status line: the active profile, the firm profile, where the library is.</summary>
    public static string ManagerStatus(string active, string firm, string firmPath, string directory) =>
        string.Join(" · ", new[]
        {
            Description(active, firm) is { } d ? "In use: " + d : "No profile in use",
            firmPath.Length > 0 ? "Firm profile: " + Path.GetFileName(firmPath) : null,
            "Saved in " + directory,
        }.OfType<string>());

    /// <summary>"Name (Firm)", or null with no active profile.</summary>
    public static string? Description(string active, string firm) =>
        active.Length == 0 ? null : firm.Length > 0 ? $"{active} ({firm})" : active;

    public static bool ReadoutMuted(string? readout) => string.IsNullOrEmpty(readout);

    /// <summary>The firm profile's path for the settings, with the home folder as "~"; a long path
    /// can give only its file and parent folder.</summary>
    public static string FirmPathText(string path, string home, bool elidesParentFolder = false, bool editing = false)
    {
        if (path.Length == 0) return editing ? "" : "None";
        var shown = home.Length > 0 && path.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? "~" + path[home.Length..] : path;
        if (!elidesParentFolder) return shown;
        var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
        return parent.Length > 0 && shown.Length > 60 ? "…" + Path.DirectorySeparatorChar + parent + Path.DirectorySeparatorChar + Path.GetFileName(path) : shown;
    }

    public static string ClearTip(string path) =>
        path.Length > 0 ? "Stop following the firm profile; your setup stays as it is" : "No firm profile is chosen";

    /// <summary>The welcome window's line, or null with no profile in use.</summary>
    public static string? WelcomeLabel(string active, string firm) =>
        Description(active, firm) is { } d ? "Profile: " + d : null;
}
