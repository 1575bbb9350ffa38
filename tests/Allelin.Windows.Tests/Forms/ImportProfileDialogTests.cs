using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Import Profile: only the groups the profile holds can be taken, the user can leave one out, and
// each group's Replace/Merge choice comes back by its place in the list.
public class ImportProfileDialogTests
{
    [Fact]
    public void Only_the_groups_the_profile_holds_and_the_user_keeps_come_back_with_their_modes()
    {
        var profile = new JsonObject
        {
            ["kind"] = ProfileFile.Kind, ["name"] = "Office",
            ["toolSets"] = new JsonArray(new JsonObject()), ["columns"] = new JsonArray(new JsonObject()),
            ["views"] = new JsonArray(new JsonObject()),
        };
        bool[] enabled = [];
        var options = WithDialog(() => ImportProfileDialog.Ask(null!, profile), (ImportProfileDialog dialog) =>
        {
            var boxes = All<CheckBox>(dialog).ToList();
            enabled = boxes.Select(b => b.Enabled).ToArray();
            boxes.Single(b => b.Text == ProfileGroups.Title(ProfileGroup.Columns)).Checked = false;
            // The mode lists in row order: tool sets, columns, views.
            var modes = All<ComboBox>(dialog).ToList();
            modes[0].SelectedIndex = 1;
            modes[2].SelectedIndex = 0;
            Accept(dialog);
        });

        Assert.Equal(3, enabled.Count(e => e));
        Assert.NotNull(options);
        Assert.Equal("ToolSets, Views", string.Join(", ", options!.Groups.OrderBy(g => g)));
        Assert.Equal(ToolMode.Merge, options.Tools);
        Assert.True(options.MergeColumns);
        Assert.False(options.MergeView);
    }
}
