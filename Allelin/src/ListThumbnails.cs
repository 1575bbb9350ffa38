namespace Allelin;

/// The thumbnail size choice for the Visible Pages list, stored in settings and as
/// the command's radio style: well width and well height per size.
internal static class ListThumbnails
{
    public static IReadOnlyList<(string Title, ListThumbnailSize Size)> Choices { get; } =
    [
        ("Small", ListThumbnailSize.Small),
        ("Medium", ListThumbnailSize.Medium),
        ("Large", ListThumbnailSize.Large)
    ];

    public const string SettingSmall = "small";
    public const string SettingMedium = "medium";
    public const string SettingLarge = "large";

    /// <summary>
    /// Empty or unrecognised stored text reads as Medium. Key maps each size back, so every size
    /// round-trips.
    /// </summary>
    public static ListThumbnailSize Parse(string stored) => stored switch
    {
        SettingSmall => ListThumbnailSize.Small,
        SettingLarge => ListThumbnailSize.Large,
        _ => ListThumbnailSize.Medium
    };

    public static string Key(ListThumbnailSize size) => size switch
    {
        ListThumbnailSize.Small => SettingSmall,
        ListThumbnailSize.Large => SettingLarge,
        _ => SettingMedium
    };

    /// The well width and height for each size.
    public static (int Width, int Height) Well(ListThumbnailSize size) => size switch
    {
        ListThumbnailSize.Small => (44, 32),
        ListThumbnailSize.Large => (108, 80),
        _ => (56, 44)
    };

    /// The row height the well height implies: the thumbnail's own plus the row's.
    public static int RowHeight(ListThumbnailSize size) => Well(size).Height + 6;

    /// One size up or down, or nothing past an end.
    public static ListThumbnailSize? Step(ListThumbnailSize size, int direction)
    {
        // Steps by the enum's numeric value, never more than one whatever the direction's size.
        // Zero returns the same size.
        var next = (int)size + Math.Sign(direction);
        // A value outside the enum gives null rather than wrapping round.
        return Enum.IsDefined(typeof(ListThumbnailSize), next) ? (ListThumbnailSize)next : null;
    }
}
