using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Editing one item of a house standard: the item is written with the one Locked flag and the rest
// of the document kept; a tool style changed in the options row is filed under the tool shown,
// and stays when another tool is picked.
public class StandardEditDialogTests
{
    static JsonObject? Edit(string kind, string? tool, JsonObject? std, Action<Form> act)
    {
        return WithDialog(() => StandardEditDialog.Ask(null, (StandardItem)Enum.Parse(typeof(StandardItem), kind), tool, std, "Office"), (StandardEditDialog dialog) =>
        {
            act(dialog);
            Accept(dialog);
        });
    }

    [Fact]
    public void An_item_is_written_locked_beside_the_rest()
    {
        var std = Edit("Author", null, new JsonObject { ["subjects"] = new JsonObject { ["values"] = new JsonArray("Fire") } }, dialog =>
        {
            All<ComboBox>(dialog).First().SelectedIndex = 1;
            All<CheckBox>(dialog).First(c => c.Text == "Locked").Checked = true;
        });

        Assert.Equal("""{"subjects":{"values":["Fire"]},"author":{"rule":"initials","locked":true}}""", std!.ToJsonString());
    }

    [Fact]
    public void A_tool_style_is_filed_under_its_tool_and_kept_when_another_is_picked()
    {
        var std = Edit("ToolStyles", "cloud", null, dialog =>
        {
            var width = All<ComboBox>(All<OptionsPanel>(dialog).First()).First(c => c.Visible);
            width.SelectedIndex = width.Items.Count - 1;
            var tools = All<ComboBox>(dialog).First();
            tools.SelectedIndex = (tools.SelectedIndex + 1) % tools.Items.Count;
        });

        Assert.Equal("""{"toolStyles":{"cloud":{"style":{"width":8},"locked":false}}}""", std!.ToJsonString());
    }
}
