// .NET Framework 4.8 lacks some newer base-library members that the shared files call (PolySharp
// brings only the language features). These are those members alone, written as C# extension
// members over the same types, so the shared files build unchanged for the Windows program.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;

namespace System.Security.Cryptography
{
    /// <summary>The signature encodings of .NET 5's <c>ECDsa.VerifyData</c> overloads.</summary>
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
}

namespace System.Collections.Generic
{
    /// <summary>.NET 5's read-only set view. .NET Framework's HashSet doesn't implement the
    /// interface, so here it is a read-only wrapper that a HashSet converts to.</summary>
    public sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        /// <summary>
        /// Holds the caller's set itself rather than a copy, so later changes to that HashSet show
        /// through this view.
        /// </summary>
        readonly HashSet<T> _set;
        IReadOnlySet(HashSet<T> set) => _set = set;
        /// <summary>
        /// The implicit conversion lets shared code assign a HashSet where .NET 5's interface is
        /// expected; each conversion makes a new wrapper around the same set.
        /// </summary>
        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
        public int Count => _set.Count;
        public bool Contains(T item) => _set.Contains(item);
        public bool SetEquals(IEnumerable<T> other) => _set.SetEquals(other);
        public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => _set.GetEnumerator();
    }
}

namespace System.Collections.Generic
{
    /// <summary>.NET 5's comparer by reference (.NET Framework holds only an internal one).</summary>
    public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        /// <summary>
        /// One shared instance serves every caller, since the comparer keeps no state.
        /// </summary>
        public static ReferenceEqualityComparer Instance { get; } = new();
        /// <summary>
        /// Two references are equal only when they are the same object, so two equal strings held
        /// in separate objects count as different keys.
        /// </summary>
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        /// <summary>
        /// The call goes to the program's RuntimeHelpers below, which forwards to the framework's
        /// identity hash, so the hash agrees with the reference test in Equals.
        /// </summary>
        public int GetHashCode(object? o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }
}

namespace System.Collections.Generic
{
    /// <summary>
    /// Lets callers build a pair with the key and value types inferred from the arguments.
    /// </summary>
    public static class KeyValuePair
    {
        public static KeyValuePair<TKey, TValue> Create<TKey, TValue>(TKey key, TValue value) => new(key, value);
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What C# needs of this type to slice arrays with a range (<c>a[1..^1]</c>), which
    /// .NET Framework's lacks; it stands in for that one in this program's code, so the identity
    /// hash it also offers is forwarded to the framework's.</summary>
    static class RuntimeHelpers
    {
        /// <summary>
        /// The compiler calls this for a range over an array. For a 5-element array and 1..^1,
        /// GetOffsetAndLength gives offset 1 and length 3, so the slice holds elements 1 to 3 in a
        /// new array.
        /// </summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var slice = new T[length];
            Array.Copy(array, offset, slice, 0, length);
            return slice;
        }

        /// <summary>
        /// Declared with new so it hides object's static members of the same name; callers that
        /// name this class reach the framework's identity hash through the delegate below.
        /// </summary>
        public static new int GetHashCode(object? o) => IdentityHash(o);

        /// <summary>
        /// Binds once, through reflection, to the framework's own
        /// RuntimeHelpers.GetHashCode(object). This class shadows the framework's under the same
        /// full name, so the framework's is looked up from object's assembly.
        /// </summary>
        static readonly Func<object?, int> IdentityHash = (Func<object?, int>)Delegate.CreateDelegate(typeof(Func<object?, int>),
            typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetMethod("GetHashCode", new[] { typeof(object) })!);
    }
}

namespace System.IO
{
    /// <summary>.NET 7's Unix permission bits (the octal values, as Mono.Posix's).</summary>
    [Flags]
    public enum UnixFileMode { None = 0 }
}

