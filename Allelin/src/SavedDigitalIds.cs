using System.Security.Cryptography.X509Certificates;

namespace Allelin;

/// <summary>
/// The digital IDs kept on this computer: each chosen certificate file is copied into the app's own
/// owner-only folder, its public part listed in the settings, and its password (when it may be
/// remembered) kept in the Secret Service.
/// </summary>
internal static class SavedDigitalIds
{
    const string Service = "com.eldenor.Allelin.digitalid";
    const string Attribute = "id";

#if NETFRAMEWORK // The Windows program: under its app data folder, the passwords in a file sealed with DPAPI.
    static string Folder => Path.Combine(AppSettings.AppDataFolder, "digital-ids");

    static readonly FileTokenStore Passwords = new(Path.Combine(Folder, "passwords.json"),
        new Edition.DpapiProtector(System.Text.Encoding.UTF8.GetBytes(Service)), key: id => id);
#else
    static string Folder => Path.Combine(Xdg.DataFolder, "digital-ids");
#endif

    static List<SavedDigitalId> Entries => SavedDigitalId.Parse(AppSettings.SavedDigitalIds);

    /// <summary>Every saved ID, with its public certificate only; opening asks for the private key.</summary>
    public static IReadOnlyList<SigningIdentity> Listed()
    {
        var list = new List<SigningIdentity>();
        foreach (var entry in Entries)
            if (entry.PublicCertificate() is { } certificate)
            {
                var mail = certificate.GetNameInfo(X509NameType.EmailName, false);
                list.Add(new SigningIdentity(certificate, entry.Name, string.IsNullOrEmpty(mail) ? null : mail, entry.Issuer, entry.Expires, entry.FileName));
            }
        return list;
    }

    /// <summary>The saved entry behind a local ID; null for a cloud ID or one not saved here.</summary>
    public static SavedDigitalId? Find(SigningIdentity identity) =>
        identity.Cloud is not null ? null : Entries.FirstOrDefault(e => e.Id == SavedDigitalId.IdOf(identity.Certificate));

    /// <summary>The kept copy of the entry's file, or null when it is gone.</summary>
    public static string? FileOf(SavedDigitalId entry) =>
        Path.Combine(Folder, entry.Id + ".p12") is var path && File.Exists(path) ? path : null;

    /// <summary>Keeps the opened file's ID: the file copied in, the entry listed, and the password remembered.</summary>
    public static SigningIdentity Import(string path, string password, X509Certificate2 certificate)
    {
        var entry = SavedDigitalId.Of(certificate, path);
#if NETFRAMEWORK
        Directory.CreateDirectory(Folder);
        File.Copy(path, Path.Combine(Folder, entry.Id + ".p12"), overwrite: true);
#else
        Xdg.EnsurePrivateFolder(Folder);
        File.Copy(path, Path.Combine(Folder, entry.Id + ".p12"), overwrite: true);
        Xdg.RestrictFile(Path.Combine(Folder, entry.Id + ".p12"));
#endif
        AppSettings.SavedDigitalIds = SavedDigitalId.Serialize(SavedDigitalId.With(Entries, entry));
        Remember(entry.Id, entry.Name, password);
        return SigningIdentity.Of(certificate, entry.FileName) with { Name = entry.Name };
    }

    /// <summary>The remembered password: whether passwords can be remembered here, whether one is, and it.</summary>
#if NETFRAMEWORK
    public static (bool Remember, bool Stored, string? Password) StoredPassword(string id) =>
        Passwords.Get(id) is { } password ? (true, true, password) : (true, false, null);

    public static void Remember(string id, string name, string password) => Passwords.Set(id, password);
#else
    public static (bool Remember, bool Stored, string? Password) StoredPassword(string id) =>
        SyncTokens.LibSecret.TryLookup(id, out var password, Service, Attribute)
            ? (true, password != null, password)
            : (false, false, null);

    public static void Remember(string id, string name, string password) =>
        SyncTokens.LibSecret.TryStore(id, password, Service, Attribute, "Allelin PDF digital ID · " + name);
#endif

    /// <summary>The kept file opened with its password; a refusal in the file's words otherwise.</summary>
    public static SigningIdentity Open(SavedDigitalId entry, string password)
    {
        var file = FileOf(entry) ?? throw new SignFailure(SigningWizardText.SavedMissing(entry.Name));
        var certificate = DigitalSign.LoadPfx(file, password);
        return SigningIdentity.Of(certificate, entry.FileName) with { Name = entry.Name };
    }

    /// <summary>Forgets the ID here: its listing, its copy and its password. The original file stays.</summary>
    public static void Remove(SavedDigitalId entry)
    {
        AppSettings.SavedDigitalIds = SavedDigitalId.Serialize(SavedDigitalId.Without(Entries, entry.Id));
#if NETFRAMEWORK
        Passwords.Remove(entry.Id);
#else
        SyncTokens.LibSecret.TryClear(entry.Id, Service, Attribute);
#endif
        try { File.Delete(Path.Combine(Folder, entry.Id + ".p12")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
