/*
 * The tests find the one shared SettingsForm through Application.OpenForms after ShowShared opens
 * it for an owner. The static constructor resets the settings once for the whole class.
 */
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// File ▸ Options…: a switch is saved the moment it is changed, and the one shared window moves to
// the main window that asked for it last.
public class SettingsFormTests
{
    static SettingsFormTests() => FreshSettings("allelin-settings-form");

    static SettingsForm Shown() => Application.OpenForms.OfType<SettingsForm>().Single();

    [Fact]
    public void A_switch_is_saved_as_it_is_changed()
    {
        using var owner = new Form();
        owner.Show();
        SettingsForm.ShowShared(owner);
        var before = AppSettings.ToolsStayOn;

        // The check boxes sit one level down, inside the form's container controls.
        var box = Shown().Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<CheckBox>())
            .Single(b => b.Text == "Drawing tools stay on after each markup");
        Assert.Equal(before, box.Checked);
        // The test flips the saved value instead of setting a fixed one, so it holds whatever the
        // settings held before.
        box.Checked = !before;

        Assert.Equal(!before, AppSettings.ToolsStayOn);
        Shown().Close();
    }

    [Fact]
    public void Asked_from_another_window_it_opens_again_over_that_one()
    {
        using var first = new Form();
        using var second = new Form();
        first.Show();
        second.Show();
        SettingsForm.ShowShared(first);
        var old = Shown();

        SettingsForm.ShowShared(second);

        // A second ShowShared disposes the window already open and opens a new one owned by the
        // window that asked.
        Assert.True(old.IsDisposed);
        Assert.Same(second, Shown().Owner);
        Shown().Close();
        Assert.Empty(Application.OpenForms.OfType<SettingsForm>());
    }
}