namespace System
{
    /// <summary>.NET 6's date without a time: the members the shared files call.</summary>
    public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>
    {
        /// <summary>
        /// Holds midnight of the day; the constructor from a DateTime drops the time, so equality
        /// and ordering compare whole days only.
        /// </summary>
        readonly DateTime _day;
        public DateOnly(int year, int month, int day) => _day = new DateTime(year, month, day);
        DateOnly(DateTime day) => _day = day.Date;
        public int Year => _day.Year;
        public int Month => _day.Month;
        public int Day => _day.Day;
        /// <summary>
        /// A time of 14:30 on some day becomes that day at midnight.
        /// </summary>
        public static DateOnly FromDateTime(DateTime time) => new(time);
        /// <summary>
        /// On failure DateTime's parser leaves its output at DateTime's default, so the date
        /// returned beside false is 1 January of year 1.
        /// </summary>
        public static bool TryParseExact(string text, string format, IFormatProvider provider, Globalization.DateTimeStyles style, out DateOnly date)
        {
            bool ok = DateTime.TryParseExact(text, format, provider, style, out var time);
            date = new(time);
            return ok;
        }
        public string ToString(string format, IFormatProvider provider) => _day.ToString(format, provider);
        /// <summary>
        /// Formats as the current culture's short date pattern.
        /// </summary>
        public override string ToString() => _day.ToString("d");
        public int CompareTo(DateOnly other) => _day.CompareTo(other._day);
        public bool Equals(DateOnly other) => _day == other._day;
        public override bool Equals(object? o) => o is DateOnly d && Equals(d);
        public override int GetHashCode() => _day.GetHashCode();
        public static bool operator ==(DateOnly a, DateOnly b) => a._day == b._day;
        public static bool operator !=(DateOnly a, DateOnly b) => a._day != b._day;
        public static bool operator <(DateOnly a, DateOnly b) => a._day < b._day;
        public static bool operator >(DateOnly a, DateOnly b) => a._day > b._day;
        public static bool operator <=(DateOnly a, DateOnly b) => a._day <= b._day;
        public static bool operator >=(DateOnly a, DateOnly b) => a._day >= b._day;
    }
}

namespace System.Text
{
    /// <summary>.NET Core's Unicode scalar value: what the shared files read of it.</summary>
    public readonly struct Rune(int value)
    {
        /// <summary>
        /// Keeps the number it was built with; EnumerateRunes below only builds one from a scalar
        /// value or U+FFFD.
        /// </summary>
        public int Value => value;
    }
}

namespace System.Net.Sockets
{
    /// <summary>.NET Core's Unix-domain socket address: Mono.Posix's under the newer name.</summary>
    public sealed class UnixDomainSocketEndPoint(string path) : Mono.Unix.UnixEndPoint(path);
}

namespace System.IO
{
    /// <summary>.NET Core's casing choice for <see cref="EnumerationOptions"/>.</summary>
    public enum MatchCasing { PlatformDefault, CaseSensitive, CaseInsensitive }

    /// <summary>.NET Core's enumeration options: the ones the shared files set.</summary>
    public sealed class EnumerationOptions
    {
        /// <summary>
        /// Read by Directory.EnumerateFiles below; when false only the top folder is searched.
        /// </summary>
        public bool RecurseSubdirectories { get; set; }
        public MatchCasing MatchCasing { get; set; }
        /// <summary>
        /// Starts as true, so subfolders that refuse access are skipped unless a caller turns this
        /// off.
        /// </summary>
        public bool IgnoreInaccessible { get; set; } = true;
    }
}

namespace System.Threading.Tasks
{
    /// <summary>.NET 5's non-generic completion source: a task that finishes with no value.</summary>
    public class TaskCompletionSource
    {
        /// <summary>
        /// Built on the generic source, whose bool result is never read; only the finishing of the
        /// task matters.
        /// </summary>
        readonly TaskCompletionSource<bool> _inner = new();
        public Task Task => _inner.Task;
        /// <summary>
        /// Returns false when the task has already finished.
        /// </summary>
        public bool TrySetResult() => _inner.TrySetResult(true);
    }
}

namespace System
{
    /// <summary>.NET Core's GC memory figures: here only the memory the machine has.</summary>
    public readonly struct GCMemoryInfo
    {
        /// <summary>
        /// Only the total is filled in; the extension on GC below supplies the machine's physical
        /// memory here.
        /// </summary>
        public GCMemoryInfo(long total) => TotalAvailableMemoryBytes = total;
        public long TotalAvailableMemoryBytes { get; }
    }
}

namespace Allelin
{
    /// <summary>
    /// Holds extension members over the framework's types, so calls such as Math.Clamp or
    /// text.Split(',', options) in the shared files resolve here when the framework lacks them.
    /// </summary>
    static class Net48
    {
        extension(GC)
        {
            /// <summary>The machine's physical memory, as Visual Basic's runtime reports it.</summary>
            public static GCMemoryInfo GetGCMemoryInfo() =>
                new((long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory);
        }

        extension(Math)
        {
            // Values below min become min and values above max become max: Clamp(15, 0, 10) is 10
            // and Clamp(-3, 0, 10) is 0.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        }

