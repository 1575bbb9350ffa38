using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// The settings store is one static file for the whole process: its tests run alone, after the others.
[CollectionDefinition(Name, DisableParallelization = true)]
public class SettingsFolder
{
    public const string Name = "Settings folder";
}

// settings.json across runs: what one run records is what the next one reads back.
[Collection(SettingsFolder.Name)]
public class SettingsStoreTests
{
    [Fact]
    public void Recents_and_the_session_are_kept_in_settings_json_for_the_next_run()
    {
        var folder = Path.Combine(Path.GetTempPath(), "allelin-settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            AppSettings.UseFolderForTests(folder);
            AppSettings.AddRecent("/plans/a.pdf");
            AppSettings.AddRecent("/plans/b.pdf");
            AppSettings.AddRecent("/plans/a.pdf");
            AppSettings.SetSession(["/plans/a.pdf", "/plans/b.pdf"], "/plans/b.pdf");
            Assert.True(File.Exists(Path.Combine(folder, "settings.json")));

            // The next run reads the file.
            AppSettings.ReloadForTests();
            Assert.Equal(["/plans/a.pdf", "/plans/b.pdf"], AppSettings.RecentFiles);
            Assert.Equal(["/plans/a.pdf", "/plans/b.pdf"], AppSettings.SessionFiles);
            Assert.Equal("/plans/b.pdf", AppSettings.SessionFront);
        }
        finally { Directory.Delete(folder, recursive: true); }
    }
}
