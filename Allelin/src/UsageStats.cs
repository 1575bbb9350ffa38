using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Allelin;

// The app's event taxonomy, as pure functions: usage shapes as fixed words instead of values,
// failure events with a fixed vocabulary, and the classifier that turns failure messages into
// one of those words.
internal static class UsageStats
{
    // The page's tool-use counts ({ "counts": { "annot.Square": 3 } }). Shape only: the part before
    // the first dot is the group, after it the tool; keys without both parts and counts that are not
    // positive integers are dropped.
    public static IReadOnlyList<(string Group, string Tool, int Count)> Counts(JsonElement m)
    {
        var result = new List<(string Group, string Tool, int Count)>();
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("counts", out var counts) ||
            counts.ValueKind != JsonValueKind.Object) return result;
        foreach (var prop in counts.EnumerateObject())
        {
            var dot = prop.Name.IndexOf('.');
            if (dot <= 0 || dot == prop.Name.Length - 1) continue;
            if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var count) && count > 0)
                result.Add((prop.Name[..dot], prop.Name[(dot + 1)..], count));
        }
        return result;
    }

    // Failure messages are {type:"…Failed", operation, reason} plus optional fixed words: the
    // OS code ("win32:32", "posix:28"), the file's size class and the first bytes. Returns null
    // for shapes that fit none, and for cancels.
    public static (string Operation, string Reason, string? Code, string? SizeClass, string? FirstBytes)? Failure(JsonElement m)
    {
        // Ordinal and case-sensitive: "saveFailed" qualifies, "savefailed" does not.
        if (!PageMessage.Type(m).EndsWith("Failed", StringComparison.Ordinal)) return null;
        var operation = PageMessage.Str(m, "operation");
        if (string.IsNullOrEmpty(operation)) return null;
        var reason = PageMessage.Str(m, "reason");
        reason = IsReasonWord(reason) ? reason! : "unknown";
        // Cancels produce no event at all, and Properties refuses them too.
        if (reason == "cancelled") return null;
        // The OS code passes only as a code word; otherwise it is left out and the event is still
        // sent.
        var code = IsCodeWord(PageMessage.Str(m, "osCode")) ? PageMessage.Str(m, "osCode") : null;
        // Size class and first bytes become null unless they are fixed words, and Properties
        // filters them again.
        return (operation, reason, code, FixedWord(PageMessage.Str(m, "sizeClass")), FixedWord(PageMessage.Str(m, "firstBytes")));
    }

    // A word the page may send straight through (anything else is dropped before it becomes an
    // event property): lowercase letters, digits, and underscores.
    public static string? FixedWord(string? word)
        => word is [_, ..] && word.Length <= 12 && word.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
            ? word : null;

    // The failure event's properties (cancels send none): operation, reason, and, when given,
    // the code (IsCodeWord), size class (FixedWord) and first bytes (FixedWord).
    public static IReadOnlyDictionary<string, object>? Properties(
        string operation, string reason, string? code = null, string? sizeClass = null, string? firstBytes = null)
    {
        if (reason == "cancelled") return null;
        var properties = new Dictionary<string, object> { ["operation"] = operation, ["reason"] = reason };
        // IsCodeWord is false for null, so the null-forgiving operator holds here.
        if (IsCodeWord(code)) properties["code"] = code!;
        // Event keys are snake_case, unlike the page message's sizeClass and firstBytes.
        if (FixedWord(sizeClass) is { } size) properties["size_class"] = size;
        if (FixedWord(firstBytes) is { } bytes) properties["first_bytes"] = bytes;
        return properties;
    }

    /// <summary>
    /// A code word (Code, osCode) is 1 to 64 characters of letters in either case, digits and _ - .
    /// / :, enough for "win32:32" or "dotnet:IOException". Null and empty fail.
    /// </summary>
    public static bool IsCodeWord(string? word)
        => word is [_, ..] && word.Length <= 64 && word.All(c =>
            c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.' or '/' or ':');

    // The coarse code of a native failure, walked through the whole inner exception chain (the
    // innermost match wins): "win32:<n>" from the Win32 facility's HResults on Windows,
    // "posix:<n>" from an IOException's errno elsewhere, "hresult:<x>" for other HResults except
    // E_FAIL and .NET's generic IO and exception codes, else "dotnet:<type name>" (for a
    // SaveRefusedException, the wrapped exception's type). Null when that is no code word.
    public static string? Code(Exception? error) => Code(error, OperatingSystem.IsWindows());

    internal static string? Code(Exception? error, bool windows)
    {
        if (error is null) return null;
        string? code = null;
        // Each level that yields a code overwrites the previous one, so the innermost match wins.
        // A level that yields nothing keeps the code found further out.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            var hResult = current.HResult;
            // Severity bit plus facility 7, so 0x80070020 gives "win32:32". Off Windows this
            // branch still catches such HResults and leaves the code unchanged, so they never
            // reach the hresult branch.
            if ((uint)hResult >> 16 == 0x8007)
            {
                // Win32 facility: the low word is the Win32 error code
                if (windows) code = $"win32:{hResult & 0xFFFF}";
            }
            else if (current is IOException && !windows && hResult is > 0 and <= 255)
            {
                // exact errno only from IOException
                code = $"posix:{hResult}";
            }
            else if (hResult != 0 && hResult is not -2147467259 and not -2146232800 and not -2146233088)
            {
                // skipped: 0x80004005 E_FAIL, 0x80131620 COR_E_IO, 0x80131500 COR_E_EXCEPTION
                code = $"hresult:{hResult:x8}";
            }
        }
        // When the chain gives no code, the outermost type names the failure, except that a
        // SaveRefusedException gives the type it wraps.
        var result = code ?? "dotnet:" + (error is SaveRefusedException && error.InnerException is { } inner ? inner.GetType().Name : error.GetType().Name);
        // Generic type names carry a backtick ("Task`1"), which IsCodeWord rejects, so such
        // failures report no code.
        return IsCodeWord(result) ? result : null;
    }

    // A reason word the pages may send straight through (fixed vocabulary, never user content): lowercase letters and underscores.
    public static bool IsReasonWord(string? word)
        => word is [_, _, ..] && word.Length <= 24 && word.All(c => c is >= 'a' and <= 'z' or '_');

    // The reason of a failure: the exception type first, then the OS code of an IOException, then
    // the reason of the inner exception, and only then the message.
    public static string Reason(Exception? error)
    {
        // Arm order matters. FileNotFound, DirectoryNotFound, DriveNotFound and PathTooLong
        // exceptions are IOExceptions and must stay ahead of the IoReason arm, and the timeout arm
        // must precede the general cancel arm.
        switch (error)
        {
            case null: return "unknown";
            // A SaveRefusedException's own reason is returned as is; without one it falls through
            // to the later arms.
            case SaveRefusedException { Reason: { } refused }: return refused;
            case TaskCanceledException { InnerException: TimeoutException }: return "offline";
            case TaskCanceledException or OperationCanceledException: return "cancelled";
            case UnauthorizedAccessException: return "permission";
            case FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException: return "missing";
            case PathTooLongException: return "path_too_long";
            case OutOfMemoryException: return "too_large";
            case InvalidDataException: return "incomplete";
            case HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }: return "permission";
            case HttpRequestException { StatusCode: >= HttpStatusCode.InternalServerError }: return "server";
            case HttpRequestException { StatusCode: null }: return "offline";
            // IoReason returns null for unmapped codes, so the IOException falls on to its inner
            // exception and then its message.
            case IOException io when IoReason(io) is { } io_reason: return io_reason;
            // An inner "unknown" is ignored so that the outer message still gets a chance.
            case Exception { InnerException: { } inner } when Reason(inner) is { } inner_reason && inner_reason != "unknown": return inner_reason;
        }
        return Reason(error.Message);
    }

    // The reason of an OS-backed IOException: the Win32 facility's code (winerror.h) mapped to the
    // reason words, or the plain POSIX errno on Linux. Null for codes outside the table.
    public static string? IoReason(IOException io)
    {
        var code = io.HResult;
        // Win32-facility HResults are mapped on every OS, while the errno table below applies only
        // on Linux.
        if ((uint)code >> 16 == 0x8007)
            return (code & 0xFFFF) switch
            {
                0x27 or 0x70 => "disk_full",                 // HANDLE_DISK_FULL, DISK_FULL
                0x20 or 0x21 or 0x12F or 0x4C8 => "locked",  // SHARING_VIOLATION, LOCK_VIOLATION, DELETE_PENDING, USER_MAPPED_FILE
                0x497 or 0x498 or 0x499 => "replace_failed", // UNABLE_TO_REMOVE_REPLACED, UNABLE_TO_MOVE_REPLACEMENT(_2)
                0x5 or 0x41 or 0x4C3 or 0x52E or 0x533 or 0x569 or 0x775 => "permission",   // ACCESS_DENIED, NETWORK_ACCESS_DENIED and the sign-in failures of network shares
                0x13 => "read_only",                         // WRITE_PROTECT
                0x2 or 0x3 or 0xF or 0x15 => "missing",      // FILE_NOT_FOUND, PATH_NOT_FOUND, INVALID_DRIVE, NOT_READY
                0xCE => "path_too_long",                     // FILENAME_EXCED_RANGE
                0xDF or 0x299 => "too_large",                // FILE_TOO_LARGE, FILE_SYSTEM_LIMITATION
                0xE1 or 0xE2 => "antivirus",                 // VIRUS_INFECTED, VIRUS_DELETED
                0x780 => "cloud_files",                      // CANT_ACCESS_FILE
                // network paths, shares and connections
                0x33 or 0x34 or 0x35 or 0x36 or 0x37 or 0x38 or 0x3A or 0x3B or 0x40 or 0x42 or 0x43 or 0x47 or 0x79 or
                    0x4B3 or 0x4C6 or 0x4C9 or 0x4CA or 0x4CB or 0x4CD or 0x4CE or 0x4CF or 0x4D0 or 0x4D1 or 0x4D3 or 0x4D4 or
                    0x8CA => "network",
                0x17 or 0x1E3 or 0x45D => "io_error",        // CRC, DEVICE_HARDWARE_ERROR, IO_DEVICE
                0x4C7 => "cancelled",                        // CANCELLED
                var win32 when win32 is >= 358 and <= 398 => "cloud_files",   // the cloud file provider errors
                _ => null,
            };
        // Errno values lie in 1..255, so any other HResult is not an errno.
        if (!OperatingSystem.IsLinux() || code is <= 0 or > 255) return null;
        return code switch
        {
            28 or 122 => "disk_full",                    // ENOSPC, EDQUOT
            1 or 13 => "permission",                     // EPERM, EACCES
            30 => "read_only",                                // EROFS
            11 or 16 or 26 => "locked",                       // EAGAIN, EBUSY, ETXTBSY
            2 or 6 or 19 or 20 => "missing",                  // ENOENT, ENXIO, ENODEV, ENOTDIR
            36 => "path_too_long",                            // ENAMETOOLONG
            27 => "too_large",                                // EFBIG
            100 or 101 or 103 or 104 or 107 or 110 or 112 or 113 or 116 => "network",   // net down/unreachable, connection aborted/reset, not connected, timed out, host down/unreachable, stale handle
            5 => "io_error",                                  // EIO — device-level failure
            _ => null,
        };
    }

    // The message gazetteer behind the code mapping: error words from the OS, the libraries and
    // the app itself, tried in order, case-insensitively; the first hit wins.
    public static string Reason(string? message)
    {
        if (string.IsNullOrEmpty(message)) return "unknown";
        // The order decides overlaps: any message with "cancel" or "abort" is a cancel, whatever
        // else it says.
        if (Mentions(@"cancel|abort", message)) return "cancelled";
        if (Mentions("password|security handler|encrypt", message)) return "password";
        if (Mentions("no space|disk (is )?full|(not|isn.t) enough (disk )?space|out of space|ENOSPC|quota", message)) return "disk_full";
        if (Mentions("locked|in use|being used by another|sharing violation|EBUSY", message)) return "locked";
        // Read-only wording counts as permission here, while IoReason reports EROFS and
        // WRITE_PROTECT as read_only.
        if (Mentions("permission|not permitted|access (is |to the path .* is )?denied|read-?only|EACCES|EPERM|unauthori[sz]ed|protected|forbid|no member key", message)) return "permission";
        if (Mentions("too large|too big|out of memory|allocation|maximum call stack|invalid (typed )?array length|invalid string length", message)) return "too_large";
        if (Mentions("no such file|not found|doesn.t exist|does not exist|ENOENT|moved or deleted|could not find|no longer there", message)) return "missing";
        if (Mentions("damaged|isn.t a PDF|not a PDF|%PDF|no pages|no document catalog|corrupt|is empty", message)) return "damaged";
        // HTTP 401/403 is a sign-in problem, ahead of the network words
        if (Mentions(@"(failed|status|HTTP)[: ]+40[13]\b", message)) return "permission";
        // Network words come before server words, so "could not connect to server" gives offline.
        if (Mentions("offline|not connected|network|internet|could not connect|couldn.t connect|timed out|unreachable|host|load failed|failed to fetch", message)) return "offline";
        if (Mentions(@"server|(failed|status|HTTP)[: ]+5[0-9][0-9]\b", message)) return "server";
        return "unknown";
    }

    private static bool Mentions(string pattern, string message) =>
        Regex.IsMatch(message, pattern, RegexOptions.IgnoreCase);
}
