using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The AI assistants settings the host reads: the mode, what may be shared, where changes go.</summary>
internal interface IMcpSettings
{
    /// <summary>"off", or how far assistants may go (see McpSettingsRules.Modes).</summary>
    string Mode { get; }
    /// <summary>Whether page pictures may be sent to an assistant.</summary>
    bool Pictures { get; }
    /// <summary>The folders an assistant may open documents from.</summary>
    IReadOnlyList<string> Folders { get; }
    bool Licensed { get; }
    /// <summary>Whether the first-connection notice has been shown.</summary>
    bool NoticeShown { get; set; }
    string AuthorName { get; }
    /// <summary>An assistant's changes go on a Draft layer instead of straight in.</summary>
    bool ChangesToDraft { get; }
    JsonObject ToolStyles();
    JsonArray ToolPresets();
}
