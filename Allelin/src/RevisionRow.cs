using System.Globalization;

namespace Allelin;

/// <summary>One row of the revision schedule: a revision with its date, description and the clouds tagged
/// with it, whether it is the current one; or an orphan row, clouds tagged with a number the schedule does
/// not hold.</summary>
internal sealed record RevisionRow(string Number, string Date, string Description, int Clouds, bool IsCurrent, bool IsOrphan)
{
    public string CurrentMark => IsCurrent ? "●" : "";

    public string DescriptionText => IsOrphan ? "(not in the schedule)" : Description;

    public string CloudsText(CultureInfo culture) => Clouds.ToString("N0", culture);
}
