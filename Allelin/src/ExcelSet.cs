using System.Collections.Generic;

namespace Allelin;

/// <summary>The files of a set an Excel export covers, each with the name it shows under, and which of them is open.</summary>
internal sealed record ExcelSet(IReadOnlyList<(string Path, string Name)> Files, string OpenKey);