        extension(float)
        {
            // NaN and both infinities are the only values that are not finite.
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
            public static double Truncate(double d) => Math.Truncate(d);
        }

        extension(char)
        {
            // Only the ten ASCII digits count, unlike char.IsDigit, which also accepts digits of
            // other scripts.
            public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
            public static bool IsAsciiLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
            public static bool IsAsciiLetterOrDigit(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z';
        }

        extension(string)
        {
            // Formats the interpolated text with the given culture, so with the invariant culture
            // 1.5 reads as "1.5" whatever the machine's culture is.
            public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
            // Turns the char into a one-character string for the framework's Join.
            public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);
        }

        extension(string s)
        {
            // Ordinal comparison goes straight to the framework's Replace. Other comparisons
            // search with IndexOf under that comparison and copy the text between matches: "aXbx"
            // with "x" to "-" under OrdinalIgnoreCase gives "a-b-".
            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                if (comparison == StringComparison.Ordinal) return s.Replace(oldValue, newValue);
                var text = new System.Text.StringBuilder();
                int at = 0, found;
                while ((found = s.IndexOf(oldValue, at, comparison)) >= 0)
                {
                    text.Append(s, at, found - at).Append(newValue);
                    // Searching resumes after the match, so replaced text is never searched again.
                    at = found + oldValue.Length;
                }
                // Appends the text after the last match, or the whole string when nothing matched.
                return text.Append(s, at, s.Length - at).ToString();
            }

            // An empty string starts and ends with no character, so both tests give false for it.
            public bool StartsWith(char c) => s.Length > 0 && s[0] == c;
            public bool EndsWith(char c) => s.Length > 0 && s[s.Length - 1] == c;
            public bool Contains(char c) => s.IndexOf(c) >= 0;
            // StringSplitOptions.None keeps empty parts: "a,,b" split on "," gives "a", "", "b".
            public string[] Split(string separator) => s.Split(new[] { separator }, StringSplitOptions.None);
            // The count caps the number of parts, and the last part keeps the rest: "a:b:c" split
            // on ':' with count 2 gives "a" and "b:c".
            public string[] Split(char separator, int count) => s.Split(new[] { separator }, count);
            public string[] Split(string separator, int count) => s.Split(new[] { separator }, count, StringSplitOptions.None);
            /// <summary>Honours <c>TrimEntries</c> (2), which .NET Framework doesn't know.</summary>
            public string[] Split(char separator, StringSplitOptions options)
            {
                // Splits with no options first, then applies the two options by hand.
                var parts = s.Split(new[] { separator });
                // Trimming comes before removing empties, so a part of only spaces is dropped when
                // both options are set: " a , ," gives " a ", " ", "", then "a", "", "", then just
                // "a".
                if (((int)options & 2) != 0) parts = parts.Select(p => p.Trim()).ToArray();
                return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(p => p.Length > 0).ToArray() : parts;
            }
        }

        extension(StringSplitOptions)
        {
            // The value 2 matches .NET's TrimEntries, which the Split above tests for.
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        /// <summary>
        /// Lets shared code write foreach (var (key, value) in map) over a dictionary.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        /// <summary>
        /// A missing key gives the fallback, which is the type's default unless the caller passes
        /// one.
        /// </summary>
        public static TValue? GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> map, TKey key, TValue? fallback = default) =>
            map.TryGetValue(key, out var value) ? value : fallback;

        /// <summary>
        /// On a missing key value is left at its default and the result is false; on a hit the
        /// value is read before the entry is removed.
        /// </summary>
        public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key, out TValue value) =>
            map.TryGetValue(key, out value!) && map.Remove(key);

        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key, TValue value)
        {
            // An existing key keeps its old value, and the call reports false rather than throwing
            // as Add would.
            if (map.ContainsKey(key)) return false;
            map.Add(key, value);
            return true;
        }

