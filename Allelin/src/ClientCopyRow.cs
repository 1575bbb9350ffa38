namespace Allelin;

/// <summary>One status, layer or subject the document's markups use, with how many markups carry it and,
/// for a layer, whether it is hidden.</summary>
internal sealed record ClientCopyRow(string Name, int Count, bool Hidden = false);
