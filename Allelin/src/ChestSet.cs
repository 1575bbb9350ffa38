using System.Collections.Generic;

namespace Allelin;

/// <summary>A set of the Tool Chest: the tools stored under one set name. "My Tools" holds those stored without one.</summary>
internal sealed class ChestSet
{
    public const string MineTitle = "My Tools";

    public ChestSet(string name) => Name = name;

    /// <summary>The stored set name; empty for "My Tools".</summary>
    public string Name { get; set; }

    public bool IsMine => Name.Length == 0;

    public string Title => IsMine ? MineTitle : Name;

    public List<ChestTool> Tools { get; } = new();
}
