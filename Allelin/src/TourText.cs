namespace Allelin;

/// <summary>The tour's own words outside its steps.</summary>
internal static class TourText
{
    public static string AskOwnDocument(string name) =>
        $"The tour can run on “{name}” instead. It shows where things are; nothing in the drawing changes unless you change it.";
}
