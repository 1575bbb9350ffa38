using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Allelin;

/// <summary>Form data files: JSON (<c>{ "name": value }</c>) or FDF (what Acrobat imports), their names, and their bytes.</summary>
internal static class FormFiles
{
    public sealed record Format(string Key, string Title, string Extension);

    public static readonly Format Json = new("json", "JSON", ".json");
    public static readonly Format Fdf = new("fdf", "FDF", ".fdf");
    public static readonly IReadOnlyList<Format> Formats = [Json, Fdf];

    public static readonly IReadOnlyList<string> OpenPatterns = ["*.json", "*.JSON", "*.fdf", "*.FDF"];

    /// <summary>"plan form data", from the document's name; "Form data" without one.</summary>
    public static string DefaultName(string? path) =>
        path is null ? "Form data" : Path.GetFileNameWithoutExtension(path) + " form data";

    /// <summary>A Windows save dialog's filter, one entry per format in <see cref="Formats"/>' order.</summary>
    public static string SaveFilter => string.Join("|", Formats.Select(f => $"{f.Title} (*{f.Extension})|*{f.Extension}"));

    /// <summary>The format a chosen name's extension names; else the one at the (zero-based) filter index, JSON past the ends.</summary>
    public static Format FormatFor(string path, int filterIndex) =>
        Formats.FirstOrDefault(f => string.Equals(Path.GetExtension(path), f.Extension, StringComparison.OrdinalIgnoreCase))
        ?? (filterIndex >= 0 && filterIndex < Formats.Count ? Formats[filterIndex] : Json);

    public static string Renamed(string name, Format format) => name + format.Extension;

    /// <summary>The chosen path with the format's extension, added when it was typed without it.</summary>
    public static string WithExtension(string path, Format format) =>
        string.Equals(Path.GetExtension(path), format.Extension, StringComparison.OrdinalIgnoreCase) ? path : path + format.Extension;

    /// <summary>JSON is written as UTF-8; FDF as Latin-1, the PDF text it is.</summary>
    public static byte[] Encode(string text, Format format) =>
        format == Fdf ? Encoding.Latin1.GetBytes(text) : new UTF8Encoding(false).GetBytes(text);

    /// <summary>A file's text: UTF-8 (with or without its mark) when it reads as such, else Latin-1.</summary>
    public static string Decode(byte[] bytes)
    {
        try
        {
            string text = new UTF8Encoding(false, true).GetString(bytes);
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }
}
