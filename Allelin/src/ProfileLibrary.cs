using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The saved profiles: one profile file each in a folder, named after the profile.</summary>
internal sealed class ProfileLibrary(string directory)
{
    public string Directory { get; } = directory;

    public string PathOf(string name) => Path.Combine(Directory, ProfileFile.FileName(name));

    /// <summary>Every profile that reads, by name; a file that doesn't read is left out.</summary>
    public List<ProfileEntry> Entries()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        var entries = new List<ProfileEntry>();
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*" + ProfileFile.Extension))
        {
            try
            {
                var profile = ProfileFile.Read(file);
                entries.Add(new ProfileEntry(ProfileFile.Name(profile), file, ProfileFile.Firm(profile), File.GetLastWriteTime(file)));
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public JsonObject Read(string name) =>
        Entries().FirstOrDefault(e => e.Name == name) is { } entry ? ProfileFile.Read(entry.Path)
        : throw new FileNotFoundException($"There is no profile named “{name}”.");

    public void Save(string name, JsonObject profile)
    {
        profile["name"] = name;
        ProfileFile.Write(PathOf(name), profile);
    }

    /// <summary>The name, or the name with the first free number after it.</summary>
    public string UniqueName(string name)
    {
        var taken = Entries().Select(e => e.Name).ToHashSet();
        if (!taken.Contains(name)) return name;
        for (var i = 2; ; i++)
            if (!taken.Contains($"{name} {i}")) return $"{name} {i}";
    }

    /// <summary>A copy under the first free "… copy" name.</summary>
    public string Duplicate(string name)
    {
        var copy = UniqueName(name + " copy");
        Save(copy, Read(name));
        return copy;
    }
}
