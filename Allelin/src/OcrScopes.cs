namespace Allelin;

/// <summary>Which sheets Recognize Text offers first: those without text, when there are any; else the sheet
/// in view.</summary>
internal static class OcrScopes
{
    public static OcrScope Default(int untexted) => untexted > 0 ? OcrScope.Untexted : OcrScope.Current;
}