        /// <summary>
        /// An empty sequence gives the type's default instead of throwing.
        /// </summary>
        public static T MinBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            using var e = items.GetEnumerator();
            if (!e.MoveNext()) return default!;
            T best = e.Current;
            var least = key(best);
            var order = Comparer<TKey>.Default;
            // Only a strictly smaller key replaces the best, so among equal keys the first one
            // wins; the key of the new best is computed again to update least.
            while (e.MoveNext())
                if (order.Compare(key(e.Current), least) < 0) least = key(best = e.Current);
            return best;
        }

        extension(Task task)
        {
            // Faulted and cancelled tasks give false, as does a task still running.
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        public static Task WaitForExitAsync(this System.Diagnostics.Process process, CancellationToken cancel = default)
        {
            // The generic source is used directly; its bool result is only a signal.
            var done = new TaskCompletionSource<bool>();
            // Without raising events the Exited handler below never runs.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => done.TrySetResult(true);
            // Checked after subscribing, so an exit that happens between starting and subscribing
            // still finishes the task; TrySetResult keeps a second finish harmless.
            if (process.HasExited) done.TrySetResult(true);
            // Cancelling only cancels the returned task; the process keeps running.
            cancel.Register(() => done.TrySetCanceled());
            return done.Task;
        }

        extension(Path)
        {
            /// <summary>The path from a folder to a file inside it, or the path itself.</summary>
            public static string GetRelativePath(string relativeTo, string path)
            {
                // The folder gets one ending separator so the Uri treats it as a folder; without
                // it the last folder name would be taken as a file and left out of the result.
                var folder = new Uri(Path.GetFullPath(relativeTo).TrimEnd('/', '\\') + Path.DirectorySeparatorChar);
                // MakeRelativeUri escapes characters such as spaces; unescaping turns them back.
                // With folder C:\a and path C:\a\b\c d.txt this gives b/c d.txt.
                var relative = Uri.UnescapeDataString(folder.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString());
                // A path equal to the folder gives an empty relative Uri, reported as "."; forward
                // slashes become the platform's separator.
                return relative.Length == 0 ? "." : relative.Replace('/', Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Carriage return plus line feed is tried first, so it becomes one replacement rather than
        /// two; the other line-break characters are replaced one by one.
        /// </summary>
        public static string ReplaceLineEndings(this string s, string replacement) =>
            System.Text.RegularExpressions.Regex.Replace(s, "\r\n|[\r\n\f\u0085\u2028\u2029]", replacement);

        extension(File)
        {
            // Runs the synchronous read on the thread pool; the token only stops the work before
            // it starts.
            public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancel = default) =>
                Task.Run(() => File.ReadAllBytes(path), cancel);
            public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancel = default) =>
                Task.Run(() => File.WriteAllBytes(path, bytes), cancel);
        }

        public static IOrderedEnumerable<T> OrderDescending<T>(this IEnumerable<T> items) => items.OrderByDescending(x => x);
        /// <summary>
        /// Buffers the whole sequence, then skips all but the last count items; a count above the
        /// length yields every item.
        /// </summary>
        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> items, int count)
        {
            var all = items.ToList();
            return all.Skip(Math.Max(0, all.Count - count));
        }

        /// <summary>
        /// Stops at the first match; the fallback comes back when nothing matches, including for an
        /// empty sequence.
        /// </summary>
        public static T FirstOrDefault<T>(this IEnumerable<T> items, Func<T, bool> match, T fallback)
        {
            foreach (var item in items) if (match(item)) return item;
            return fallback;
        }

        /// <summary>
        /// Walks the whole sequence so the last match wins.
        /// </summary>
        public static T LastOrDefault<T>(this IEnumerable<T> items, Func<T, bool> match, T fallback)
        {
            T found = fallback;
            foreach (var item in items) if (match(item)) found = item;
            return found;
        }

        /// <summary>
        /// MatchCollection enumerates as plain objects, so Cast turns it into Match items before
        /// counting.
        /// </summary>
        public static int Count(this System.Text.RegularExpressions.MatchCollection matches, Func<System.Text.RegularExpressions.Match, bool> match) =>
            matches.Cast<System.Text.RegularExpressions.Match>().Count(match);

        /// <summary>The task's own outcome, or a timeout once <paramref name="limit"/> passes.</summary>
        public static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan limit)
        {
            // Whichever finishes first of the task and the delay decides; after a timeout the task
            // keeps running and the delay is not cancelled.
            if (await Task.WhenAny(task, Task.Delay(limit)).ConfigureAwait(false) != task) throw new TimeoutException();
            // Awaiting the finished task again rethrows its own exception or returns its result.
            return await task.ConfigureAwait(false);
        }

        extension(System.Diagnostics.ProcessStartInfo info)
        {
            /// <summary>The arguments one by one; each added one is quoted into <c>Arguments</c>.</summary>
            public System.Collections.ObjectModel.Collection<string> ArgumentList => ArgumentLists.GetValue(info, i => new QuotedArguments(i));
        }

        /// <summary>
        /// Keyed weakly by the start info, so each list lives as long as its ProcessStartInfo;
        /// GetValue above makes the list on first read and returns the same one afterwards.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Diagnostics.ProcessStartInfo, QuotedArguments> ArgumentLists = new();

        /// <summary>
        /// A Collection that writes every argument back into the start info's single Arguments
        /// string.
        /// </summary>
        sealed class QuotedArguments(System.Diagnostics.ProcessStartInfo info) : System.Collections.ObjectModel.Collection<string>
        {
            protected override void InsertItem(int index, string item)
            {
                // Each insertion rebuilds the whole Arguments string from all items, quoting each
                // one.
                base.InsertItem(index, item);
                info.Arguments = string.Join(" ", this.Select(Quote));
            }

            /// <summary>Quoted the way the C runtime (and Mono) split a command line back.</summary>
            static string Quote(string arg)
            {
                // Text with no space, tab or quote needs no quoting; an empty argument falls
                // through and becomes "" so it still counts as one argument.
                if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
                var text = new StringBuilder("\"");
                int slashes = 0;
                foreach (char c in arg)
                {
                    // Backslashes are counted and held back, because how many to write depends on
                    // what follows them.
                    if (c == '\\') { slashes++; continue; }
                    // Before a quote the run is doubled and one more is added to escape the quote;
                    // before any other character it is written as is. say "hi" becomes "say
                    // \"hi\"".
                    text.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                    slashes = 0;
                }
                // Backslashes at the end are doubled so the closing quote stays a quote: a b\
                // becomes "a b\\".
                return text.Append('\\', slashes * 2).Append('"').ToString();
            }
        }

        extension(File)
        {
            // Mono's permission flags go through as their number, since the enum here names only
            // None.
            public static UnixFileMode GetUnixFileMode(string path) => (UnixFileMode)new Mono.Unix.UnixFileInfo(path).FileAccessPermissions;
            public static void SetUnixFileMode(string path, UnixFileMode mode) =>
                new Mono.Unix.UnixFileInfo(path).FileAccessPermissions = (Mono.Unix.FileAccessPermissions)mode;
        }

        /// <summary>
        /// Searches for the character as a one-character string, so the comparison rules apply.
        /// </summary>
        public static int IndexOf(this string s, char c, StringComparison comparison) => s.IndexOf(c.ToString(), comparison);

        extension(int)
        {
            // Copies the span to a string, as the framework parses only strings.
            public static bool TryParse(ReadOnlySpan<char> text, System.Globalization.NumberStyles style, IFormatProvider provider, out int value) =>
                int.TryParse(text.ToString(), style, provider, out value);
        }

        extension(Encoding)
        {
            // Code page 28591 is ISO-8859-1, which maps each byte 0 to 255 to the char of the same
            // value.
            public static Encoding Latin1 => Encoding.GetEncoding(28591);
        }

        extension(HttpMethod)
        {
            // Each read builds a new HttpMethod; HttpMethod compares by its method text, so these
            // still match one another.
            public static HttpMethod Patch => new("PATCH");
        }

        /// <summary>
        /// Orders by the items themselves with the default comparer.
        /// </summary>
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> items) => items.OrderBy(x => x);
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> items, IComparer<T> comparer) => items.OrderBy(x => x, comparer);

        /// <summary>
        /// Skips leading bytes equal to value and returns the rest of the same memory: {0, 0, 5, 0}
        /// trimmed of 0 gives {5, 0}; all matching bytes give an empty span.
        /// </summary>
        public static Span<byte> TrimStart(this Span<byte> span, byte value)
        {
            int i = 0;
            while (i < span.Length && span[i] == value) i++;
            return span.Slice(i);
        }

        /// <summary>
        /// The token only matches .NET's signature; the framework's reads here take none.
        /// </summary>
        public static Task<byte[]> ReadAsByteArrayAsync(this HttpContent content, CancellationToken ct) => content.ReadAsByteArrayAsync();
        public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken ct) => content.ReadAsStringAsync();
        public static Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken ct) => content.ReadAsStreamAsync();
        public static Task<string> ReadToEndAsync(this TextReader reader, CancellationToken ct) => reader.ReadToEndAsync();

        /// <summary>
        /// Copies the memory into an array, since the framework's stream writes from arrays.
        /// </summary>
        public static async ValueTask WriteAsync(this Stream stream, ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            var bytes = data.ToArray();
            await stream.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
        }

        public static async ValueTask<int> ReadAsync(this Stream stream, Memory<byte> into, CancellationToken ct = default)
        {
            // Reads at most into.Length bytes into a temporary array, then copies only the bytes
            // read.
            var bytes = new byte[into.Length];
            int read = await stream.ReadAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
            bytes.AsMemory(0, read).CopyTo(into);
            return read;
        }

        /// <summary>Reads until <paramref name="minimum"/> bytes are in, or the stream ends.</summary>
        public static int ReadAtLeast(this Stream stream, byte[] buffer, int minimum, bool throwOnEndOfStream = true)
        {
            // Each Read may fill the rest of the buffer, so the total can go past minimum: with
            // minimum 4 and a 16-byte buffer, one read of 10 bytes returns 10.
            int total = 0;
            while (total < minimum)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                // A read of zero means the stream ended; the caller chooses between an exception
                // and a short count.
                if (read == 0)
                {
                    if (throwOnEndOfStream) throw new EndOfStreamException();
                    break;
                }
                total += read;
            }
            return total;
        }

        /// <summary>Cancelling stops the listener, and the wait ends as cancelled, as in .NET.</summary>
        public static async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(this System.Net.Sockets.TcpListener listener, CancellationToken ct)
        {
            // Stopping the listener is what ends the pending accept. The registration is disposed
            // when the block ends, so a later cancel no longer stops the listener.
            using (ct.Register(listener.Stop))
            {
                // The error that Stop causes becomes an OperationCanceledException only when the
                // token asked for it; other errors pass through unchanged.
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            }
        }

        /// <summary>.NET Core's scalar values of a string; a lone surrogate reads as U+FFFD, as there.</summary>
        public static IEnumerable<Rune> EnumerateRunes(this string s)
        {
            // Walks the string by UTF-16 units, and a pair takes two.
            for (int i = 0; i < s.Length; i++)
            {
                // A valid pair gives one scalar value and skips its low half: U+D83D followed by
                // U+DE00 gives U+1F600. A surrogate without its partner, such as a high one at the
                // end, yields U+FFFD.
                if (char.IsSurrogatePair(s, i)) { yield return new Rune(char.ConvertToUtf32(s[i], s[i + 1])); i++; }
                else yield return new Rune(char.IsSurrogate(s[i]) ? 0xFFFD : s[i]);
            }
        }

        /// <summary>.NET 6's cancellable accept. Cancelling leaves the listener open, as in .NET; the
        /// listener's Dispose ends a waiting accept.</summary>
        public static Task<System.Net.Sockets.Socket> AcceptAsync(this System.Net.Sockets.Socket socket, CancellationToken ct) =>
            ct.IsCancellationRequested ? Task.FromCanceled<System.Net.Sockets.Socket>(ct)
                : Task<System.Net.Sockets.Socket>.Factory.FromAsync(socket.BeginAccept, socket.EndAccept, null);

        /// <summary>.NET 6's link target (through Mono.Posix): null when the path is no link.</summary>
        public static FileSystemInfo? ResolveLinkTarget(this DirectoryInfo info, bool returnFinalTarget)
        {
            // Without its ending separator, so the link itself is asked about and not its target.
            var path = info.FullName.Length > 1 ? info.FullName.TrimEnd(Path.DirectorySeparatorChar) : info.FullName;
            // Reads the path as a link without following it.
            var link = new Mono.Unix.UnixSymbolicLinkInfo(path);
            // A missing path and a path that is no link both give null.
            if (!link.Exists || !link.IsSymbolicLink) return null;
            // For the final target the whole chain of links is resolved; otherwise only the link's
            // own stored target is returned.
            return new DirectoryInfo(returnFinalTarget ? Mono.Unix.UnixPath.GetCompleteRealPath(path) : link.GetContents().FullName);
        }

        extension(Directory)
        {
            /// <summary>.NET Core's enumeration with options: the files under path whose names match
            /// pattern (<c>*</c> and <c>?</c>), in the casing and depth the options ask.</summary>
            public static IEnumerable<string> EnumerateFiles(string path, string pattern, EnumerationOptions options)
            {
                // Turns the pattern into an anchored regex: "*.txt" escapes to \*\.txt and becomes
                // ^.*\.txt$. Only PlatformDefault and CaseInsensitive give IgnoreCase;
                // CaseSensitive matches exactly.
                var name = new System.Text.RegularExpressions.Regex(
                    "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    options.MatchCasing == MatchCasing.CaseSensitive ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Results are gathered in a list and returned at the end, not yielded one by one.
                var found = new List<string>();
                // A stack gives a depth-first walk; results come in no sorted order.
                var pending = new Stack<string>();
                pending.Push(path);
                while (pending.Count > 0)
                {
                    var folder = pending.Pop();
                    string[] files, folders;
                    // A folder that refuses access is skipped only when it is not the starting
                    // folder and IgnoreInaccessible is set; errors on the starting folder, and all
                    // other errors, reach the caller.
                    try
                    {
                        files = Directory.GetFiles(folder);
                        folders = options.RecurseSubdirectories ? Directory.GetDirectories(folder) : [];
                    }
                    catch (Exception e) when (options.IgnoreInaccessible && folder != path && e is UnauthorizedAccessException or System.Security.SecurityException) { continue; }
                    // Only the file name is matched, not its folder.
                    found.AddRange(files.Where(f => name.IsMatch(Path.GetFileName(f))));
                    foreach (var inner in folders) pending.Push(inner);
                }
                return found;
            }
        }

        /// <summary>.NET Framework's Kill ends the process alone; its children are left.</summary>
        public static void Kill(this System.Diagnostics.Process process, bool entireProcessTree) => process.Kill();

        extension(RandomNumberGenerator)
        {
            // A count of zero gives an empty array.
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                // Each call makes and disposes its own generator.
                using var random = RandomNumberGenerator.Create();
                random.GetBytes(bytes);
                return bytes;
            }
        }

        extension(File)
        {
            public static void Move(string from, string to, bool overwrite)
            {
                // The framework's Move throws when the target exists, so the target is deleted
                // first when overwriting is asked.
                if (overwrite && File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
        }

        extension(Environment)
        {
            /// <summary>Milliseconds on a clock that only goes forward.</summary>
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);

            /// <summary>The program's own file (under Mono, not the mono launcher's).</summary>
            public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
        }

        extension(System.Net.HttpStatusCode)
        {
            // 308 is HTTP's Permanent Redirect, which the framework's enum does not name.
            public static System.Net.HttpStatusCode PermanentRedirect => (System.Net.HttpStatusCode)308;
        }

        extension(System.Net.Sockets.NetworkStream stream)
        {
            /// <summary>The stream's socket, which .NET Framework keeps protected.</summary>
            public System.Net.Sockets.Socket Socket => (System.Net.Sockets.Socket)typeof(System.Net.Sockets.NetworkStream)
                .GetProperty("Socket", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(stream)!;
        }

        extension(HttpRequestException e)
        {
            /// <summary>.NET Framework's exception carries no status; its message ends in it
            /// ("Response status code does not indicate success: 404 (Not Found).").</summary>
            public System.Net.HttpStatusCode? StatusCode =>
                System.Text.RegularExpressions.Regex.Match(e.Message, @"success: (\d{3})") is { Success: true } m
                    ? (System.Net.HttpStatusCode)int.Parse(m.Groups[1].Value) : null;
        }

        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Mono reports Unix on both Linux and macOS, so the /System/Library folder found on
            // macOS tells them apart.
            public static bool IsLinux() => Environment.OSVersion.Platform == PlatformID.Unix && !Directory.Exists("/System/Library");
            public static bool IsMacOS() => Environment.OSVersion.Platform == PlatformID.Unix && Directory.Exists("/System/Library");
        }

        extension(Random)
        {
            /// <summary>One generator a thread, as .NET's shared one is safe across threads.</summary>
            public static Random Shared => SharedRandom.Value;
        }

        /// <summary>
        /// Seeded from a new Guid's hash rather than the clock, so threads started in the same
        /// instant don't get equal sequences.
        /// </summary>
        static readonly ThreadLocal<Random> SharedRandom = new(() => new Random(Guid.NewGuid().GetHashCode()));

        extension(TimeZoneInfo zone)
        {
            /// <summary>Mono reads the IANA database; .NET Framework on Windows has Windows ids.</summary>
            public bool HasIanaId => !OperatingSystem.IsWindows();
        }

        extension(TimeZoneInfo)
        {
            /// <summary>.NET Framework carries no Windows-to-IANA table, so no id converts.</summary>
            public static bool TryConvertWindowsIdToIanaId(string windowsId, out string? ianaId)
            {
                // Every call reports failure with no id.
                ianaId = null;
                return false;
            }
        }

        extension(Convert)
        {
            public static byte[] FromHexString(string hex)
            {
                // Each byte takes two hex digits, so odd-length text can't be read.
                if (hex.Length % 2 != 0) throw new FormatException("The hex text has an odd length.");
                var bytes = new byte[hex.Length / 2];
                // Each pair of characters is parsed in base 16: "0aFF" gives 0x0A and 0xFF.
                for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                return bytes;
            }
            // BitConverter writes "0A-FF"; removing the dashes gives "0AFF", in capital letters.
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
            public static string ToHexString(byte[] bytes, int offset, int length) =>
                BitConverter.ToString(bytes, offset, length).Replace("-", "");
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] data)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(data);
            }

            // Hashes from the stream's current position to its end.
            public static byte[] HashData(Stream data)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(data);
            }
        }

        extension(HMACSHA1)
        {
            public static byte[] HashData(byte[] key, ReadOnlySpan<byte> data)
            {
                using var hmac = new HMACSHA1(key);
                // Copies the span to an array, since the framework's ComputeHash takes arrays.
                return hmac.ComputeHash(data.ToArray());
            }
        }

        extension(ECDsa key)
        {
            /// <summary>Reads an EC public key from its DER SubjectPublicKeyInfo.</summary>
            public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> der, out int bytesRead)
            {
                try
                {
                    // Walks the DER structure: a sequence holding the algorithm sequence and then
                    // the key's bit string.
                    var spki = new AsnReader(der.ToArray(), AsnEncodingRules.DER);
                    var seq = spki.ReadSequence();
                    var algorithm = seq.ReadSequence();
                    // The first identifier names the key algorithm and is skipped; the second
                    // names the curve.
                    algorithm.ReadObjectIdentifier();
                    string curve = algorithm.ReadObjectIdentifier();
                    byte[] point = seq.ReadBitString(out _);
                    // SEC 1's uncompressed point is the byte 4 followed by X and Y of equal
                    // length; compressed points are refused.
                    if (point.Length < 3 || point[0] != 4) throw new CryptographicException("Only uncompressed EC points are read.");
                    // A 65-byte P-256 point gives n = 32: bytes 1 to 32 are X and the rest are Y.
                    int n = (point.Length - 1) / 2;
                    key.ImportParameters(new ECParameters
                    {
                        Curve = ECCurve.CreateFromValue(curve),
                        Q = new ECPoint { X = point.Skip(1).Take(n).ToArray(), Y = point.Skip(1 + n).ToArray() },
                    });
                    // The whole input counts as read, even if bytes follow the structure.
                    bytesRead = der.Length;
                }
                catch (AsnContentException e)
                {
                    // Malformed DER surfaces as a CryptographicException, as .NET's importer
                    // reports it.
                    throw new CryptographicException(e.Message, e);
                }
            }

            public bool VerifyData(Stream data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
            {
                // The fixed-field form is what the framework's VerifyData already expects.
                if (format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation) return key.VerifyData(data, signature, hash);
                try
                {
                    var seq = new AsnReader(signature, AsnEncodingRules.DER).ReadSequence();
                    // Each half is the key size rounded up to whole bytes: 256 bits give 32 and
                    // 521 bits give 66.
                    int size = (key.KeySize + 7) / 8;
                    byte[] fixedForm = new byte[2 * size];
                    foreach (int half in new[] { 0, 1 })
                    {
                        // DER integers carry a leading zero when their top bit is set; it is
                        // stripped, so a 33-byte value becomes 32 bytes.
                        byte[] part = seq.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray();
                        // A value wider than its field can't belong to this key, so the signature
                        // fails.
                        if (part.Length > size) return false;
                        // Shorter values are right-aligned with zeros in front: a 31-byte r starts
                        // one byte into its 32-byte field.
                        Array.Copy(part, 0, fixedForm, half * size + size - part.Length, part.Length);
                    }
                    return key.VerifyData(data, fixedForm, hash);
                }
                catch (AsnContentException)
                {
                    // A signature that isn't valid DER fails verification rather than throwing.
                    return false;
                }
            }
        }
    }
}

namespace Allelin
{
    /// <summary>.NET 9's PKCS #12 loader, as the Windows program calls it: Microsoft.Bcl.Cryptography's
    /// copy hands Mono a rebuilt file that Mono's reader refuses, so the file goes to the certificate.</summary>
    static class X509CertificateLoader
    {
        /// <summary>
        /// Hands the path straight to the certificate constructor, which reads the file itself.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 LoadPkcs12FromFile(string path, string? password,
            System.Security.Cryptography.X509Certificates.X509KeyStorageFlags flags) => new(path, password, flags);
    }
}
