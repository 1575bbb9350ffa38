/*
 * Runs the built Allelin.exe under mono as a child process for each command-line switch and checks
 * its exit code and what it writes. Run captures standard output and standard error. It points
 * XDG_CONFIG_HOME and XDG_DATA_HOME at a fresh temporary folder so no run shares settings with
 * another run or with the user. OnePagePdf writes the small drawing that the accessibility dump
 * opens.
 */
using System.Diagnostics;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests;

// The Windows program's command-line jobs, run as Allelin.exe under mono (and xvfb-run, from the
// test command), as the README starts it.
public class CommandLineTests
{
    /// <summary>
    /// The arguments are joined with single spaces and never quoted, so a caller must quote any
    /// argument that holds spaces itself.
    /// </summary>
    static (int Code, string Out, string Err) Run(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Allelin.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Asks Mono to map Windows-style paths onto the Linux file system.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // Settings, recents and session files go to a folder of the test's own.
        var home = Path.Combine(Path.GetTempPath(), "allelin-cli-" + Guid.NewGuid().ToString("N"));
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        using var process = Process.Start(start)!;
        // Standard error is drained asynchronously while standard output is read to its end. This
        // stops the child from blocking on a full error pipe while the test waits on the output
        // pipe.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        // Fails after two minutes, naming the command that hung.
        Assert.True(process.WaitForExit(120_000), "Allelin.exe " + string.Join(" ", args) + " did not end");
        return (process.ExitCode, stdout, stderr.Result);
    }

    [Fact]
    public void Version_prints_the_name_and_version()
    {
        var (code, output, _) = Run("--version");
        Assert.Equal(0, code);
        // For example, "Allelin PDF 1.2.3" followed by a newline matches, because trailing
        // whitespace is allowed.
        Assert.Matches(@"^Allelin PDF \d+(\.\d+)*\s*$", output);
    }

    [Fact]
    public void Qa_grid_describes_the_pane_and_sheet_grids()
    {
        var (code, output, _) = Run("--qa-grid");
        Assert.Equal(0, code);
        // Blank lines are dropped and each line loses a trailing '\r', so output with either line
        // ending compares equal.
        Assert.Equal(new[] { "[qa-grid] " + FormGridStyle.Pane.QaDescription, "[qa-grid] " + FormGridStyle.Sheet.QaDescription },
            output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')));
    }

    [Fact]
    public void Shortcuts_md_writes_the_menus_shortcuts_page()
    {
        var (code, output, errors) = Run("--shortcuts-md");
        Assert.Equal(0, code);
        Assert.StartsWith("# Keyboard Shortcuts (Windows)\n", output);
        // Each menu becomes a level-two heading followed by a two-column Markdown table.
        Assert.Contains("\n## File\n\n| Command | Keys |\n|---|---|\n", output);
        Assert.Contains("\n| Open | Ctrl+O |\n", output);
        // Two commands holding one chord are reported, never silently kept.
        Assert.DoesNotContain("[shortcuts] warning", errors);
    }

    [Fact]
    public void Axdump_opens_the_drawing_and_reports_its_accessibility_tree_and_keys()
    {
        var folder = Path.Combine(Path.GetTempPath(), "allelin-ax-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var pdf = Path.Combine(folder, "drawing.pdf");
        File.WriteAllText(pdf, OnePagePdf());
        // The path is quoted because Run passes arguments through unquoted.
        var (code, _, errors) = Run("--axdump", "\"" + pdf + "\"");
        Assert.Equal(0, code);
        // The accessibility report goes to standard error, in lines tagged [ax] and [keys].
        var lines = errors.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // The window title is the file name followed by the program name.
        Assert.Contains("[ax] window \"drawing.pdf — Allelin PDF\"", lines);
        Assert.Contains(lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\[ax\] \d+ elements, \d+ named, \d+ unlabeled"));
        Assert.Contains(lines, l => l.StartsWith("[keys] keyboard at open: "));
    }

    // One blank sheet, with the cross-reference table a reader needs.
    static string OnePagePdf()
    {
        // Object 1 is the catalog, object 2 the page tree and object 3 the single page. Its
        // MediaBox of 1224 by 792 points is 17 by 11 inches.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] >>",
        };
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each object's byte offset is taken before it is written. All the text is ASCII, so
            // the builder's length equals the byte count.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // A single subsection starts at object 0 with 4 entries (three objects plus the free head
        // entry 0, generation 65535).
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
        // space, "n", a space and a newline.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // Size is 4 to match the table, and startxref gives the byte offset where "xref" begins.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToString();
    }
}
