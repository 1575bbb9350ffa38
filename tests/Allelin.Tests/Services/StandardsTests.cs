/*
 * Installs a firm's standards from a profile into a test target and checks what the static
 * Standards state then reports, writes and refuses. Standards keeps process-wide state: the
 * licence check, the source name and the locks. The tests that install standards therefore run
 * inside Licensed, which gives them their own settings folder and afterwards restores the licence
 * check and relaunches. The document-plan test calls StandardRules directly and needs no installed
 * state.
 */
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Firm standards: a profile's standard installed on this computer, its locked tool styles written
// over stored looks, and nothing enforced without a licence.
[Collection(SettingsFolder.Name)]
public class StandardsTests
{
    /// <summary>
    /// Records every tool style Install writes in Styles so the test can read it back. An unknown
    /// tool reads as an empty object, and the scale, depth-unit and tool-chest members do nothing
    /// because no test here checks them.
    /// </summary>
    sealed class Target : IStandardsTarget
    {
        public Dictionary<string, JsonObject> Styles { get; } = new();
        public JsonObject ToolStyle(string tool) => Styles.GetValueOrDefault(tool) ?? new JsonObject();
        public void SetToolStyle(string tool, JsonObject style) => Styles[tool] = style;
        public JsonObject DefaultScale => new();
        public void SetDefaultScale(JsonObject scale) { }
        public void SetDepthUnit(string unit) { }
        public List<JsonObject> ToolChest { get; set; } = [];
    }

    /// <summary>Runs the test on settings of its own, licensed or not, and puts the standards back after.</summary>
    static void Licensed(bool pro, Action test) => SettingsFolder.Use(_ =>
    {
        // Saved before anything changes so the finally block can put back the exact licence check
        // that was in force.
        var was = Standards.IsPro;
        try
        {
            // Launch runs first, against the fresh settings folder, and the licence check for this
            // test is set only after it.
            Standards.Launch();
            Standards.IsPro = () => pro;
            test();
        }
        finally
        {
            // The old licence check goes back before the second Launch, so the standards are
            // rebuilt under it for whatever runs next.
            Standards.IsPro = was;
            Standards.Launch();
        }
    });

    [Theory]
    [InlineData(true, """{"stroke":"#0000FF","width":3}""")]
    [InlineData(false, """{"stroke":"#00FF00","width":3}""")]
    public void A_locked_tool_style_is_enforced_on_stored_json_only_when_licensed(bool pro, string expected)
    {
        Licensed(pro, () =>
        {
            // Passing null builds a new standards object. Locking the cloud style and then Stamps
            // gives Install two locked items, which it returns in that order.
            var std = StandardRules.WithToolStyle(null, "cloud", new JsonObject { ["stroke"] = "#0000FF" }, locked: true);
            std = StandardRules.WithLock(std, StandardItem.Stamps, true);
            var profile = new JsonObject { ["kind"] = ProfileFile.Kind, ["name"] = "Acme", ["standards"] = std };
            var target = new Target();

            var locked = Standards.Install(profile, target);

            Assert.Equal(["Tool styles", "Stamps"], locked);
            Assert.Equal("#0000FF", target.Styles["cloud"]["stroke"]!.GetValue<string>());
            Assert.Equal("Acme", Standards.SourceName);
            // Licensed, the locked stroke overwrites the stored #00FF00 while width, which the
            // standard doesn't set, survives. Unlicensed, the stored JSON comes back unchanged.
            Assert.Equal(expected, Standards.EnforceStoredJson("cloud", """{"stroke":"#00FF00","width":3}"""));
            Assert.Equal(pro, Standards.IsLocked(StandardItem.Stamps));
        });
    }

    [Fact]
    public void Applying_to_a_document_adds_the_missing_columns_and_sets_the_scale_on_default_pages()
    {
        var scale = new JsonObject { ["name"] = "1:100", ["paper"] = 1, ["paperUnit"] = "mm", ["world"] = 100, ["worldUnit"] = "mm", ["precision"] = 0 };
        var std = StandardRules.WithItem(null, StandardItem.Scale, new JsonObject { ["scale"] = scale }, false);
        // The plan lists "Trade" once and adds "Cost", so "trade" and "Trade" count as the same
        // column without regard to case. Pages 0 and 2 pass through as the pages that get the
        // scale.
        var plan = StandardRules.DocumentPlan(std, [new JsonObject { ["name"] = "Trade" }],
            [new JsonObject { ["name"] = "trade" }, new JsonObject { ["name"] = "Cost" }], [0, 2]);
        Assert.Equal(["Trade", "Cost"], plan.Columns!.Select(c => c["name"]!.GetValue<string>()));
        Assert.Equal([0, 2], plan.Pages);
        Assert.Equal("1:100", plan.Scale!["name"]!.GetValue<string>());
    }

    [Theory]
    [InlineData(false, "Door", true)]
    [InlineData(false, "door", true)]
    [InlineData(false, "Window", false)]
    [InlineData(false, "", true)]
    [InlineData(true, "Window", true)]
    public void A_closed_subject_list_takes_only_its_own_subjects(bool free, string subject, bool allowed)
    {
        Licensed(true, () =>
        {
            // The list text holds a duplicate Door and a blank line, and SubjectValues shows both
            // dropped, leaving Door and Wall in first-seen order.
            var std = StandardRules.WithItem(null, StandardItem.Subjects, StandardRules.ListItem("Door\nWall\n\nDoor", free), true);
            Standards.Install(new JsonObject { ["kind"] = ProfileFile.Kind, ["name"] = "Acme", ["standards"] = std }, new Target());
            Assert.Equal(["Door", "Wall"], Standards.SubjectValues);
            // A closed list takes Door in any case and the empty subject but refuses Window; a
            // free list takes anything.
            Assert.Equal(allowed, Standards.SubjectAllowed(subject));
        });
    }
}
