using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// Where Allelin's event properties may come from. The receiver
/// (`telemetry-design.md` §Receiver) refuses anything that isn't an enum string
/// or a rounded count, so these builders are the only way in — and the only
/// place to grow the list. No document path, paragraph, text selection, search
/// query, color, metadata value or license key, ever.
/// </summary>
internal static class TelemetryModel
{
    public const int ExceptionsPerSession = 20;

    // Where a command was invoked from.
    public const string ViaMenu = "menu";
    public const string ViaShortcut = "shortcut";
    public const string ViaPalette = "palette";
    public const string ViaToolbar = "toolbar";
    public const string ViaContext = "context";

    // Where the buy sheet was opened.
    public const string WhereBuySheet = "buy_sheet";
    public const string WhereBadge = "badge";
    public const string WhereWelcome = "welcome";
    public const string WhereGatedCommand = "gated_command";
    public const string WhereTrialEnded = "trial_ended";

    // Where a license window was opened from.
    public const string WhereMenu = "menu";
    public const string WhereLicenseWindow = "license_window";
    public const string WhereFirmPacks = "firm_packs";
    public const string WhereSeatsFull = "seats_full";

    /// <summary>
    /// Personal mail providers never count as a firm: a seat owned by one is the
    /// person signed in on one machine, and grouping a customer by it would
    /// stitch unrelated people together.
    /// </summary>
    public static readonly HashSet<string> PersonalDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "hotmail.co.uk",
        "live.com", "msn.com", "icloud.com", "me.com", "mac.com", "yahoo.com", "yahoo.co.uk",
        "aol.com", "proton.me", "protonmail.com", "gmx.com", "gmx.de", "gmx.net", "web.de",
        "mail.com", "zoho.com", "yandex.com", "fastmail.com",
    };

    /// <summary>Lower-case, underscore-for-anything-else, capped at 60.</summary>
    public static string Key(string name)
    {
        // Blank or whitespace-only names give an empty key. Any character outside ASCII a-z and
        // 0-9, accented letters included, becomes one underscore, and runs of them collapse. For
        // example, "Export PDF…" becomes "export_pdf".
        if (string.IsNullOrWhiteSpace(name)) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var ch in name.Trim().ToLowerInvariant())
        {
            bool letter = ch is >= 'a' and <= 'z';
            bool alnum = letter || ch is >= '0' and <= '9';
            if (alnum) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        var key = sb.ToString().Trim('_');
        // Cutting at 60 can leave a trailing underscore, which is trimmed, so a cut key may be
        // shorter than 60.
        return key.Length <= 60 ? key : key[..60].TrimEnd('_');
    }

    /// <summary>
    /// Zero and negative counts fall into "1", so this never actually returns null.
    /// </summary>
    public static string? PagesBand(int pages) => pages switch
    {
        <= 1 => "1", <= 10 => "2-10", <= 50 => "11-50", <= 200 => "51-200", _ => "201+",
    };

    /// <summary>Null for an unknown size, so the property is simply absent.</summary>
    public static string? SizeBand(long? bytes) => bytes switch
    {
        null or < 0 => null,
        < 1 << 20 => "<1MB",
        < 10 << 20 => "1-10MB",
        < 50 << 20 => "10-50MB",
        < 200 << 20 => "50-200MB",
        _ => "200MB+",
    };

    /// <summary>
    /// The company a signed-in machine belongs to — the email's domain when there
    /// is a work one, otherwise the account's own name — together with that name
    /// as it's written. Null for a bare-key license, which has no account behind
    /// it: nothing to group on, and nothing to show.
    /// </summary>
    public static (string key, string name)? Firm(string? email, string? licensee)
    {
        var name = (licensee ?? "").Trim();
        var address = (email ?? "").Trim();
        int at = address.LastIndexOf('@');
        if (at > 0 && at < address.Length - 1)
        {
            var domain = address[(at + 1)..].ToLowerInvariant();
            if (!PersonalDomains.Contains(domain))
                return (domain, name.Length > 0 && !name.Contains('@') ? name : domain);
        }
        return name.Length > 0 && !name.Contains('@') ? (Key(name), name) : null;
    }

    /// <summary>
    /// Paths into <c>{path}</c> first — the whole point, since a report is the PDF
    /// being worked on — then the names people type.
    /// </summary>
    public static string ScrubText(string? s)
    {
        var p = BugReportDiagnostics.ScrubPaths(s);
        return QuotedWords.Replace(p, "\"…\"");
    }

    /// <summary>
    /// Matches straight "…" and curly “…” pairs only. A quote with no closing partner, or single
    /// quotes, is left alone.
    /// </summary>
    private static readonly Regex QuotedWords = new(@"""[^""]*""|“[^”]*”");

    /// <summary>
    /// Messages, types and values go through <see cref="ScrubText"/>. Local paths
    /// in frames are cut to the file name and source context lines are dropped;
    /// a fatal exception is marked unhandled.
    /// </summary>
    public static void ScrubException(Dictionary<string, object> p)
    {
        // Only string values are replaced. Other value types pass through untouched.
        foreach (var key in new[] { "$exception_message", "$exception_type" })
            if (p.TryGetValue(key, out var v) && v is string s) p[key] = ScrubText(s);

        // Only a boxed boolean true counts. The string "true" does not mark the exception fatal.
        bool fatal = p.TryGetValue("fatal", out var f) && f is true;
        // Any other shape of exception list is skipped entirely, so its values and frame paths are
        // not scrubbed.
        if (!p.TryGetValue("$exception_list", out var lv)
            || lv is not IEnumerable<Dictionary<string, object>> list) return;
        foreach (var item in list)
        {
            if (item.TryGetValue("value", out var v) && v is string s) item["value"] = ScrubText(s);
            if (fatal && item.TryGetValue("mechanism", out var m)
                && m is Dictionary<string, object> mech) mech["handled"] = false;
            if (!item.TryGetValue("stacktrace", out var st)
                || st is not Dictionary<string, object> stack
                || !stack.TryGetValue("frames", out var fv)
                || fv is not IEnumerable<Dictionary<string, object>> frames) continue;
            foreach (var frame in frames)
            {
                if (frame.TryGetValue("abs_path", out var ap) && ap is string path)
                    frame["abs_path"] = path[(path.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
                // Removing an absent key does nothing, so frames without context are fine.
                frame.Remove("pre_context");
                frame.Remove("context_line");
                frame.Remove("post_context");
            }
        }
    }

    public static string? Email(string? email)
    {
        // Only the presence of '@' is checked. The address is lowercased so one person maps to one
        // value.
        var e = (email ?? "").Trim().ToLowerInvariant();
        return e.Contains('@') ? e : null;
    }

    /// <summary>
    /// A key's seat limit and its count at the last check, as properties; the
    /// next check overwrites both.
    /// </summary>
    public static Dictionary<string, object> SeatsProperties(int? limit, int? usage)
    {
        var p = new Dictionary<string, object>();
        // A missing or zero limit omits both limit properties. A usage of zero is still reported.
        if (limit is > 0)
        {
            p["activation_limit"] = limit.Value;
            p["seats"] = UpgradeCopy.Seats(limit.Value);
        }
        if (usage is >= 0) p["activation_usage"] = usage.Value;
        return p;
    }

    /// <summary>Which verdict a file failed, rather than its text — messages carry the key, and keys aren't counted.</summary>
    public static string ActivationFailure(string? reason, bool noAnswer)
    {
        // Curly apostrophes are folded so "isn’t" matches the "isn't" checks below.
        var text = (reason ?? "").Trim().ToLowerInvariant().Replace('’', '\'');
        // With no answer, the reason only tells "not_open" apart from "offline".
        if (noAnswer) return text.Contains("purchasing opens soon", StringComparison.Ordinal)
            ? "not_open"
            : "offline";
        // The checks run in order and the first match wins. For example, a reason mentioning both
        // "disabled" and "expired" reports "disabled".
        if (text == "enter your license key.") return "empty";
        if (text.Contains("disabled", StringComparison.Ordinal)) return "disabled";
        if (text.Contains("expired", StringComparison.Ordinal)) return "expired";
        if (text.Contains("already active on", StringComparison.Ordinal) || UpgradeCopy.IsSeatsFull(text)) return "limit";
        if (text.Contains("isn't for", StringComparison.Ordinal)) return "not_allelin";
        if (text.Contains("wasn't found", StringComparison.Ordinal)
                || text.Contains("isn't valid", StringComparison.Ordinal)
                || text.Contains("activation was removed", StringComparison.Ordinal)) return "invalid";
        return "unknown";
    }

    /// <summary>
    /// Which command a menu click actually ran. The palette and toolbar carry
    /// their own ids; the menu bar doesn't, so a title has to be matched against
    /// the catalogue — and anything that isn't a Allelin command is simply not
    /// counted.
    /// </summary>
    public static string? CommandId(KeyCatalog catalog, string? title, string? path = null)
        => string.IsNullOrWhiteSpace(title)
            ? null
            : MenuMatcher.Match(catalog, [(path ?? "", title)])[0]?.Id;

    public enum Mode { Off, Send, Print }

    /// <summary>
    /// What the switches add up to. <c>ALLELIN_TELEMETRY=off</c> or a policy that
    /// says no wins over everything, and <c>print</c> is the receiverless
    /// stand-in a test can read; otherwise sending needs the setting and a
    /// project key, and <c>on</c> is the one way a test run sends at all.
    /// </summary>
    public static Mode Decide(string? env, string projectKey, bool setting,
        bool? policy, bool testRun)
    {
        var e = (env ?? "").Trim().ToLowerInvariant();
        // An explicit "off" or a policy of false wins even over "print". A null policy means no
        // policy and blocks nothing.
        if (e == "off" || policy == false) return Mode.Off;
        // "print" needs neither the setting nor a project key.
        if (e == "print") return Mode.Print;
        if (!setting || projectKey.Length == 0) return Mode.Off;
        // A test run sends only when the variable says exactly "on".
        if (testRun && e != "on") return Mode.Off;
        return Mode.Send;
    }
}
