using Allelin;
using Xunit;

namespace Allelin.Tests;

// The settings store is one static file for the whole process: its tests run alone, after the others.
[CollectionDefinition(Name, DisableParallelization = true)]
public class SettingsFolder
{
    public const string Name = "Settings folder";

    /// <summary>Runs the test with the settings in a folder of its own, removed after.</summary>
    public static void Use(Action<string> test)
    {
        var folder = Directory.CreateTempSubdirectory("allelin-settings-").FullName;
        try
        {
            AppSettings.UseFolderForTests(folder);
            test(folder);
        }
        finally { Directory.Delete(folder, recursive: true); }
    }
}
