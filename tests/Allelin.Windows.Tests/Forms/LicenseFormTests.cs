using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The license window: Activate with no key asks for one without a network call; a typed key,
// while activation is closed, gets the closed answer and stays in the box. No key passes.
public class LicenseFormTests
{
    [Theory]
    [InlineData("   ", "Enter your license key.")]
    [InlineData("abcd-1234-efgh", "Allelin PDF purchasing opens soon. An app update will let you activate a license.")]
    public void Activate_answers_in_the_window_and_keeps_the_key(string typed, string answer)
    {
        LicenseForm.ShowShared(null);
        var form = Application.OpenForms.OfType<LicenseForm>().Single();
        try
        {
            var key = All<TextBox>(form).Single();
            key.Text = typed;
            var message = All<Label>(form).Last(l => l.Parent is TableLayoutPanel);

            ((IButtonControl)form.AcceptButton).PerformClick();
            Pump(() => message.Text is not ("" or "Checking…") && key.Enabled, 3000);

            Assert.Equal(answer, message.Text);
            Assert.True(message.Visible);
            Assert.Equal(typed, key.Text);
            Assert.False(Edition.IsLicensed);
            Assert.Equal("Activate", ((Button)form.AcceptButton).Text);
        }
        finally { form.Close(); }
    }
}
