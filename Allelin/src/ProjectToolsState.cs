using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// A sync project's shared tools as the page last reported them: the server and project they
/// belong to and the tools. <see cref="None"/> before any report or outside a project.
/// </summary>
internal sealed record ProjectToolsState(string Server, string Project, IReadOnlyList<ToolPreset> Tools)
{
    public static readonly ProjectToolsState None = new("", "", []);

    /// <summary>Whether the menus show a Project Tools section: the project shares at least one tool.</summary>
    public bool Shown => Tools.Count > 0;
}
