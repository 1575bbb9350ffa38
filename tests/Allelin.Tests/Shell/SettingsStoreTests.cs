/*
 * Tests that AppSettings writes settings.json and that a reload reads back the same values. They
 * cover the recent files, the session, the shortcut overrides, and the fallback to a backup when
 * the file cannot be parsed. Each body runs inside SettingsFolder.Use, which passes in the folder
 * it uses. The Collection attribute puts these tests in one xUnit collection, so they never run in
 * parallel over that shared state.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// settings.json across runs: what one run records is what the next one reads back.
[Collection(SettingsFolder.Name)]
public class SettingsStoreTests
{
    [Fact]
    public void Recents_and_the_session_are_kept_in_settings_json_for_the_next_run()
    {
        SettingsFolder.Use(folder =>
        {
            // Adding a.pdf a second time does not make a duplicate; after reloading, the list
            // reads a then b.
            AppSettings.AddRecent("/plans/a.pdf");
            AppSettings.AddRecent("/plans/b.pdf");
            AppSettings.AddRecent("/plans/a.pdf");
            // The session stores both open files and which one was in front.
            AppSettings.SetSession(["/plans/a.pdf", "/plans/b.pdf"], "/plans/b.pdf");
            Assert.True(File.Exists(Path.Combine(folder, "settings.json")));

            // The next run reads the file.
            AppSettings.ReloadForTests();
            Assert.Equal(["/plans/a.pdf", "/plans/b.pdf"], AppSettings.RecentFiles);
            Assert.Equal(["/plans/a.pdf", "/plans/b.pdf"], AppSettings.SessionFiles);
            Assert.Equal("/plans/b.pdf", AppSettings.SessionFront);
        });
    }

    [Fact]
    public void An_unreadable_settings_json_is_set_aside_and_the_last_good_save_read_instead()
    {
        SettingsFolder.Use(folder =>
        {
            AppSettings.AddRecent("/plans/a.pdf");
            // The second save keeps the first as settings.json.bak.
            AppSettings.AddRecent("/plans/b.pdf");
            // Overwrites the newest save with text that is not JSON.
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{ not json");

            // The reload falls back to the backup, which holds only the first save. The broken
            // file is moved aside under a settings.json.corrupt- name, and exactly one such file
            // exists.
            AppSettings.ReloadForTests();
            Assert.Equal(["/plans/a.pdf"], AppSettings.RecentFiles);
            Assert.Single(Directory.GetFiles(folder, "settings.json.corrupt-*"));
        });
    }

    [Fact]
    public void Changed_shortcuts_are_kept_in_the_catalog_s_form_and_fixed_keys_are_not()
    {
        SettingsFolder.Use(_ =>
        {
            // The file.save key is given in mixed case; the edit.copy entry is the one the test
            // name calls fixed.
            AppSettings.SetShortcuts(new Dictionary<string, string> { ["file.save"] = "Ctrl+Alt+Shift+S", ["edit.copy"] = "ctrl+k" });

            AppSettings.ReloadForTests();
            // Only file.save survives the save, and its key is stored in lower case.
            Assert.Equal(new Dictionary<string, string> { ["file.save"] = "ctrl+alt+shift+s" }, AppSettings.ShortcutOverrides);
            // Display puts the modifiers in Ctrl, Shift, Alt order, whatever order they were typed
            // in.
            Assert.Equal("Ctrl+Shift+Alt+S", KeyCatalog.Shared.Effective(KeyCatalog.Shared.Command("file.save")!, AppSettings.ShortcutOverrides)!.Display);
        });
    }

    [Fact]
    public void Restore_defaults_keeps_the_saved_digital_ids_and_seal_presets()
    {
        SettingsFolder.Use(_ =>
        {
            AppSettings.SavedDigitalIds = """[{"id":"a"}]""";
            AppSettings.SealPresetsJson = """[{"name":"PE"}]""";

            // RestoreDefaults(true) still leaves both JSON blobs exactly as set.
            AppSettings.RestoreDefaults(true);
            Assert.Equal("""[{"id":"a"}]""", AppSettings.SavedDigitalIds);
            Assert.Equal("""[{"name":"PE"}]""", AppSettings.SealPresetsJson);
        });
    }
}
