using System.Diagnostics;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests;

// The Windows program's command-line jobs, run as Allelin.exe under mono (and xvfb-run, from the
// test command), as the README starts it.
public class CommandLineTests
{
    static (int Code, string Out, string Err) Run(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Allelin.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "Allelin.exe " + string.Join(" ", args) + " did not end");
        return (process.ExitCode, stdout, stderr.Result);
    }

    [Fact]
    public void Version_prints_the_name_and_version()
    {
        var (code, output, _) = Run("--version");
        Assert.Equal(0, code);
        Assert.Matches(@"^Allelin PDF \d+(\.\d+)*\s*$", output);
    }

    [Fact]
    public void Qa_grid_describes_the_pane_and_sheet_grids()
    {
        var (code, output, _) = Run("--qa-grid");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "[qa-grid] " + FormGridStyle.Pane.QaDescription, "[qa-grid] " + FormGridStyle.Sheet.QaDescription },
            output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')));
    }

    [Fact]
    public void Shortcuts_md_writes_the_menus_shortcuts_page()
    {
        var (code, output, errors) = Run("--shortcuts-md");
        Assert.Equal(0, code);
        Assert.StartsWith("# Keyboard Shortcuts (Windows)\n", output);
        Assert.Contains("\n## File\n\n| Command | Keys |\n|---|---|\n| Open | ", output);
        // Two commands holding one chord are reported, never silently kept.
        Assert.DoesNotContain("[shortcuts] warning", errors);
    }
}
