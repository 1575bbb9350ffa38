using System;
using System.Text.Json;

namespace Allelin;

/// <summary>The page's "editText" message: a note for the status band about text being edited (why a box can't be typed into, say).</summary>
internal static class EditTextNote
{
    public static readonly TimeSpan Time = TimeSpan.FromSeconds(6);

    public static string? Note(JsonElement m) => RfiRules.Str(m, "note").Trim() is { Length: > 0 } note ? note : null;
}
