namespace Allelin;

/// <summary>
/// The samples the program ships (a drawing and a set, under <c>samples/</c> beside it): whether
/// the Welcome window offers them, and their copies in the person's documents, where they can be
/// marked up.
/// </summary>
internal static class SampleSet
{
    public const string DrawingName = "Sample Drawing.pdf";
    public const string SetName = "Sample Set";

    /// <summary>The bundled samples' folder, or null when this build has none.</summary>
    public static string? BundledRoot(string baseDirectory)
    {
        var root = System.IO.Path.Combine(baseDirectory, "samples");
        return Directory.Exists(root) ? root : null;
    }

    public static bool ShowsCard(bool hidden, bool bundled) => bundled && !hidden;

    public static string DocumentsFolder()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return docs.Length > 0 ? docs : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>Where the copies go: ALLELIN_SAMPLES_DEST, or "Allelin Samples" in the documents.</summary>
    public static string Destination(string documents, string? overridden) =>
        !string.IsNullOrWhiteSpace(overridden) ? overridden : System.IO.Path.Combine(documents, "Allelin Samples");

    /// <summary>The drawing's copy (made once; a copy already there is kept, with its markups).</summary>
    public static string InstallDrawing(string bundled, string destination)
    {
        var target = System.IO.Path.Combine(destination, DrawingName);
        Directory.CreateDirectory(destination);
        if (!File.Exists(target)) File.Copy(System.IO.Path.Combine(bundled, DrawingName), target);
        return target;
    }

    /// <summary>The set's copy: its files not yet there are copied, one level of subfolders deep.</summary>
    public static string InstallSet(string bundled, string destination)
    {
        var from = System.IO.Path.Combine(bundled, SetName);
        var to = System.IO.Path.Combine(destination, SetName);
        foreach (var dir in new[] { from }.Concat(Directory.EnumerateDirectories(from)))
        {
            var target = System.IO.Path.Combine(to, System.IO.Path.GetRelativePath(from, dir));
            Directory.CreateDirectory(target);
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var copy = System.IO.Path.Combine(target, System.IO.Path.GetFileName(file));
                if (!File.Exists(copy)) File.Copy(file, copy);
            }
        }
        return to;
    }
}
