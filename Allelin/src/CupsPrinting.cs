using System.Diagnostics;

namespace Allelin;

/// <summary>Printing through the CUPS command-line tools: lpstat lists the printers and the
/// default, lpoptions tells a printer's offers, lp sends a job.</summary>
internal static class CupsPrinting
{
    /// <summary>Whether lp can be run at all.</summary>
    public static bool Available => Find("lp") is not null;

    public static async Task<IReadOnlyList<string>> PrintersAsync()
    {
        var (ok, output) = await RunAsync("lpstat", ["-e"]);
        // lpstat -e gives one printer per line. Repeats are dropped, and a failure gives an empty
        // list.
        return ok ? output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList() : [];
    }

    /// <summary>The system's default printer, or null when it has none.</summary>
    public static async Task<string?> DefaultPrinterAsync()
    {
        var (ok, output) = await RunAsync("lpstat", ["-d"]);
        // The name is the text after the last colon. With no colon, empty text, or no "default
        // destination" phrase, the result is null.
        var colon = output.LastIndexOf(':');
        return ok && output.Contains("default destination", StringComparison.Ordinal) && colon >= 0
            && output[(colon + 1)..].Trim() is { Length: > 0 } name ? name : null;
    }

    public static async Task<PrinterInfo> InfoAsync(string printer)
    {
        var (ok, output) = await RunAsync("lpoptions", ["-p", printer, "-l"]);
        // A failed lpoptions is read as empty text, so the printer shows no papers and no duplex.
        return Cups.Info(printer, ok ? output : "");
    }

    /// <summary>Sends a job; whether lp took it, and what it said.</summary>
    public static Task<(bool, string)> SubmitAsync(IReadOnlyList<string> arguments) => RunAsync("lp", arguments);

    /// <summary>
    /// An unset PATH falls back to /usr/bin and /bin. The first directory holding a file by that
    /// name wins.
    /// </summary>
    private static string? Find(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin").Split(':')
            .Select(dir => Path.Combine(dir, tool)).FirstOrDefault(File.Exists);

    private static async Task<(bool, string)> RunAsync(string tool, IReadOnlyList<string> arguments)
    {
        // A missing tool reports failure with a message instead of throwing.
        if (Find(tool) is not { } exe) return (false, tool + " isn't installed.");
        var info = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument as it is, with no shell involved, so spaces and quotes
        // in titles or paths need no escaping.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(info)!;
            // Both streams are read before waiting for exit, so a tool filling one pipe can't
            // stall waiting on the other.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var text = (await output).Trim();
            var problem = (await error).Trim();
            // On failure the error stream's text is preferred, and the output is used only when it
            // is empty.
            return process.ExitCode == 0 ? (true, text) : (false, problem.Length > 0 ? problem : text);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return (false, e.Message);
        }
    }
}
