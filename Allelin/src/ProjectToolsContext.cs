using System;
using System.Collections.Generic;

namespace Allelin;

/// <summary>What the Tool Chest manager knows of the document's sync project: whether there is one, its name, and the tools shared in it.</summary>
internal sealed record ProjectToolsContext(bool Synced, string Project, IReadOnlyList<ToolPreset> Shared)
{
    /// <summary>No sync project: nothing to share with.</summary>
    public static ProjectToolsContext None { get; } = new(false, "", Array.Empty<ToolPreset>());
}
