using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// Editing one item of a house standard: the item is written with the one Locked flag and the rest
// of the document kept; a tool style changed in the options row is filed under the tool shown,
// and stays when another tool is picked.
public class StandardEditDialogTests
{
    static JsonObject? Edit(string kind, string? tool, JsonObject? std, Action<Form> act)
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<StandardEditDialog>().FirstOrDefault() is not { Visible: true } dialog) return;
            timer.Stop();
            act(dialog);
            ((IButtonControl)dialog.AcceptButton).PerformClick();
        };
        timer.Start();
        return StandardEditDialog.Ask(null, (StandardItem)Enum.Parse(typeof(StandardItem), kind), tool, std, "Office");
    }

    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void An_item_is_written_locked_beside_the_rest()
    {
        var std = Edit("Author", null, new JsonObject { ["subjects"] = new JsonObject { ["values"] = new JsonArray("Fire") } }, dialog =>
        {
            All(dialog).OfType<ComboBox>().First().SelectedIndex = 1;
            All(dialog).OfType<CheckBox>().First(c => c.Text == "Locked").Checked = true;
        });

        Assert.Equal("""{"subjects":{"values":["Fire"]},"author":{"rule":"initials","locked":true}}""", std!.ToJsonString());
    }

    [Fact]
    public void A_tool_style_is_filed_under_its_tool_and_kept_when_another_is_picked()
    {
        var std = Edit("ToolStyles", "cloud", null, dialog =>
        {
            var width = All(All(dialog).OfType<OptionsPanel>().First()).OfType<ComboBox>().First(c => c.Visible);
            width.SelectedIndex = width.Items.Count - 1;
            var tools = All(dialog).OfType<ComboBox>().First();
            tools.SelectedIndex = (tools.SelectedIndex + 1) % tools.Items.Count;
        });

        Assert.Equal("""{"toolStyles":{"cloud":{"style":{"width":8},"locked":false}}}""", std!.ToJsonString());
    }
}
