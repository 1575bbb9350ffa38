using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Allelin;

/// <summary>What the Overlay Pages dialog needs from the window that opens it.</summary>
internal sealed record OverlayHost(
    Gtk.Window? Owner,
    OverlayContext Context,
    Func<string, string> UrlFor,
    Func<string, Task<(int Count, string? Error)>> CountSheets,
    Func<JsonObject, Task<PageCallResult>> Preview,
    Func<JsonObject, Task<PageCallResult>> SourceImage,
    Func<string, Task<string?>> AskSavePath,
    Action Release);
