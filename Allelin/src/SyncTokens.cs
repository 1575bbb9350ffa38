/*
 * Keeps one access token per sync server, keyed by the server after SyncServers.Normalize, in the
 * Secret Service when libsecret answers and in a JSON file otherwise. Get, Set and Remove call the
 * nested LibSecret class first and use the file store when it reports failure or no token. A
 * successful keyring write removes the file's copy. LibSecret takes the service and attribute name
 * as parameters with sync defaults, so other code can keep its own items through it. Its static
 * flags make a failure to load or initialize libsecret send every later call to the file.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using GLib;
using Secret;
using SecretInternal = Secret.Internal;
using HashTable = GLib.HashTable;

namespace Allelin;

/// <summary>
/// Allelin Sync access tokens, through libsecret (GNOME Keyring, KDE Wallet);
/// <c>~/.config/allelin/sync-tokens.json</c>, owner-only, where there is no
/// Secret Service.
/// </summary>
internal static class SyncTokens
{
    /// <summary>
    /// The file is written through Xdg.WritePrivateFile, which writes an owner-only temp file
    /// beside it and moves it into place.
    /// </summary>
    static readonly FileTokenStore Fallback = new(
        Path.Combine(Xdg.ConfigFolder, "sync-tokens.json"),
        new UnencryptedProtector(),
        Xdg.WritePrivateFile);

    /// <summary>
    /// Every method normalizes the server the same way, so Get, Set and Remove agree on the key for
    /// one server.
    /// </summary>
    public static string? Get(string? server)
    {
        var normalized = SyncServers.Normalize(server);
        // The keyring wins only when it answered and held a token; a token present only in the
        // file is returned from there and is not moved into the keyring.
        return LibSecret.TryLookup(normalized, out string? keyring) && keyring != null
            ? keyring
            : Fallback.Get(normalized);
    }

    public static void Set(string? server, string token)
    {
        var normalized = SyncServers.Normalize(server);
        // Once the keyring holds the token, the file's copy goes.
        if (LibSecret.TryStore(normalized, token))
        {
            // Failing to remove the file copy is ignored; Get reads the keyring first, so the
            // stale copy is not returned while the keyring works.
            try { Fallback.Remove(normalized); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return;
        }
        // Keyring refused or unreachable: the token goes in the file, and exceptions from that
        // write reach the caller.
        Fallback.Set(normalized, token);
    }

    public static void Remove(string? server)
    {
        var normalized = SyncServers.Normalize(server);
        // Both places are cleared whatever the keyring did; a file I/O failure is logged rather
        // than thrown.
        LibSecret.TryClear(normalized);
        try { Fallback.Remove(normalized); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("[sync] " + Fallback.FilePath + ": " + e.Message);
        }
    }

    /// <summary>A Secret Service behind the same accessors as LicenseKeyring.</summary>
    internal static class LibSecret
    {
        const string Service = "com.eldenor.Allelin.sync";

        /// <summary>
        /// Same byte hash as the license keyring's: h starts at 5381 and becomes h*33 + byte for
        /// each byte until the NUL, wrapping on overflow.
        /// </summary>
        static readonly GLib.Internal.HashFunc Hash = key =>
        {
            uint h = 5381;
            for (int i = 0; ; i++)
            {
                byte c = Marshal.ReadByte(key, i);
                if (c == 0)
                    return h;
                h = unchecked(h * 33 + c);
            }
        };

        /// <summary>
        /// Compares by decoded UTF-8 text, so separately allocated copies of one key string are
        /// equal.
        /// </summary>
        static readonly GLib.Internal.EqualFunc Equal = (a, b)
            => Marshal.PtrToStringUTF8(a) == Marshal.PtrToStringUTF8(b);

        /// <summary>
        /// Per-process flags; once _unavailable is set, every method returns early without touching
        /// libsecret.
        /// </summary>
        static bool _initialized, _unavailable;

        static bool Ready()
        {
            if (_unavailable) return false;
            if (_initialized) return true;
            try { Secret.Module.Initialize(); _initialized = true; }
            catch (Exception e) { Unavailable(e); }
            return _initialized;
        }

        static void Unavailable(Exception e)
        {
            _unavailable = true;
            Console.Error.WriteLine($"[sync] no Secret Service ({e.GetType().Name}: {e.Message}); " +
                                    $"tokens go in {Fallback.FilePath}");
        }

        /// <summary>One server's tokens, told apart inside the keyring by a second attribute.</summary>
        static T WithAttributes<T>(string server, Func<HashTable, T> use,
            string service = Service, string attribute = "server")
        {
            // For server "s" with the defaults, the table is {service: com.eldenor.Allelin.sync,
            // server: s}; a caller passing its own service and attribute gets a separate item. The
            // table is disposed when the try block ends, before the finally frees the four
            // strings.
            var pointers = new[] { "service", service, attribute, server }
                .Select(Marshal.StringToCoTaskMemUTF8).ToArray();
            try
            {
                using var table = new HashTable(GLib.Internal.HashTable.New(Hash, Equal));
                HashTable.Insert(table, pointers[0], pointers[1]);
                HashTable.Insert(table, pointers[2], pointers[3]);
                return use(table);
            }
            finally
            {
                foreach (var p in pointers)
                    Marshal.FreeCoTaskMem(p);
            }
        }

        /// <summary>
        /// Returns true when the keyring answered, with token null if no item matched; false when
        /// it could not be asked or raised an error.
        /// </summary>
        public static bool TryLookup(string server, out string? token,
            string service = Service, string attribute = "server")
        {
            token = null;
            if (!Ready()) return false;
            try
            {
                token = WithAttributes(server, table =>
                {
                    // A valid error handle means a libsecret error, rethrown as GException and
                    // logged below; an invalid password handle means no item.
                    var password = SecretInternal.Functions.PasswordLookupSync(
                        SecretInternal.SchemaUnownedHandle.NullHandle, table.Handle, nint.Zero, out var error);
                    using (password)
                    {
                        using (error)
                            if (!error.IsInvalid) throw new GException(error);
                        return password.IsInvalid ? null : password.ConvertToString();
                    }
                }, service, attribute);
                return true;
            }
            catch (GException e)
            {
                Console.Error.WriteLine("[sync] keyring lookup failed: " + e.Message);
                return false;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
            {
                Unavailable(e);
                return false;
            }
        }

        /// <summary>
        /// label defaults to "Allelin PDF sync · " followed by the server and becomes the stored
        /// item's label; the result is the store call's own success flag.
        /// </summary>
        public static bool TryStore(string server, string token,
            string service = Service, string attribute = "server", string? label = null)
        {
            if (!Ready()) return false;
            try
            {
                return WithAttributes(server, table =>
                    Secret.Functions.PasswordStoreSync(null, table,
                        null, label ?? "Allelin PDF sync · " + server, token, null),
                    service, attribute);
            }
            catch (GException e)
            {
                Console.Error.WriteLine("[sync] keyring store failed: " + e.Message);
                return false;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
            {
                Unavailable(e);
                return false;
            }
        }

        /// <summary>
        /// Failures are only logged; callers get no result, and a missing item is not reported.
        /// </summary>
        public static void TryClear(string server, string service = Service, string attribute = "server")
        {
            if (!Ready()) return;
            try { WithAttributes(server, table => Secret.Functions.PasswordClearSync(null, table, null), service, attribute); }
            catch (GException e)
            {
                Console.Error.WriteLine("[sync] keyring clear failed: " + e.Message);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
            {
                Unavailable(e);
            }
        }
    }
}
