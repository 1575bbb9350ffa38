using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;
using Task = System.Threading.Tasks.Task;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Tool Chest ▸ Manage…: the sets and their tools as rows; a tool's fields are stored when the
// field is left, and a duplicate goes in right after its tool, both kept in the settings.
public class ToolChestManagerFormTests
{
    static ToolChestManagerFormTests() => FreshSettings("allelin-chest");

    [Fact]
    public void An_edited_tool_is_stored_and_its_duplicate_follows_it()
    {
        AppSettings.SetToolChestEntries([
            """{"name":"Cloud A","type":"cloud"}""",
            """{"name":"Box","type":"rect","set":"Office"}""",
        ]);
        using var owner = new Form();
        owner.Show();
        ToolChestManagerForm.Show(owner, (_, _, _) => Task.FromResult(PageCallResult.Failed("no page")), false, false, null);
        var form = Application.OpenForms.OfType<ToolChestManagerForm>().Single();
        var list = All<ListBox>(form).Single();
        Assert.Equal(new object[] { "My Tools (1 tool)", "    Cloud A", "Office (1 tool)", "    Box" }, list.Items.Cast<object>());

        var name = All<TextBox>(form).Single(b => b.AccessibleName == "Name");
        name.Focus();
        name.Text = "Cloud B";
        All<TextBox>(form).Single(b => b.AccessibleName == "Subject").Focus();
        All<Button>(form).Single(b => b.Text == "Duplicate").PerformClick();

        Assert.Equal(new[]
        {
            """{"name":"Cloud B","type":"cloud"}""",
            """{"name":"Cloud B copy","type":"cloud"}""",
            """{"name":"Box","type":"rect","set":"Office"}""",
        }, AppSettings.ToolChestEntries);
        Assert.Equal("    Cloud B copy", list.SelectedItem);
        form.Close();
    }
}
