/*
 * Starts the built program as a separate process for each test and checks what it prints, the
 * windows it shows on the X display, or how it answers on standard input. Each Run wraps one
 * dbus-run-session child with a temporary HOME, with the inherited XDG and ALLELIN overrides
 * cleared and ALLELIN_DEBUG set. It gathers standard output and standard error into locked buffers
 * as lines arrive. Tests either wait for the exit code with ExitAsync or poll a condition with
 * WaitForAsync, which fails early if the process ends. Disposing a Run kills its process tree and
 * deletes the home only if it made that home, so a second Run can share the first one's profile.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace Allelin.Tests.Start;

/// <summary>
/// The Linux program started the way its users start it: the built Allelin.dll beside the tests,
/// run as a process with a home of its own (a fresh profile: the edition the code gives a first
/// run, no licence) and a D-Bus session of its own (so no two runs share the application id), on
/// the test run's display.
/// </summary>
[Collection(nameof(ProgramStartTests))]
public partial class ProgramStartTests
{
    [Fact]
    public async Task VersionPrintsTheVersionLine()
    {
        // The expected line comes from the program's own UpdateFeed helper, so the check follows
        // whatever format the update code gives the version line.
        using var run = new Run("--version");
        Assert.Equal(0, await run.ExitAsync());
        // Each collected line is trimmed and compared whole, so a carriage return or stray spaces
        // around the printed line don't stop the match, but a line that merely contains the
        // version does not count.
        Assert.Contains(UpdateFeed.VersionLine(Updater.CurrentVersion), run.Out.Split('\n').Select(l => l.Trim()));
    }

    [Fact]
    public async Task ShortcutsMdPrintsEveryShortcutAsMarkdownAndExits()
    {
        using var run = new Run("--shortcuts-md");
        Assert.Equal(0, await run.ExitAsync());
        // Only the heading and two table rows are checked, in the "| Name | Keys |" form, and the
        // run must exit 0 without opening a window.
        Assert.Contains("# Keyboard Shortcuts (Linux)", run.Out);
        Assert.Contains("| Settings | Ctrl+, |", run.Out);
        Assert.Contains("| Command Palette | Ctrl+K |", run.Out);
    }

    [Fact]
    public async Task AxDumpPrintsTheAuditOfTheDocumentWindowAndExits()
    {
        // The document path follows the flag; the audit goes to standard error, which is why the
        // asserts read Err rather than Out.
        using var run = new Run("--axdump", Drawing(2));
        Assert.Equal(0, await run.ExitAsync());
        // The title pairs the file name with the application name, and Drawing always names its
        // file drawing.pdf, so this exact text is predictable.
        Assert.Contains("[ax] window \"drawing.pdf — Allelin PDF\"", run.Err);
        // The audit passes only when no tool key reaches a text field, so the count must be
        // exactly zero.
        Assert.Contains("[keys] tool keys reaching text fields: 0", run.Err);
    }

    [Fact]
    public async Task WelcomeShowsTheWelcomeWindow()
    {
        using var run = new Run("--welcome");
        // No exit is expected here: the test polls the top-level window names until the welcome
        // title appears, and Dispose then kills the run.
        await run.WaitForAsync(() => X11.WindowNames().Contains("Welcome to Allelin PDF"));
    }

    [Fact]
    public async Task McpBackgroundHoldsWindowlessAndAnswersTheBridge()
    {
        using var app = new Run("--mcp-background");
        // Run clears XDG_CONFIG_HOME and ALLELIN_MCP_DIR from the child's environment, so the
        // socket is looked for under the fresh HOME's .config folder.
        var socket = Path.Combine(app.Home, ".config", "allelin", "mcp", "mcp.sock");
        // Waiting for the socket file means the bridge is started only after the host has created
        // it.
        await app.WaitForAsync(() => File.Exists(socket));
        // The bridge gets the host's home and so the same profile, but runs in a D-Bus session of
        // its own. Its _ownHome is false, so disposing it leaves the home for the host's Run to
        // delete.
        using var bridge = new Run(app.Home, "--mcp");
        // One JSON-RPC initialize request is written as a single line and flushed to the bridge's
        // standard input.
        bridge.Input("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""");
        // A fresh profile has assistants off: the host answers, refusing.
        await bridge.WaitForAsync(() => bridge.Out.Contains("\"id\":1"));
        Assert.Contains("AI assistants are off", bridge.Out);
        // The host must still be running after it answers, and no window whose name contains the
        // application name may be on the display.
        Assert.False(app.Exited);
        Assert.DoesNotContain(X11.WindowNames(), n => n.Contains("Allelin PDF"));
    }

    [Theory]
    [InlineData(null, "{\"ok\":false,\"error\":\"cloud signing is off (ALLELIN_CLOUD_SIGNING=1)\"}")]
    [InlineData("1", "{\"ok\":false,\"error\":\"csc, token, credentialID, data and out are needed\"}")]
    public async Task SignCloudAnswersItsOkLine(string? flag, string line)
    {
        // A null home gives a fresh profile. The flag sets ALLELIN_CLOUD_SIGNING only when it
        // isn't null, so the first case runs with the variable cleared and the second with "1".
        using var run = new Run(null, ["--sign-cloud", "{}"], flag);
        // An empty JSON spec fails in both cases: it is refused when signing is off, and rejected
        // for missing fields when signing is on. Either way the exit code is 1.
        Assert.Equal(1, await run.ExitAsync());
        Assert.Contains("[sign-cloud] " + line, run.Err);
    }

    [Fact]
    public async Task APdfOnTheCommandLineOpensInAWindowAndShowsItsSheets()
    {
        // Drawing(2) makes two sheets, which is why the status band must read "Sheet 1 of 2".
        using var run = new Run(Drawing(2));
        // The page said "ready", was sent the document, and its first sheet reached the status
        // band (ALLELIN_DEBUG prints the band as it changes).
        await run.WaitForAsync(() => run.Err.Contains("place \"Sheet 1 of 2\""));
    }

    [Fact]
    public async Task APictureOpensAgainAfterTheDrawingViewStops()
    {
        // The picture gets a temporary folder of its own and a file name with a space in it.
        var picture = Path.Combine(Directory.CreateTempSubdirectory("allelin-start-picture-").FullName, "site photo.png");
        // Fixed bytes, decoded from base64, are written as the picture's content.
        File.WriteAllBytes(picture, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        using var run = new Run(picture);
        await run.WaitForAsync(() => run.Err.Contains("place \"Sheet 1 of 1\""));
        // The error buffer's length at this point marks where output after the kill begins, so the
        // later checks read only what the restarted view prints.
        int at = run.Err.Length;
        // Only WebKit web processes that descend from this run's process are killed.
        run.KillWebProcess();
        // The restarted view opens the picture again, not its untitled PDF path.
        await run.WaitForAsync(() => run.Err[at..] is var e && e.Contains("terminated") && (e.Contains("place \"Sheet 1 of 1\"") || e.Contains("Couldn't open")));
        // The wait also ends on "Couldn't open", so a failed reopen fails here with the output
        // shown, instead of waiting out the two-minute timeout.
        Assert.DoesNotContain("Couldn't open", run.Err[at..]);
    }

    /// <summary>A drawing of this many sheets, in a folder of its own.</summary>
    internal static string Drawing(int sheets)
    {
        // Each call makes a new temporary folder, so the file can always be named drawing.pdf
        // without clashing; the --axdump title check depends on that name.
        var path = Path.Combine(Directory.CreateTempSubdirectory("allelin-start-pdf-").FullName, "drawing.pdf");
        File.WriteAllBytes(path, TestPdf.Drawing(sheets));
        return path;
    }

    /// <summary>One run of the program: <c>dbus-run-session -- dotnet Allelin.dll …</c>.</summary>
    internal sealed class Run : IDisposable
    {
        /// <summary>The program's own build output (the copy beside the tests runs on the tests'
        /// frameworks, which lend it assemblies the program alone doesn't have): bin/Allelin/debug
        /// beside bin/Allelin.Tests/debug under an artifacts path, else
        /// Allelin/linux/bin/Debug/net10.0 for tests/Allelin.Tests/bin/Debug/net10.0.</summary>
        private static readonly string Program = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "..", "..", "Allelin", Path.GetFileName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "Allelin", "linux", "bin",
                Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!, "net10.0"),
        }.Select(d => Path.GetFullPath(Path.Combine(d, "Allelin.dll"))).First(File.Exists);

        private readonly Process _process;
        /// <summary>
        /// Both buffers are appended from the process's reader callbacks and read from the test, so
        /// every access locks the buffer itself.
        /// </summary>
        private readonly StringBuilder _out = new(), _err = new();
        /// <summary>
        /// True only when this run created its home, so only that run deletes the home on Dispose.
        /// </summary>
        private readonly bool _ownHome;

        /// <summary>
        /// The directory given to the child as HOME; it can be passed to another Run so both use
        /// the same profile.
        /// </summary>
        public string Home { get; }

        /// <summary>
        /// Uses a fresh home and leaves the cloud signing variable cleared.
        /// </summary>
        public Run(params string[] args) : this(null, args) { }

        public Run(string? home, string[] args, string? cloudSigning = null)
        {
            _ownHome = home == null;
            Home = home ?? Directory.CreateTempSubdirectory("allelin-start-home-").FullName;
            var start = new ProcessStartInfo("dbus-run-session")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false,
            };
            // dbus-run-session starts a private session bus and runs everything after "--" inside
            // it: dotnet with the program's dll, then the test's arguments. ArgumentList passes
            // each argument unsplit, so a path with a space stays one argument.
            foreach (var a in new[] { "--", "dotnet", Program }.Concat(args))
                start.ArgumentList.Add(a);
            start.Environment["HOME"] = Home;
            // Removing the inherited XDG and ALLELIN overrides makes HOME alone decide where the
            // profile lives, and keeps values set elsewhere in the test process out of the child.
            foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CACHE_HOME", "XDG_STATE_HOME", "ALLELIN_MCP_DIR", "ALLELIN_CLOUD_SIGNING" })
                start.Environment.Remove(name);
            if (cloudSigning != null) start.Environment["ALLELIN_CLOUD_SIGNING"] = cloudSigning;
            // ALLELIN_DEBUG is always set. Tests such as the sheet checks read the status band
            // lines it makes the program print to standard error.
            start.Environment["ALLELIN_DEBUG"] = "1";
            _process = new Process { StartInfo = start };
            // e.Data is null at the end of the stream; appending null adds nothing, so a final
            // empty line is recorded.
            _process.OutputDataReceived += (_, e) => { lock (_out) _out.Append(e.Data).Append('\n'); };
            _process.ErrorDataReceived += (_, e) => { lock (_err) _err.Append(e.Data).Append('\n'); };
            // The handlers are attached before Start and reading begins right after it, so lines
            // written early are still collected.
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Out { get { lock (_out) return _out.ToString(); } }
        public string Err { get { lock (_err) return _err.ToString(); } }
        public bool Exited => _process.HasExited;

        public void Input(string line)
        {
            _process.StandardInput.WriteLine(line);
            // Flushing after each line hands the request to the child at once instead of leaving
            // it in the writer's buffer.
            _process.StandardInput.Flush();
        }

        /// <summary>Kills the run's WebKit web process, as a crash of the drawing view does.</summary>
        public void KillWebProcess()
        {
            // Reads a process's parent id from /proc/<pid>/stat. It returns 0 when the process has
            // gone and the file can't be read.
            static int Parent(int pid)
            {
                // The command name in stat sits in parentheses and may hold spaces, so parsing
                // starts two characters after the last ')'. Field 0 is then the state and field 1
                // the parent id. For "42 (a b) S 7 …", the text after ") " is "S 7 …" and field 1
                // is 7.
                try { var stat = File.ReadAllText($"/proc/{pid}/stat"); return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]); }
                catch (IOException) { return 0; }
            }
            // Walks up the parent chain until it reaches this run's process or pid 1; a process
            // counts as ours only if the walk ends at our pid. A vanished process yields parent 0,
            // which ends the walk as not ours.
            bool ours(int pid) { while (pid > 1 && pid != _process.Id) pid = Parent(pid); return pid == _process.Id; }
            // The name is matched by prefix because Linux keeps only 15 characters of a process
            // name, which cuts WebKitWebProcess to WebKitWebProces.
            foreach (var web in Process.GetProcesses().Where(p => p.ProcessName.StartsWith("WebKitWebProces") && ours(p.Id)))
                web.Kill();
        }

        public async Task<int> ExitAsync()
        {
            // The limit is two minutes. On timeout, the standard error gathered so far goes into
            // the exception message.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            try { await _process.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException) { throw new TimeoutException("still running:\n" + Err); }
            // The parameterless WaitForExit also waits until the redirected streams have been read
            // to their end, so Out and Err are complete before the exit code is returned.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        /// <summary>Until the condition holds; a run that ends or takes two minutes first fails.</summary>
        public async Task WaitForAsync(Func<bool> condition)
        {
            // The condition is checked before any delay, so one that already holds returns at
            // once.
            var until = DateTime.UtcNow.AddSeconds(120);
            while (!condition())
            {
                // If the process ends before the condition holds, the test fails immediately with
                // both outputs rather than waiting for the deadline.
                if (_process.HasExited) throw new Xunit.Sdk.XunitException($"exited {_process.ExitCode}:\n{Out}\n{Err}");
                if (DateTime.UtcNow > until) throw new TimeoutException(Err);
                // Polls every 250 ms.
                await Task.Delay(250);
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // The whole tree is killed, so dotnet and any WebKit children under
                // dbus-run-session end as well.
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit();
            }
            _process.Dispose();
            // Only a home this run created is deleted; errors from files still in use or not
            // removable are ignored.
            if (_ownHome)
                try { Directory.Delete(Home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The names of the windows on the test run's display (libX11).</summary>
    private static class X11
    {
        /// <summary>
        /// Native libX11 calls; display pointers and window ids are carried as IntPtr.
        /// </summary>
        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Lists only the root window's direct children, so it sees top-level windows; windows
        /// without a name are skipped.
        /// </summary>
        public static List<string> WindowNames()
        {
            // A null name opens the display named by DISPLAY, and failing to open it fails the
            // test.
            var display = XOpenDisplay(IntPtr.Zero);
            Assert.NotEqual(IntPtr.Zero, display);
            var names = new List<string>();
            try
            {
                // XQueryTree returns 0 on failure, which gives an empty list.
                if (XQueryTree(display, XDefaultRootWindow(display), out _, out _, out var children, out var count) == 0) return names;
                for (var i = 0; i < count; i++)
                {
                    // children is a native array of window ids, read one pointer width at a time.
                    if (XFetchName(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), out var name) != 0 && name != IntPtr.Zero)
                    {
                        names.Add(Marshal.PtrToStringUTF8(name) ?? "");
                        XFree(name);
                    }
                }
                // Xlib allocates each name and the children array, and both are freed with XFree.
                // The display is closed in finally even if reading throws.
                if (children != IntPtr.Zero) XFree(children);
            }
            finally { XCloseDisplay(display); }
            return names;
        }
    }
}
