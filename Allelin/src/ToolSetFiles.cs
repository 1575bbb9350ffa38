using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Allelin;

/// <summary>
/// Reads Revu tool set files for the drawing view to convert: a .btx (or .xml) as its text, each
/// .btx inside a .zip, and a Revu profile (.bpx) as a whole. Unreadable files become error lines.
/// </summary>
internal static class ToolSetFiles
{
    public static (List<(string Name, string Text)> Texts, List<string> Errors) Read(IEnumerable<string> files)
    {
        var texts = new List<(string Name, string Text)>();
        var errors = new List<string>();
        foreach (var file in files)
        {
            string name = Path.GetFileName(file);
            try
            {
                if (string.Equals(Path.GetExtension(file), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    int found = 0;
                    using var zip = ZipFile.OpenRead(file);
                    foreach (var entry in zip.Entries)
                    {
                        if (!entry.FullName.EndsWith(".btx", StringComparison.OrdinalIgnoreCase)) continue;
                        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                        texts.Add((entry.Name, reader.ReadToEnd()));
                        found++;
                    }
                    if (found == 0) errors.Add($"{name}: no tool set (.btx) inside.");
                }
                else texts.Add((name, File.ReadAllText(file)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                errors.Add($"{name}: {ex.Message}");
            }
        }
        return (texts, errors);
    }
}
