namespace Allelin;

/// <summary>The names of a profile's groups, as Import Profile lists them.</summary>
internal static class ProfileGroups
{
    public static string Title(ProfileGroup group) => group switch
    {
        ProfileGroup.ToolSets => "Tool sets",
        ProfileGroup.Columns => "Custom columns",
        ProfileGroup.Statuses => "Status values",
        ProfileGroup.Shortcuts => "Keyboard shortcuts",
        ProfileGroup.Views => "Markups List views",
        ProfileGroup.Standards => "Firm standards",
        _ => group.ToString(),
    };
}
