namespace Allelin;

/// <summary>One setting as the Command Palette finds it: its row's (or group's) title, the
/// Settings page it is on, its group, and for a switch whether it is on.</summary>
internal sealed record SettingEntry(string Title, SettingsPane Pane, string Group, Func<bool>? On = null);
