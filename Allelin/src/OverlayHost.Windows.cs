using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the Windows Overlay Pages dialog needs from the window that opens it.</summary>
internal sealed record OverlayHost(
    OverlayContext Context,
    Func<string, string> UrlFor,
    Func<string, Task<(int Count, string? Error)>> CountSheets,
    Func<JsonObject, Task<PageCallResult>> SourceImage,
    Func<JsonObject, Task<PageCallResult>> Preview,
    Func<IWin32Window, string, string?> AskSavePath,
    Action Release);
