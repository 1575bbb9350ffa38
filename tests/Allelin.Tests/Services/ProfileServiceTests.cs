/*
 * Runs profile capture, the profile file round trip, import by group and the firm-profile checks
 * inside a temporary settings folder, with standards launched first. The named collection keeps
 * these tests from running alongside others that share the AppSettings store, because each test
 * rewrites the tool chest.
 */
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Profiles: the setup captured into a profile file, read back and taken in on another seat; the
// firm profile applied when its revision is newer.
[Collection(SettingsFolder.Name)]
public class ProfileServiceTests
{
    const string Cloud = """{"type":"cloud","name":"Red cloud","set":"Review","style":{"stroke":"#E00000"}}""";
    const string Stamp = """{"type":"stamp","name":"APPROVED"}""";

    /// <summary>
    /// SettingsFolder.Use hands the test a folder, and Standards.Launch runs before each test body.
    /// </summary>
    static void WithSettings(Action<string> test) => SettingsFolder.Use(folder =>
    {
        Standards.Launch();
        test(folder);
    });

    [Fact]
    public void A_captured_profile_is_written_read_back_and_imported_by_group()
    {
        WithSettings(folder =>
        {
            var service = new ProfileService(new ProfileLibrary(Path.Combine(folder, "profiles")));
            AppSettings.SetToolChestEntries([Cloud, Stamp]);
            // The capture holds both tool chest entries and one column named Trade.
            var profile = service.Capture("Office", "Acme", false, [new JsonObject { ["name"] = "Trade" }], false);
            var file = Path.Combine(folder, ProfileFile.FileName("Office"));
            ProfileFile.Write(file, profile);

            // Another seat: an empty chest takes the tool sets only.
            AppSettings.SetToolChestEntries([]);
            var read = ProfileFile.Read(file);
            Assert.Equal(("Office", "Acme"), (ProfileFile.Name(read), ProfileFile.Firm(read)));
            // Only ToolSets and Columns are imported, with tool sets merged into the now empty
            // chest. The report is expected to have two entries.
            var result = service.Import(read, new ProfileOptions(new HashSet<ProfileGroup> { ProfileGroup.ToolSets, ProfileGroup.Columns }, ToolMode.Merge, true, true, true));
            var chest = AppSettings.ToolChestEntries.Select(e => JsonNode.Parse(e)!["name"]!.GetValue<string>()).ToList();
            // Only the cloud, which belongs to a set, is expected back; the stamp has no set.
            Assert.Equal(["Red cloud"], chest);
            Assert.Equal(2, result.Report.Count);
            // Against a document with no columns, the profile's Trade column is reported missing,
            // with a count of 1.
            var (missing, count) = service.ColumnsForDocument([]);
            Assert.Equal((1, "Trade"), (count, missing[0]["name"]!.GetValue<string>()));
        });
    }

    [Fact]
    public void The_firm_profile_applies_once_per_revision_and_an_unreadable_one_is_reported()
    {
        WithSettings(folder =>
        {
            var service = new ProfileService(new ProfileLibrary(Path.Combine(folder, "profiles")));
            var firm = Path.Combine(folder, "firm" + ProfileFile.Extension);
            ProfileFile.Write(firm, new JsonObject
            {
                ["kind"] = ProfileFile.Kind, ["name"] = "Firm", ["firm"] = "Acme", ["revision"] = 100,
                ["toolSets"] = new JsonArray(JsonNode.Parse(Cloud)),
            });
            // The first use applies revision 100. A launch check then finds that same revision and
            // reports UpToDate, and the chest holds just the cloud.
            Assert.Equal(FirmOutcome.Applied, service.UseFirmProfile(firm).Outcome);
            Assert.Equal(FirmOutcome.UpToDate, service.LaunchCheck().Outcome);
            Assert.Single(AppSettings.ToolChestEntries);
            Assert.Equal("Acme", AppSettings.ProfileFirm);

            // A firm file that no longer parses is Unreadable, and a deleted one is Missing.
            File.WriteAllText(firm, "{ not json");
            Assert.Equal(FirmOutcome.Unreadable, service.LaunchCheck().Outcome);
            File.Delete(firm);
            Assert.Equal(FirmOutcome.Missing, service.LaunchCheck().Outcome);
        });
    }

    [Fact]
    public void A_file_that_is_not_a_profile_is_refused_as_invalid_data()
    {
        var file = Path.GetTempFileName();
        try
        {
            // Valid JSON without the profile kind is refused with InvalidDataException.
            File.WriteAllText(file, """{"name":"x"}""");
            Assert.Throws<InvalidDataException>(() => ProfileFile.Read(file));
        }
        finally { File.Delete(file); }
    }
}
