using System.Globalization;

namespace Allelin;

/// <summary>
/// The Reduce File Size sheet's state: the choices, and the last size check against them. A
/// change of choices drops the result, so nothing is written that wasn't checked.
/// </summary>
internal sealed class ReduceModel(ReduceOptions options, long originalSize, bool canReplace)
{
    private ReduceReport? _report;

    public ReduceOptions Options { get; set; } = options;

    public bool Checking { get; private set; }

    public string? Error { get; private set; }

    /// <summary>A checked result that makes the file smaller can be written.</summary>
    public bool CanWrite => !Checking && _report is { } r && r.Size > 0 && (originalSize <= 0 || r.Size < originalSize);

    public bool CanReplace => canReplace && CanWrite;

    public bool CustomEnabled => Options.IsCustom;

    /// <summary>The headline: the sizes before and after, or what to do next.</summary>
    public string Result =>
        Checking ? "Checking…"
        : Error is not null ? "The size couldn't be checked"
        : _report is { } r ? Size(originalSize) + " → " + Size(r.Size)
        : originalSize > 0 ? "Now " + Size(originalSize) + ". Check what it comes to."
        : "Check what the file comes to.";

    /// <summary>The line under it: the saving, the pictures made smaller, or the error.</summary>
    public string Detail =>
        Error ?? (_report is not { } r || Checking ? ""
            : originalSize > 0 && r.Size >= originalSize ? "These choices don't make the file smaller."
            : (originalSize > 0
                ? string.Create(CultureInfo.InvariantCulture, $"{Math.Round(100.0 * (originalSize - r.Size) / originalSize)}% smaller")
                : "")
              + (r.Pictures > 0 ? string.Create(CultureInfo.InvariantCulture, $"; {r.Pictures} pictures made smaller") : ""));

    /// <summary>The choices moved: the last result no longer stands.</summary>
    public void Changed()
    {
        _report = null;
        Error = null;
    }

    public void BeginCheck()
    {
        Checking = true;
        _report = null;
        Error = null;
    }

    public void Succeed(ReduceReport report)
    {
        Checking = false;
        _report = report;
    }

    public void Fail(string error)
    {
        Checking = false;
        Error = error;
    }

    public static string Size(long bytes) => bytes switch
    {
        >= 1024 * 1024 => (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
        >= 1024 => (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB",
        _ => bytes.ToString(CultureInfo.InvariantCulture) + " bytes",
    };
}
