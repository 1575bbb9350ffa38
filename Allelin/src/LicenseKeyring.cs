/*
 * Keeps one license record in the Secret Service when libsecret can be reached, and in a file
 * through LicenseStore otherwise. Load, Save and Delete call the nested Keyring class first and
 * fall back to the file when it reports failure. A successful keyring write removes the file copy,
 * and a Load that finds the keyring empty moves a file copy into it. Keyring holds process-wide
 * flags, so a failure to load or initialize libsecret sends every later call to the file.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using GLib;
using Secret;
using SecretInternal = Secret.Internal;
using HashTable = GLib.HashTable;

namespace Allelin;

/// <summary>
/// The license on Linux, through libsecret (GNOME Keyring and KDE Wallet speak
/// it alike), so it is not left in a plain file next to the settings. Where
/// there is no Secret Service, it goes in <c>~/.config/allelin/license.json</c>
/// with owner-only permissions.
/// </summary>
internal sealed class LicenseKeyring
{
    /// <summary>
    /// Both attribute values go into every lookup, store and clear, so the three calls address the
    /// same keyring item.
    /// </summary>
    const string Service = "com.eldenor.Allelin.license";
    const string Account = "activation";

    /// <summary>
    /// _fallback is also the migration source for Load; _fallbackPath is kept for the folder and
    /// permission steps in Save.
    /// </summary>
    readonly LicenseStore _fallback;
    readonly string _fallbackPath;

    public LicenseKeyring(string fallbackPath, IDataProtector protector)
    {
        _fallbackPath = fallbackPath;
        _fallback = new LicenseStore(fallbackPath, protector);
    }

    /// <summary>
    /// Prefers the keyring; the file is read when the keyring is unreachable or holds nothing.
    /// </summary>
    public StoredLicense? Load()
    {
        // TryLookup returns true with a null value when the keyring answered but holds no item,
        // which is the case that triggers the migration below.
        if (Keyring.TryLookup(out string? json))
        {
            if (json != null)
                return LicenseStore.Deserialize(System.Text.Encoding.UTF8.GetBytes(json));

            // A license saved before the keyring was reachable is still in the
            // file. Move it in, then let the file go.
            var migrating = _fallback.Load();
            // The file is deleted only after the keyring accepted the copy; if the store fails,
            // the file stays and still serves the license. A failed delete is ignored, since the
            // keyring copy is read first on the next Load.
            if (migrating != null && Keyring.TryStore(System.Text.Encoding.UTF8.GetString(LicenseStore.Serialize(migrating))))
                try { _fallback.Delete(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            return migrating;
        }
        // Keyring unreachable or failed: the file is the only source.
        return _fallback.Load();
    }

    public void Save(StoredLicense license)
    {
        if (Keyring.TryStore(System.Text.Encoding.UTF8.GetString(LicenseStore.Serialize(license))))
        {
            try { _fallback.Delete(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return;
        }

        // The folder is made owner-only before the store writes into it, and RestrictFile then
        // sets the written file to owner read/write, ignoring I/O errors.
        Xdg.EnsurePrivateFolder(Path.GetDirectoryName(_fallbackPath)!);
        _fallback.Save(license);
        Xdg.RestrictFile(_fallbackPath);
    }

    public void Delete()
    {
        // Keyring errors are logged inside TryClear; exceptions from deleting the file are not
        // caught here and reach the caller.
        Keyring.TryClear();
        _fallback.Delete();
    }

    static class Keyring
    {
        /// <summary>
        /// Hashes a NUL-terminated byte string: start at 5381, then h = h*33 + byte for each byte,
        /// wrapping on overflow; for "a" (97) that is 5381*33+97 = 177670. Held in a static field
        /// so the delegate handed to native code stays reachable.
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
        /// Keys compare equal when they decode to the same UTF-8 string, so two separately
        /// allocated copies of the same text match.
        /// </summary>
        static readonly GLib.Internal.EqualFunc Equal = (a, b)
            => Marshal.PtrToStringUTF8(a) == Marshal.PtrToStringUTF8(b);

        /// <summary>
        /// _unavailable is sticky for the process: once set, Ready returns false without retrying
        /// initialization.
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
            Console.Error.WriteLine($"[license] no Secret Service ({e.GetType().Name}: {e.Message}); " +
                                    "the license goes in ~/.config/allelin/license.json");
        }

        /// <summary>
        /// Builds the attribute table {service: Service, account: Account} from unmanaged UTF-8
        /// copies. The table is disposed at the end of the try block, before the finally frees the
        /// strings it points at.
        /// </summary>
        static T WithAttributes<T>(Func<HashTable, T> use)
        {
            var pointers = new[] { "service", Service, "account", Account }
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

        public static bool TryLookup(out string? value)
        {
            value = null;
            if (!Ready()) return false;
            try
            {
                value = WithAttributes(table =>
                {
                    // Null schema, the attribute table and no cancellable. A valid error handle
                    // becomes a GException, caught below as a lookup failure, while an invalid
                    // password handle means no matching item and yields null.
                    var password = SecretInternal.Functions.PasswordLookupSync(
                        SecretInternal.SchemaUnownedHandle.NullHandle, table.Handle, nint.Zero, out var error);
                    using (password)
                    {
                        using (error)
                            if (!error.IsInvalid) throw new GException(error);
                        return password.IsInvalid ? null : password.ConvertToString();
                    }
                });
                return true;
            }
            catch (GException e)
            {
                Console.Error.WriteLine("[license] keyring lookup failed: " + e.Message);
                return false;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
            {
                Unavailable(e);
                return false;
            }
        }

        public static bool TryStore(string value)
        {
            if (!Ready()) return false;
            try
            {
                // Null collection and cancellable; the returned bool is the store's own success
                // flag.
                return WithAttributes(table =>
                    Secret.Functions.PasswordStoreSync(null, table,
                        null, "Allelin PDF license", value, null));
            }
            catch (GException e)
            {
                Console.Error.WriteLine("[license] keyring store failed: " + e.Message);
                return false;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
            {
                Unavailable(e);
                return false;
            }
        }

        public static void TryClear()
        {
            if (!Ready()) return;
            // The result of the clear is not used; whether an item existed makes no difference to
            // Delete.
            try { WithAttributes(table => Secret.Functions.PasswordClearSync(null, table, null)); }
            catch (GException e)
            {
                Console.Error.WriteLine("[license] keyring clear failed: " + e.Message);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
            {
                Unavailable(e);
            }
        }
    }
}
