using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Brings the window chrome's settings written by the earlier settings store under the names the
/// current one reads: the Markups List's pop-out frame, kept as <c>ListPanelFrame</c>, is read as
/// <c>TablePanelFrame</c>. Runs at start, before the settings are first read, and only touches
/// settings.json when there is something to move.
/// </summary>
internal static class ChromeMigration
{
    private static readonly (string Old, string New)[] Renamed = [("ListPanelFrame", "TablePanelFrame")];

    /// <summary>Migrates settings.json in the folder (null: the app's data folder), keeping a
    /// value already stored under the new name.</summary>
    public static void Migrate(string? folder)
    {
        // The folder AppSettings uses, worked out here so its settings aren't loaded before the move.
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            OperatingSystem.IsWindows() ? AppSettings.DataFolderName : "allelin");
        var file = Path.Combine(folder, "settings.json");
        try
        {
            if (!File.Exists(file) || JsonNode.Parse(File.ReadAllText(file)) is not JsonObject settings) return;
            var moved = false;
            foreach (var (old, now) in Renamed)
            {
                if (!settings.TryGetPropertyValue(old, out var value)) continue;
                settings.Remove(old);
                if (!settings.ContainsKey(now)) settings[now] = value;
                moved = true;
            }
            if (!moved) return;
            var temp = file + ".tmp";
            File.WriteAllText(temp, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file is left for the settings store, which keeps it aside itself.
            if (Program.Debug) Console.Error.WriteLine("[settings] migration: " + e.Message);
        }
    }
}
