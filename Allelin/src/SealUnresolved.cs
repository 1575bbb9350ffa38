namespace Allelin;

/// <summary>A preset that names a picture the Tool Chest no longer has, or nothing to put on a sheet.</summary>
internal sealed class SealUnresolved(string message) : Exception(message);
