using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Allelin
{
    // Reads text off a sheet's picture with a Tesseract found on the PATH.
    internal sealed class TesseractOcrEngine : IOcrEngine
    {
        private readonly string _exe;
        private TesseractOcrEngine(string exe) { _exe = exe; }
        public string Name => "Tesseract";
        public string? Unavailable => null;
        public static IOcrEngine FindOrStub(string? path = null)
        {
            // An empty PATH yields no directories, so the stub is returned with its install hint.
            var exe = Find(path ?? Environment.GetEnvironmentVariable("PATH") ?? "");
            return exe is null
                ? new UnavailableOcrEngine(
                    "Text recognition on Linux uses Tesseract, which isn't bundled with Allelin PDF. " +
                    "Install it (for example: sudo apt install tesseract-ocr, or sudo pacman -S tesseract tesseract-data-eng), " +
                    "then open this again.")
                : new TesseractOcrEngine(exe);
        }

        // The first directory on the path that holds the executable; `tesseract.exe` on Windows.
        public static string? Find(string path)
        {
            var name = OperatingSystem.IsWindows() ? "tesseract.exe" : "tesseract";
            foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // Entries are trimmed, so a PATH entry with padding spaces still matches.
                    var file = Path.Combine(dir.Trim(), name);
                    if (File.Exists(file)) return file;
                }
                catch (ArgumentException) { /* a stray PATH entry that isn't a path */ }
            }
            return null;
        }

        // Sparse text mode, at the resolution the tile was drawn at, with words and their
        // confidences written as TSV to standard output.
        public static string[] Arguments(string png) =>
            new[] { png, "stdout", "--psm", "11", "--dpi", "300", "tsv" };

        public async Task<IReadOnlyList<OcrPixelWord>> RecognizeAsync(byte[] png, CancellationToken cancel)
        {
            // Tesseract reads from a file, so the tile goes through a temporary one that is
            // deleted when the run ends.
            var file = Path.Combine(Path.GetTempPath(), "allelin-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            await File.WriteAllBytesAsync(file, png, cancel);
            try
            {
                var info = new ProcessStartInfo(_exe)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // ArgumentList passes each argument as it is, with no shell quoting, so a
                // temporary path with spaces arrives whole.
                foreach (var arg in Arguments(file)) info.ArgumentList.Add(arg);

                using var process = Process.Start(info)
                    ?? throw new InvalidOperationException("Tesseract didn't start.");
                // Two pipes, two tasks: reading them one after the other deadlocks once a
                // diagnostic backs the stderr pipe up.
                var output = process.StandardOutput.ReadToEndAsync(cancel);
                var error = process.StandardError.ReadToEndAsync(cancel);
                // On cancel, the whole process tree is killed before rethrowing.
                // InvalidOperationException means the process had already exited.
                try { await process.WaitForExitAsync(cancel); }
                catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } throw; }
                // Standard output is collected only after exit. Standard error is awaited only
                // when the exit code reports a failure.
                var text = await output;
                if (process.ExitCode != 0)
                {
                    var stderr = await error;
                    throw new InvalidOperationException("Tesseract: " + stderr.Trim());
                }
                return TesseractTsv.Parse(text);
            }
            finally { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
    /// <summary>
    /// Totals for one run. Ms is the whole run's time, and NeedsSave means the document changed
    /// while the run was reading.
    /// </summary>
    internal sealed class OcrReport
    {
        public List<int> Pages { get; } = new List<int>();
        public int Words { get; set; }
        public int Tiles { get; set; }
        public long Ms { get; set; }
        public bool Cancelled { get; set; }
        public string? Failed { get; set; }
        public bool NeedsSave { get; set; }
    }

    // One run over chosen sheets, one sheet at a time.
    internal sealed class OcrRun
    {
        private readonly Func<string, JsonObject, Task<PageCallResult>> _page;
        private readonly IOcrEngine _engine;
        private readonly string _url;
        private readonly int _pageCount;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public Action<int, int, string>? Progress { get; set; }
        public Action<string>? Log { get; set; }
        public bool Keep { get; set; } = true;

        public OcrRun(Func<string, JsonObject, Task<PageCallResult>> page,
                      IOcrEngine engine, string url, int pageCount)
        {
            _page = page;
            _engine = engine;
            _url = url;
            _pageCount = pageCount;
        }
        public bool Cancelled => _cancel.IsCancellationRequested;
        public void Cancel() { _cancel.Cancel(); }

        // `region` true limits each sheet to its own region; otherwise the whole page is read.
        // A sheet that fails is reported and the run goes on with the next one.
        public async Task<OcrReport> RunAsync(IReadOnlyList<OcrCandidate> pages, bool region = false)
        {
            var report = new OcrReport();
            var clock = Stopwatch.StartNew();
            const double dpi = 300;
            // At 300 dpi one point is about 4.17 pixels, so a 612-point-wide page comes out 2550
            // pixels wide.
            double scale = dpi / 72.0;

            // Cancelling stops the run between sheets. A sheet already applied stays applied.
            for (int n = 0; n < pages.Count && !Cancelled; n++)
            {
                var sheet = pages[n];
                Progress?.Invoke(n, pages.Count, OcrText.Reading(sheet.Name, n + 1, pages.Count));
                var sheetClock = Stopwatch.StartNew();

                // Tiles overlap, so a word cut at one tile's edge is read whole by its neighbour.
                var geometry = sheet.Geometry;
                var tiles = OcrTiling.Tiles(geometry.Area(scale, region ? sheet.Region : null), 4096, 384);
                var words = new JsonArray();
                int read = 0;
                string? failed = null;

                foreach (var tile in tiles)
                {
                    if (Cancelled) break;
                    var drawn = await _page("return await window.allelin.printPageImage(url, index, options)",
                        OcrScripts.RenderArgs(_url, sheet.Index, tile, dpi));
                    // A single failed tile gives up the whole sheet, and the words already read
                    // for it are dropped at the failure check below.
                    if (!drawn.Ok) { failed = drawn.Error; break; }
                    var image = OcrImage.Parse(drawn.Value);
                    if (image is null) { failed = "a sheet couldn't be drawn"; break; }
                    // The run returns at once, with Cancelled unset. Pages lists only the sheets
                    // applied before the change.
                    if (!image.Matches(sheet, _pageCount))
                    {
                        // The document changed under the run: nothing read is applied.
                        report.NeedsSave = true;
                        report.Ms = clock.ElapsedMilliseconds;
                        return report;
                    }
                    IReadOnlyList<OcrPixelWord> recognized;
                    try { recognized = await _engine.RecognizeAsync(image.Png, _cancel.Token); }
                    catch (OperationCanceledException) { break; }
                    catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or Win32Exception)
                    { failed = e.Message; break; }
                    read++;
                    foreach (var word in recognized.SelectMany(OcrWords.Split))
                    {
                        var json = OcrWords.Map(word, tile, geometry, scale);
                        // Words that Map can't place (null) are dropped.
                        if (json is not null) words.Add(json);
                    }
                }

                // Failed keeps only the most recent sheet that failed, and the run moves on to the
                // next one.
                if (failed is not null) { report.Failed = sheet.Name + ": " + failed; Log?.Invoke(sheet.Name + ": " + failed); continue; }
                // A sheet whose tiles were all read before the cancel is still applied.
                if (Cancelled && read < tiles.Count) break; // a half-read sheet is never half-applied

                var set = await _page("return await window.allelin.ocr.setWords(s, w, o)",
                    OcrScripts.SetWordsArgs(sheet, words, _engine.Name, region, dpi, Keep));
                if (!set.Ok) { report.Failed = sheet.Name + ": " + set.Error; continue; }

                report.Pages.Add(sheet.Index);
                report.Words += words.Count;
                // Words and tiles are counted only for sheets that were applied.
                report.Tiles += read;
                Log?.Invoke($"sheet {sheet.Index + 1}: {words.Count} words in {sheetClock.ElapsedMilliseconds} ms " +
                            $"({read} tile{(read == 1 ? "" : "s")} at {dpi:0} dpi)");
            }
            report.Cancelled = Cancelled;
            report.Ms = clock.ElapsedMilliseconds;
            return report;
        }
    }
    internal static class Ocr
    {
        /// <summary>
        /// Anything other than a finite number under the key reads as 0, as does a non-object.
        /// </summary>
        public static double Num(JsonElement o, string key) =>
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : 0;

        public static double[]? Box(JsonElement o, string key)
        {
            // The box is null unless it is exactly four finite numbers.
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 4) return null;
            var list = new double[4]; int i = 0;
            foreach (var e in v.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Number || !e.TryGetDouble(out var d) || !double.IsFinite(d)) return null;
                list[i++] = d;
            }
            return list;
        }

        // A JSON value to display text: a string as itself, undefined and null as empty,
        // anything else as its raw JSON.
        public static string Text(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Undefined or JsonValueKind.Null => "",
            _ => value.GetRawText(),
        };
    }
    // A save that could not land. The message is allowlisted copy: IOException text carries
    // native detail that must not reach the interface.
    internal sealed class SaveRefusedException : IOException
    {
        public SaveRefusedException(string message, Exception? inner = null) : base(message, inner) { }
        /// <summary>
        /// KeepsTemp tells the cleanup to leave the new copy on disk, because the message points to
        /// it.
        /// </summary>
        public bool KeepsTemp { get; init; }
        // Why the write refused ("read_only", "locked", "read_back", ...), or null when the
        // failure wasn't classified.
        public string? Reason { get; init; }
    }
    // Every write of a file the user can keep goes through here: full copy to a hidden
    // sibling, verified by hash, then one rename. A failure anywhere leaves the file exactly
    // as it was; the old file's backup is made once the new copy is verified, before the swap.
    internal static class SafeWriter
    {
        /// <summary>
        /// On Windows, paths that differ only in case share one backup entry. Keys are full paths,
        /// as Write normalizes them first.
        /// </summary>
        private static readonly HashSet<string> BackedUp = new HashSet<string>(
            System.OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        private static readonly object BackupLock = new object();

        /// <summary>
        /// Read from the environment once, at startup. Write clears it after its one simulated
        /// failure.
        /// </summary>
        internal static bool FailNextWrite = Environment.GetEnvironmentVariable("ALLELIN_FAIL_SAVE") == "1";

        // Antivirus, the indexer and a Windows search thumbnail grab a dropped or just-copied
        // file for a few hundred milliseconds, and that is what a first save over a file that
        // just landed catches: 32/33 is the Win32 SHARING_VIOLATION / LOCK_VIOLATION code. It
        // is bounded, so a file genuinely locked down still answers promptly.
        internal const int TransientTries = 4;
        internal const int TransientBudgetMs = 1500;

        /// <summary>
        /// Replaces <paramref name="path"/> with the bytes of <paramref name="body"/>. Returns
        /// the number of body bytes written.
        /// </summary>
        /// <remarks>
        /// The copy goes through a new file beside the target, is read back, and only a
        /// verified copy reaches the final name. A failure anywhere leaves the original
        /// untouched and deletes whatever was partially written.
        ///
        /// The window between verify and swap is not closed: another process can change the
        /// file there.
        /// </remarks>
        public static long Write(string path, Stream body, bool backUp,
            bool requirePdf = true, bool keepTempOnLoss = true)
        {
            path = Path.GetFullPath(path);
            // GetDirectoryName returns null for a root path, which falls back to the current
            // folder.
            var folder = Path.GetDirectoryName(path) ?? ".";
            var name = Path.GetFileName(path);
            // The checks for a new file are skipped: there is no lock probe, no backup, no mode
            // copy, and the final step is a plain move.
            var exists = File.Exists(path);
            // One budget serves both the lock probe and the swap, so the waits for one save never
            // add up to more than 1500 ms.
            var budget = new RetryBudget();
            if (exists) RefuseIfLocked(path, name, budget);

            // The copy sits in the same folder, so the rename stays on one filesystem. The leading
            // dot hides it on Unix, and 8 hex digits of a GUID keep names apart, e.g.
            // ".report.pdf.allelin-<8 hex>.tmp".
            var temp = Path.Combine(folder, "." + name + ".allelin-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                long written;
                byte[] hash;
                try
                {
                    // CreateNew throws if the name is already taken, so an existing file is never
                    // overwritten here.
                    using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
                    {
                        // The body is read once, from its current position, and hashed as it
                        // streams, so it never has to be rewound.
                        written = Copy(body, file, out hash);
                        // The bytes are forced to the disk before they are read back and renamed
                        // over the original.
                        file.Flush(flushToDisk: true);
                    }
                }
                catch (UnauthorizedAccessException e)
                { throw new SaveRefusedException(SaveTexts.FolderNotWritable(FolderName(folder)), e) { Reason = "permission" }; }
                catch (DirectoryNotFoundException e)
                { throw new SaveRefusedException(SaveTexts.FolderMissing(FolderName(folder)), e) { Reason = "missing" }; }

                if (requirePdf)
                {
                    var problem = Incomplete(temp);
                    if (problem is not null) throw new InvalidDataException(problem);
                }
                // The hash taken while writing is compared with one read back from the file, so a
                // short or altered write is refused before the swap.
                if (!HashOf(temp).AsSpan().SequenceEqual(hash))
                    throw new SaveRefusedException(SaveTexts.ReadBackDiffers(name)) { Reason = "read_back" };

                // The copy takes the original's permissions.
                if (exists && !OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, File.GetUnixFileMode(path));
                if (backUp)
                {
                    // The backup runs only after the copy is hashed and checked, so a failed write
                    // never leaves a fresh .bak behind.
                    if (exists) BackUpOnce(path);
                    // The simulated failure fires after the backup and before the swap. It resets
                    // itself, so only one save fails, and it never fires when backUp is false.
                    if (FailNextWrite) { FailNextWrite = false; throw new SaveRefusedException("Simulated write failure (ALLELIN_FAIL_SAVE)."); }
                }

                Replace(temp, path, exists, name, keepTempOnLoss, budget);
                return written;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A refusal that carries the copy keeps it; anything else sweeps its partial
                // work away.
                if (e is not SaveRefusedException { KeepsTemp: true }) DeleteQuietly(temp);
                // Refusals already carry allowlisted copy. Everything else is reworded through
                // Describe.
                if (e is SaveRefusedException) throw;
                throw new SaveRefusedException(Describe(e, path), e);
            }
            catch
            {
                // Incomplete's InvalidDataException is not an IOException, so it lands here. The
                // copy is deleted and the exception leaves unwrapped, not as a
                // SaveRefusedException.
                DeleteQuietly(temp);
                throw;
            }
        }

        // Why the file can't be written (a read-only attribute, a sharing violation), or null
        // when it can be. It runs before the new content is copied and before any backup is
        // made, so the refusal doesn't arrive as a backup failure instead.
        public static string? LockedReason(string path) => Locked(path, new RetryBudget())?.Message;

        private static SaveRefusedException? Locked(string path, RetryBudget budget)
        {
            var name = Path.GetFileName(path);
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The read-only attribute is checked first and is never retried.
                    if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
                        return new SaveRefusedException(SaveTexts.FileLocked(name)) { Reason = "read_only" };
                    // Opening for write without truncating checks that writing is possible.
                    // Sharing read, write and delete keeps this probe from blocking anyone else.
                    using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    { }
                    return null;
                }
                catch (Exception e) when (e is UnauthorizedAccessException or IOException)
                {
                    // A transient error is retried while the budget lasts. Anything else is
                    // refused at once, with the reason UsageStats gives, or "locked" when that is
                    // unknown.
                    if (IsTransient(e) && budget.Wait(attempt)) continue;
                    var reason = UsageStats.Reason(e);
                    return new SaveRefusedException(SaveTexts.FileLocked(name), e)
                        { Reason = reason == "unknown" ? "locked" : reason };
                }
            }
        }

        private static void RefuseIfLocked(string path, string name, RetryBudget budget)
        {
            var refused = Locked(path, budget);
            if (refused is not null) throw refused;
        }

        internal static int TransientWait(int attempt) => 150 * (attempt + 1);

        // Windows spells "busy": GetLastError codes, held in the low 16 bits of the
        // WIN32_ERROR HRESULT range. Everything else .NET reports is held until the user
        // acts, because no amount of waiting will change a permission or a full disk.
        internal static bool IsTransient(Exception e) =>
            OperatingSystem.IsWindows() && e is IOException && e.HResult >>> 16 == 0x8007 &&
            (e.HResult & 0xFFFF) is 32 or 33            // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
                or 1175 or 1176                          // ERROR_UNABLE_TO_*_REPLACED_*: a rename couldn't swap the names in
                or 1224;                                 // ERROR_USER_MAPPED_FILE
        // One cumulative budget per save, across the attempts it makes, so a file
        // that stays out of reach costs one second and a half.
        internal sealed class RetryBudget
        {
            private readonly long _until;
            private readonly Func<long> _now;
            /// <summary>
            /// The clock can be swapped out for tests. The deadline is fixed once, at construction.
            /// </summary>
            public RetryBudget(Func<long>? now = null) { _now = now ?? (() => Environment.TickCount64); _until = _now() + TransientBudgetMs; }
            public long Left => Math.Max(0, _until - _now());
            // Waits out one attempt, unless the attempts or the budget are spent.
            public bool Wait(int attempt)
            {
                // The waits are 150, 300, 450 and 600 ms for attempts 0 to 3, which adds up to
                // exactly the 1500 ms budget. Attempt 4 always returns false. Each sleep is also
                // cut to whatever time is left.
                var left = _until - _now();
                if (attempt >= TransientTries || left <= 0) return false;
                Thread.Sleep((int)Math.Min(TransientWait(attempt), left));
                return true;
            }
        }

        private static long Copy(Stream body, Stream file, out byte[] hash)
        {
            using var digest = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
            {
                digest.AppendData(buffer, 0, read);
                file.Write(buffer, 0, read);
                total += read;
            }
            hash = digest.GetHashAndReset();
            return total;
        }

        private static byte[] HashOf(string file)
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            return System.Security.Cryptography.SHA256.HashData(stream);
        }

        // A PDF opens with its version and closes with an end-of-file marker after the
        // trailer; a copy that fails either one came out of a half-written file.
        public static string? Incomplete(string file)
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var head = new byte[1024];
            int readFront = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            // The version header may sit anywhere in the first 1024 bytes, not only at offset 0.
            if (head.AsSpan(0, readFront).IndexOf("%PDF-"u8) < 0) return "The saved file wasn't a complete PDF, so nothing was written.";

            const int tail = 2048;
            // The end marker is looked for in the last 2048 bytes. A file shorter than that is
            // read whole: a 500-byte file seeks back 500, to its start.
            var end = Math.Min(stream.Length, tail);
            stream.Seek(-end, SeekOrigin.End);
            var back = new byte[end];
            int readTail = stream.ReadAtLeast(back, back.Length, throwOnEndOfStream: false);
            return back.AsSpan(0, readTail).IndexOf("%%EOF"u8) >= 0 ? null : "The saved file wasn't a complete PDF, so nothing was written.";
        }

        private static void Replace(string temp, string path, bool exists, string name, bool keepTempOnLoss,
            RetryBudget budget)
        {
            // A new file is moved in without overwrite, so it fails if something took the name
            // meanwhile.
            if (!exists) { File.Move(temp, path); return; }
            try
            {
                if (OperatingSystem.IsWindows()) ReplaceOnWindows(temp, path, budget);
                else File.Move(temp, path, overwrite: true);   // atomic within a filesystem
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && File.Exists(temp))
            {
                // The swap did not happen: if the old name is still on disk the user's file is
                // unchanged and the copy is just leftover work. Only when the name is gone -
                // Replace deletes the target and then fails to rename the pair - is the save
                // half-lost, and then the copy is the only record of the save: say where it is
                // instead of discarding it.
                try { File.Move(temp, path, overwrite: true); }
                catch (Exception)
                {
                    // Reaching here means the fallback move failed too. If the old name is still
                    // on disk, the user's file is unchanged, so the first failure is rethrown. If
                    // the copy is gone, there is nothing left to hand back.
                    if (File.Exists(path) || !File.Exists(temp)) throw e;
                    // The target name is gone and the copy still exists. Keep retrying the rename
                    // from the shared budget, because until it lands the copy is the only record
                    // of the save.
                    for (int attempt = 0; budget.Wait(attempt); attempt++)
                    {
                        try { File.Move(temp, path, overwrite: true); return; }
                        catch (Exception again) when (again is IOException or UnauthorizedAccessException) { }
                    }
                    // With keepTempOnLoss false the copy is left where it is. The outer handler
                    // then deletes it, because the rethrown exception carries no KeepsTemp.
                    if (!keepTempOnLoss) throw e;
                    throw new SaveRefusedException(SaveTexts.MovedAside(name, temp), e)
                        { KeepsTemp = true, Reason = "replace_failed" };
                }
            }
        }

        // Windows only: File.Replace keeps the target's ACL, owner and creation time, which
        // File.Move does not. A sharing violation is retried within the budget.
        private static void ReplaceOnWindows(string temp, string path, RetryBudget budget)
        {
            for (int attempt = 0; ; attempt++)
            {
                // Metadata errors are ignored, so a target whose metadata can't be carried over
                // still gets the new bytes.
                try { File.Replace(temp, path, destinationBackupFileName: null, ignoreMetadataErrors: true); }
                catch (IOException e) when (IsTransient(e) && File.Exists(temp) && File.Exists(path))
                {
                    if (!budget.Wait(attempt)) throw;
                    continue;
                }
                break;
            }
        }

        // Once per file: a second save must not make a second copy, because the first copy
        // holds the file as it was before any save.
        // The copy goes through a hidden sibling and only a finished one is renamed into
        // `<file>.bak`.
        private static void BackUpOnce(string path)
        {
            lock (BackupLock)
            {
                if (!File.Exists(path) || BackedUp.Contains(path)) return;

                var backup = path + ".bak";
                var copy = Path.Combine(Path.GetDirectoryName(path) ?? ".", "." + Path.GetFileName(path) + ".bak-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
                try
                {
                    // The copy is made under a hidden temporary name and then renamed, so an
                    // earlier .bak is replaced only by a complete one.
                    File.Copy(path, copy, overwrite: true);
                    File.Move(copy, backup, overwrite: true);
                    // The path is marked only after success, so a failed backup is tried again on
                    // the next save. The set lives in memory, so each new process replaces the
                    // .bak once.
                    BackedUp.Add(path);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    DeleteQuietly(copy);
                    var reason = UsageStats.Reason(e);
                    throw new SaveRefusedException(SaveTexts.BackupFailed(Path.GetFileName(path)), e)
                        { Reason = reason == "unknown" ? "backup" : reason };
                }
            }
        }

        public static bool WasBackedUp(string path)
        {
            // The path is normalized the same way Write does it, so a relative path finds its
            // entry.
            lock (BackupLock) return BackedUp.Contains(Path.GetFullPath(path));
        }

        // Tests only: each one reuses the same paths under a new temp directory.
        internal static void ForgetBackups() { lock (BackupLock) BackedUp.Clear(); }

        // A refusal that carries its own message passes through as-is. The system's wording
        // for an exception must never reach the interface, because it can carry internal paths
        // and names, so only allowlisted messages leave this function.
        public static string Describe(Exception e, string path)
        {
            var name = Path.GetFileName(path);
            if (e is SaveRefusedException) return e.Message;
            if (e is UnauthorizedAccessException) return SaveTexts.NoPermission(name);
            if (e is DirectoryNotFoundException) return SaveTexts.FolderMissing(FolderName(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ""));
            if (e is IOException io)
            {
                // On Windows the code is the low 16 bits of the HRESULT; elsewhere it is
                // taken as reported.
                var code = OperatingSystem.IsWindows() ? io.HResult & 0xFFFF : io.HResult;
                var out_of_space = OperatingSystem.IsWindows() ? code is 0x27 or 0x70 : code == 0x1C;
                if (out_of_space) return SaveTexts.DiskFull(name);

                // "Busy" is only recognized on Windows. On other systems these codes fall through
                // to UsageStats' kinds.
                var busy = OperatingSystem.IsWindows() && code is 32 or 33 or 1175 or 1176 or 1177 or 1224;
                if (busy) return SaveTexts.FileLocked(name);

                // The kinds UsageStats names, each with its own message.
                switch (UsageStats.IoReason(io))
                {
                    case "permission": return SaveTexts.NoPermission(name);
                    case "read_only": return SaveTexts.ReadOnlyDisk(name);
                    case "locked": return SaveTexts.FileLocked(name);
                    case "network": return SaveTexts.ServerUnreachable(name);
                    case "missing": return SaveTexts.GoneOrFolderGone(name);
                    case "path_too_long": return SaveTexts.PathTooLong(name);
                    case "io_error": return SaveTexts.DiskError(name);
                    case "cloud_files": return SaveTexts.CloudFile(name);
                }
            }
            return SaveTexts.CouldNotWrite(name, e.Message);
        }

        // UI copy speaks in names, not paths.
        private static string FolderName(string folder)
        {
            // Trailing separators are trimmed, so "/home/a/docs/" gives "docs". A root such as "/"
            // trims to nothing and is shown as it was given.
            var trimmed = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? folder : name;
        }

        private static void DeleteQuietly(string file)
        {
            try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        // Small settings files: whole, and written at once.
        internal static void WriteText(string path, string text)
        {
            var temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            // The target is replaced only once the text is fully written. A failure removes the
            // temporary file and leaves the old settings in place.
            try { File.WriteAllText(temp, text, new UTF8Encoding(false)); File.Move(temp, path, overwrite: true); }
            catch { DeleteQuietly(temp); throw; }
        }
    }

    /// <summary>
    /// The allowlisted copy every save path shows the user, in one place so the attached
    /// sheet and the banner's report can never drift apart.
    /// </summary>
    internal static class SaveTexts
    {
        public const string NotAPdf = "The saved file wasn't a complete PDF, so nothing was written.";
        public const string Recover = "Recover";
        public const string Discard = "Discard";

        public static string FolderNotWritable(string folder) =>
            "You don't have permission to save in the folder “" + folder + "”.";
        public static string FolderMissing(string folder) =>
            "The folder “" + folder + "” is no longer there.";
        public static string FileLocked(string name) =>
            "“" + name + "” is locked or read-only, or open in another program, so it can't be changed.";

        public static string NoPermission(string name) =>
            "You don't have permission to save “" + name + "” there.";
        public static string DiskFull(string name) =>
            "There isn't enough disk space to save “" + name + "”.";
        public static string ReadOnlyDisk(string name) =>
            "“" + name + "” is on a read-only disk or is locked, so it can't be changed.";
        public static string ServerUnreachable(string name) =>
            "The file server can't be reached, or the connection to it dropped while saving “" + name + "”.";
        public static string GoneOrFolderGone(string name) =>
            "“" + name + "” or its folder is no longer there (a disconnected drive or file server?).";
        public static string PathTooLong(string name) =>
            "The path to “" + name + "” is too long for the disk.";
        public static string DiskError(string name) =>
            "The disk reported a read or write error while saving “" + name + "”.";
        public static string CloudFile(string name) =>
            "“" + name + "” is a cloud file (OneDrive or similar) that couldn't be written. Check that it is available on this computer and that you are signed in.";
        public static string CouldNotWrite(string name, string detail) =>
            "“" + name + "” could not be written: " + detail;

        public static string ReadBackDiffers(string name) =>
            "The saved copy of “" + name + "” didn't read back the same; the original is unchanged.";

        public static string MovedAside(string name, string temp) =>
            $"“{name}” could not be put back in place after saving. The new copy is in “{temp}”: rename it to “{name}” to keep it.";

        public static string BackupFailed(string name) =>
            "The backup copy of “" + name + "” could not be made, so it was not saved. The file has not been changed.";

        // The kinds of save that write a copy rather than the current file.
        public static bool IsCopyKind(string? message) =>
            message == "export" || message == "summary" || message == "extract" || message == "markups";
        /// <summary>
        /// An empty name reads as "this document".
        /// </summary>
        public static string CouldntSave(string name) =>
            "Couldn't save “" + (string.IsNullOrEmpty(name) ? "this document" : name) + "”";

        // What the banner says: a fixed sentence for a copy kind, otherwise the message
        // itself, or a plain sentence when it is empty.
        public static string FailureDetail(int status, string message) =>
            IsCopyKind(message)
                ? "The copy could not be written."
                : (message.Length > 0 ? message : "The file could not be written.");

        // The full text shown for a failed save.
        public static string FailureBody(int status, string message) =>
            FailureDetail(status, message) + "\n\nThe file on disk has not been changed, and your markups are still open here. Try File ▸ Save As… to save a copy somewhere else.";

        // The attached sheet behind a failed save or a recoverable note.
        public static string RecoverTitle(DateTime when, DateTime now, System.Globalization.CultureInfo? culture = null) =>
            "Recover unsaved changes from " + WhenText(when, now, culture) + "?";

        // The attached sheet behind a failed save or a recoverable note.
        public static string RecoverBody(string name) =>
            $"“{name}” has changes that were never saved: Allelin PDF kept them when it last closed unexpectedly.\n\n" +
            "Recover opens them as unsaved changes to this file; save to keep them. Discard deletes them and opens the file as it is on disk.";

        // A sentence fragment: "Today at 11:42", "Yesterday at 09:15", or the date for
        // anything older, as day, short month and year.
        public static string WhenText(DateTime when, DateTime now, System.Globalization.CultureInfo? culture = null)
        {
            culture ??= System.Globalization.CultureInfo.CurrentCulture;
            // "t" is the culture's short time pattern.
            var time = when.ToString("t", culture);
            // Days are compared by calendar date, so one minute before midnight on the previous
            // day already reads as "Yesterday".
            if (when.Date == now.Date) return "Today at " + time;
            if (when.Date == now.Date.AddDays(-1)) return "Yesterday at " + time;
            return when.ToString("d MMM yyyy", culture) + " at " + time;
        }

        // The title of the protected-file path's attached sheet.
        public static string ProtectedTitle(string name) => "“" + (string.IsNullOrEmpty(name) ? "This PDF" : name) + "” is protected";
    }
}
