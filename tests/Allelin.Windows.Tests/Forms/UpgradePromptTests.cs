/*
 * Each test registers through Upon a handler for the next form titled "Allelin PDF" other than the
 * owner. It then shows the prompt, and the handler presses a button inside that dialog.
 */
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The upgrade prompt: its Enter License Key choice opens the license window; while activation is
// closed, the trial-ended notice offers only OK (the default) and Learn More.
public class UpgradePromptTests
{
    [Fact]
    public void Enter_license_key_opens_the_license_window()
    {
        using var owner = new Form();
        owner.Show();
        Upon(f => f != owner && f.Text == "Allelin PDF", dialog => All<Button>(dialog).Single(b => b.Text == "Enter License Key…").PerformClick());

        // Pressing Enter License Key must close the prompt and leave a LicenseForm open, which the
        // test then closes.
        UpgradePrompt.Show(owner);

        var license = Application.OpenForms.OfType<LicenseForm>().SingleOrDefault();
        Assert.NotNull(license);
        license!.Close();
    }

    [Fact]
    public void The_trial_ended_notice_offers_no_purchase_while_activation_is_closed()
    {
        using var owner = new Form();
        owner.Show();
        string[] buttons = [];
        string? focused = null;
        Upon(f => f != owner && f.Text == "Allelin PDF", dialog =>
        {
            // Sorting makes the comparison independent of the order of the buttons.
            buttons = All<Button>(dialog).Select(b => b.Text).OrderBy(t => t).ToArray();
            focused = All<Button>(dialog).SingleOrDefault(b => b.Focused)?.Text;
            ((IButtonControl)dialog.AcceptButton).PerformClick();
        });

        UpgradePrompt.ShowTrialEnded(owner);

        // The expected buttons hold only while activation is closed, so that state is asserted
        // too.
        Assert.False(LicenseConfig.ActivationOpen);
        Assert.Equal(new[] { "Learn More", "OK" }, buttons);
        Assert.Equal("OK", focused);
        Assert.Empty(Application.OpenForms.OfType<LicenseForm>());
    }
}
