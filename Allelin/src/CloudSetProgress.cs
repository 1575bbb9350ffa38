namespace Allelin;

/// <summary>Open Set from Cloud's progress: the file downloading, its place in the set, and its bytes.</summary>
internal readonly record struct CloudSetProgress(string Name, int Index, int Count, CloudProgress Bytes);
