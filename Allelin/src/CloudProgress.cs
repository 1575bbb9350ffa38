namespace Allelin;

// Bytes so far against the reported size, where there is one. Used for uploads and
// downloads both.
internal readonly record struct CloudProgress(long Done, long? Total);
