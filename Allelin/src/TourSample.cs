namespace Allelin;

/// <summary>The sheet the tour runs on: the bundled sample drawing.</summary>
internal static class TourSample
{
    /// <summary>Its path, or null when this copy has no samples.</summary>
    public static string? Path() =>
        SampleSet.BundledRoot(AppContext.BaseDirectory) is { } root
        && System.IO.Path.Combine(root, SampleSet.DrawingName) is var drawing && File.Exists(drawing) ? drawing : null;
}
