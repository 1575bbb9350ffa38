namespace Allelin;

/// <summary>The rows of the Windows program's search results list: a file's header, a sheet's,
/// the markups' header, a text hit and a markup (model) hit.</summary>
internal enum SearchItemKind { FileHeader, SheetHeader, ModelHeader, Hit, ModelHit }
