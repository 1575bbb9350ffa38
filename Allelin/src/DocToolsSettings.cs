/*
 * Keeps each document tool's choices under its own key in a PageToolsSettings store over a JSON
 * file, and every setter writes straight through to it. Combine, reduce and client-copy options
 * are deserialized in Read and replaced by fresh defaults when the key is absent or unreadable;
 * the headers spec goes through its own stored form, and the rasterize entry stays raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The document tools' remembered choices, shared by every window and kept in
/// doctools.json beside the settings.</summary>
internal sealed class DocToolsSettings
{
    public static readonly DocToolsSettings Shared = new(Path.Combine(AppSettings.AppDataFolder, "doctools.json"));

    /// <summary>
    /// The setters serialize with the default options, so reads ignore property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // The same store as the page tools', in a file of its own.
    private readonly PageToolsSettings _store;

    public DocToolsSettings(string path) => _store = new(path);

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
        get => HeadersSpec.FromStored(_store.Get("headers"));
        set => Write("headers", value.ToStored());
    }

    public JsonObject? Rasterize
    {
        get => _store.Get("rasterize");
        set => Write("rasterize", value);
    }

    public ClientCopyOptions ClientCopy
    {
        get => Read<ClientCopyOptions>("clientCopy") ?? new ClientCopyOptions();
        // Written by the options' own ToJson but read back by the generic deserializer in Read.
        set => Write("clientCopy", value.ToJson());
    }

    public string ProgramFirmTable
    {
        get => PageTools.Str(_store.Node("programFirmTable"));
        set => Write("programFirmTable", value);
    }

    private T? Read<T>(string key) where T : class
    {
        // A stored entry of the wrong shape gives null, so the getter falls back to defaults
        // instead of throwing.
        try { return _store.Node(key)?.Deserialize<T>(Json); }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException) { return null; }
    }

    private void Write(string key, JsonNode? value) => _store.Set(key, value);
}
