namespace Allelin;

/// <summary>
/// What Sign Digitally was asked: the reason, location and contact the signature carries, whether to
/// lock the document, the appearance (a box, over a picture already on the sheet, or invisible), the
/// page, and which picture: the one on the sheet, or a saved one for the box.
/// </summary>
internal sealed record SignOptions(
    string Reason, string Location, string Contact, bool Lock, string Appearance, int Page,
    string? ExistingPicture, string? BoxPicture);
