using System.Reflection;
using System.Windows.Forms;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// Add Signature: a drawn signature can be saved once there is ink, as one Tool Chest entry; a typed
// name with initials gives the signature and the initials, each a picture of its own.
public class SignatureDialogTests
{
    static List<System.Text.Json.Nodes.JsonObject>? Ask(Action<Form> act)
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<SignatureDialog>().FirstOrDefault() is not { Visible: true } dialog) return;
            timer.Stop();
            act(dialog);
            ((IButtonControl)dialog.AcceptButton).PerformClick();
            if (dialog.Visible) dialog.Close();
        };
        timer.Start();
        return SignatureDialog.Ask(null!, "Ada Architect");
    }

    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    static void Mouse(Control pad, string what, int x, int y) =>
        typeof(Control).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(pad, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

    [Fact]
    public void A_drawn_signature_is_saved_once_there_is_ink()
    {
        bool? before = null;
        var entries = Ask(dialog =>
        {
            before = ((Button)dialog.AcceptButton).Enabled;
            var pad = All(dialog).First(c => c.AccessibleName == "Signature pad");
            Mouse(pad, "OnMouseDown", 10, 10);
            Mouse(pad, "OnMouseMove", 120, 60);
        });

        Assert.False(before);
        var entry = Assert.Single(entries!);
        Assert.Equal("Ada Architect", (string?)entry["name"]);
        Assert.StartsWith("data:image/png;base64,", (string?)entry["preset"]!["picture"]);
    }

    [Fact]
    public void A_typed_name_with_initials_gives_both()
    {
        var entries = Ask(dialog =>
        {
            All(dialog).OfType<RadioButton>().First(b => b.Text == "Type").Checked = true;
            All(dialog).OfType<CheckBox>().First().Checked = true;
        });

        Assert.Equal(["Ada Architect", "Ada Architect (initials)"], entries!.Select(e => (string?)e["name"]));
        Assert.NotEqual((string?)entries[0]["preset"]!["picture"], (string?)entries[1]["preset"]!["picture"]);
    }
}
