namespace Allelin;

/// <summary>The page's "thumbnail" message: a sheet's preview image (decoded from its data URL), or none.</summary>
internal sealed record SheetThumbnail(int Index, byte[]? Image);
