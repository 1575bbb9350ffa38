using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The Profiles window: Duplicate saves a copy under the next free "… copy" name and Rename moves
// the profile to the name typed; the list shows the library as it then is. Both need Pro.
public class ProfilesManagerFormTests
{
    static ProfilesManagerFormTests() => FreshSettings("allelin-profiles-form");

    [Fact]
    public void Duplicate_and_rename_change_the_library_the_list_shows()
    {
        var library = ProfileService.Default.Library;
        var name = "Office " + Guid.NewGuid().ToString("N").Substring(0, 6);
        library.Save(name, new JsonObject { ["kind"] = ProfileFile.Kind, ["firm"] = "Acme" });
        try
        {
            ProfilesManagerForm.ShowShared(null!);
            var form = Application.OpenForms.OfType<ProfilesManagerForm>().Single();
            var list = All<ListView>(form).Single();
            string[] Names() => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).Where(n => n.StartsWith(name)).ToArray();
            list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == name).Selected = true;
            // Every change to the library needs Pro (a licence or the trial); without it the buttons are off.
            if (!Edition.IsPro)
            {
                Assert.DoesNotContain(All<Button>(form), b => b.Text is "Duplicate" or "Rename…" && b.Enabled);
                form.Close();
                return;
            }

            All<Button>(form).Single(b => b.Text == "Duplicate").PerformClick();
            Assert.Equal(new[] { name, name + " copy" }, Names());

            using var rename = Upon(f => f is InputDialog, dialog =>
            {
                All<TextBox>(dialog).Single().Text = " " + name + " B ";
                Accept(dialog);
            });
            All<Button>(form).Single(b => b.Text == "Rename…").PerformClick();

            Assert.Equal(new[] { name + " B", name + " copy" }, Names());
            Assert.True(File.Exists(library.PathOf(name + " B")));
            Assert.False(File.Exists(library.PathOf(name)));
            form.Close();
        }
        finally
        {
            foreach (var left in new[] { name, name + " B", name + " copy" }) File.Delete(library.PathOf(left));
        }
    }
}
