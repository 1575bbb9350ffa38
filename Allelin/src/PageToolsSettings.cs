using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page tools' remembered choices, one JSON object per tool, kept in
/// pagetools.json beside the settings.</summary>
internal sealed class PageToolsSettings
{
    public static readonly PageToolsSettings Shared = new(Path.Combine(AppSettings.AppDataFolder, "pagetools.json"));

    private readonly string _path;
    private JsonObject? _data;

    public PageToolsSettings(string path) => _path = path;

    /// <summary>A copy of what the tool last kept, or null.</summary>
    public JsonObject? Get(string key) => Node(key) as JsonObject;

    /// <summary>A copy of the value kept under the key, or null.</summary>
    public JsonNode? Node(string key) => Data[key]?.DeepClone();

    /// <summary>Keeps the tool's choices; a failed write only loses them.</summary>
    public void Set(string key, JsonNode? value)
    {
        Data[key] = value?.DeepClone();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, Data.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("[" + Path.GetFileNameWithoutExtension(_path) + "] settings: " + e.Message);
        }
    }

    private JsonObject Data
    {
        get
        {
            if (_data is not null) return _data;
            try { _data = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject : null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
            return _data ??= [];
        }
    }
}
