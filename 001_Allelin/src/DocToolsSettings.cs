using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The document tools' remembered choices, shared by every window and kept in
/// doctools.json beside the settings.</summary>
internal sealed class DocToolsSettings
{
    public static readonly DocToolsSettings Shared = new(Path.Combine(AppSettings.AppDataFolder, "doctools.json"));

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _path;
    private JsonObject? _data;

    public DocToolsSettings(string path) => _path = path;

    public CombineOptions Combine
    {
        get => Read<CombineOptions>("combine") ?? new CombineOptions();
        set => Write("combine", JsonSerializer.SerializeToNode(value));
    }

    public ReduceOptions Reduce
    {
        get => Read<ReduceOptions>("reduce") ?? new ReduceOptions();
        set => Write("reduce", JsonSerializer.SerializeToNode(value));
    }

    public HeadersSpec Headers
    {
        get => HeadersSpec.FromStored(Data["headers"] as JsonObject);
        set => Write("headers", value.ToStored());
    }

    public JsonObject? Rasterize
    {
        get => Data["rasterize"]?.DeepClone() as JsonObject;
        set => Write("rasterize", value?.DeepClone());
    }

    public ClientCopyOptions ClientCopy
    {
        get => Read<ClientCopyOptions>("clientCopy") ?? new ClientCopyOptions();
        set => Write("clientCopy", value.ToJson());
    }

    public string ProgramFirmTable
    {
        get => PageTools.Str(Data["programFirmTable"]);
        set => Write("programFirmTable", value);
    }

    private T? Read<T>(string key) where T : class
    {
        try { return Data[key]?.Deserialize<T>(Json); }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException) { return null; }
    }

    private void Write(string key, JsonNode? value)
    {
        Data[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, Data.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("[doctools] settings: " + e.Message);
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
