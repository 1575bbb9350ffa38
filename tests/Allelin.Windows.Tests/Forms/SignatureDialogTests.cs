/*
 * Each test opens SignatureDialog through WithDialog, applies its changes, presses the accept
 * button and closes the dialog if it is still open. The entries handed back are then read for
 * their names and PNG data URIs.
 */
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Add Signature: a drawn signature can be saved once there is ink, as one Tool Chest entry; a typed
// name with initials gives the signature and the initials, each a picture of its own.
public class SignatureDialogTests
{
    static List<System.Text.Json.Nodes.JsonObject>? Ask(Action<Form> act)
    {
        return WithDialog(() => SignatureDialog.Ask(null!, "Ada Architect"), (SignatureDialog dialog) =>
        {
            act(dialog);
            Accept(dialog);
            if (dialog.Visible) dialog.Close();
        });
    }

    /// <summary>
    /// The pad's mouse handlers are invoked by name with a left-button event at the given point.
    /// </summary>
    static void Mouse(Control pad, string what, int x, int y) => Raise(pad, what, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

    [Fact]
    public void A_drawn_signature_is_saved_once_there_is_ink()
    {
        bool? before = null;
        var entries = Ask(dialog =>
        {
            before = ((Button)dialog.AcceptButton).Enabled;
            var pad = All(dialog).First(c => c.AccessibleName == "Signature pad");
            // A press followed by a move draws one stroke from (10, 10) to (120, 60), which is
            // enough ink to enable saving.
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
            All<RadioButton>(dialog).First(b => b.Text == "Type").Checked = true;
            // The first check box is the one that asks for initials as well.
            All<CheckBox>(dialog).First().Checked = true;
        });

        Assert.Equal(["Ada Architect", "Ada Architect (initials)"], entries!.Select(e => (string?)e["name"]));
        // The initials get a picture of their own, not a copy of the signature's.
        Assert.NotEqual((string?)entries[0]["preset"]!["picture"], (string?)entries[1]["preset"]!["picture"]);
    }
}
