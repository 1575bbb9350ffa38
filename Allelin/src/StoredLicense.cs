using System.IO;
using System.Text.Json;

namespace Allelin;

/// <summary>The license saved on this machine.</summary>
sealed record StoredLicense(string Key, string InstanceId, string Licensee, DateTimeOffset CheckedAt, int? ActivationLimit = null, int? ActivationUsage = null)
{
    public string Licensee { get; set; } = Licensee;
    public int? ActivationLimit { get; set; } = ActivationLimit;
    public int? ActivationUsage { get; set; } = ActivationUsage;

    /// <summary>"3 of 5 seats in use", or empty while the server hasn't said.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SeatsLine => ActivationLimit is > 0 && ActivationUsage is >= 0 ? $"{ActivationUsage} of {UpgradeCopy.Seats(ActivationLimit.Value)} in use" : "";
}

/// <summary>The saved license as JSON, passed through the data protector and
/// written via a scratch file so a failed save leaves the previous one.</summary>
sealed class LicenseStore
{
    private readonly string _path;
    private readonly IDataProtector _protector;

    public LicenseStore(string path, IDataProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    /// <summary>A missing or unreadable file is no license.</summary>
    public StoredLicense? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // Any failure to read or unprotect, such as a file written under another user, is
            // swallowed and treated as no license.
            return Deserialize(_protector.Unprotect(File.ReadAllBytes(_path)));
        }
        catch (Exception) { return null; }
    }

    public static byte[] Serialize(StoredLicense license) => JsonSerializer.SerializeToUtf8Bytes(license);

    public static StoredLicense? Deserialize(byte[] json)
    {
        try
        {
            var license = JsonSerializer.Deserialize<StoredLicense>(json);
            // A record missing its key or instance id is useless for validation and is dropped; an
            // absent licensee becomes an empty string.
            return license is null || string.IsNullOrEmpty(license.Key) || string.IsNullOrEmpty(license.InstanceId)
                ? null
                : license with { Licensee = license.Licensee ?? "" };
        }
        catch (JsonException) { return null; }
    }

    public void Save(StoredLicense license)
    {
        // The directory part of the path is assumed non-null; a bare root path would make
        // CreateDirectory throw.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var encrypted = _protector.Protect(Serialize(license));
        var scratch = _path + ".tmp";
        File.WriteAllBytes(scratch, encrypted);
        // The move replaces the old file in one step, so a crash mid-write leaves only the scratch
        // file behind and Load still sees the previous license.
        File.Move(scratch, _path, overwrite: true);
    }

    public void Delete()
    {
        // Exceptions from the delete itself are not caught here; callers see IO and access errors.
        if (File.Exists(_path)) File.Delete(_path);
    }
}
