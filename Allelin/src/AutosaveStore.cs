using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Crash drafts: the page's autosaves of a document's unsaved changes, kept in the app's data
/// folder under a name taken from the document's full path, with a note of which document each
/// belongs to. A draft newer than its document is offered back when the document opens, or at
/// start-up for a document that isn't open.
/// </summary>
internal sealed class AutosaveStore(string folder)
{
    public sealed record Draft(string Document, string Copy, DateTime Written);

    public static readonly AutosaveStore Shared = new(Path.Combine(AppSettings.AppDataFolder, "Autosave"));

    /// <summary>Where a document's draft is written.</summary>
    public string FallbackPath(string document)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(document))))[..16].ToLowerInvariant();
        return Path.Combine(folder, key + " " + Path.GetFileName(document));
    }

    private static string NotePath(string copy) => copy + ".json";

    /// <summary>Writes a draft (at its <see cref="FallbackPath"/>) as the document scheme does: a whole PDF, no backup.</summary>
    public void Write(string copy, byte[] body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        SafeWriter.Write(copy, new MemoryStream(body), backUp: false);
    }

    /// <summary>Notes which document a freshly written draft belongs to.</summary>
    public void Written(string document)
    {
        try
        {
            File.WriteAllText(NotePath(FallbackPath(document)),
                new JsonObject { ["document"] = Path.GetFullPath(document) }.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("[autosave] note: " + e.Message);
        }
    }

    /// <summary>The draft and when it was written, when it is newer than the document on disk.</summary>
    public (string, DateTime)? Recoverable(string document)
    {
        var copy = FallbackPath(document);
        if (!File.Exists(copy)) return null;
        var written = File.GetLastWriteTimeUtc(copy);
        if (File.Exists(document) && File.GetLastWriteTimeUtc(document) >= written) return null;
        return (copy, written.ToLocalTime());
    }

    /// <summary>Drops a document's draft once it is saved or its changes are let go.</summary>
    public void Remove(string document)
    {
        var copy = FallbackPath(document);
        foreach (var file in new[] { copy, NotePath(copy) })
        {
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The drafts that can still be offered back, newest first.</summary>
    public IReadOnlyList<Draft> Pending()
    {
        if (!Directory.Exists(folder)) return [];
        var drafts = new List<Draft>();
        foreach (var note in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                var document = PageTools.Str(JsonNode.Parse(File.ReadAllText(note))?["document"]);
                if (document.Length > 0 && Recoverable(document) is var (copy, when))
                    drafts.Add(new Draft(document, copy, when));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return drafts.OrderByDescending(d => d.Written).ToList();
    }
}
