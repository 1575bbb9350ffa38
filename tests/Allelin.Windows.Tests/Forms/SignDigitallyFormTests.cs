/*
 * The tests open a SignDigitallyForm modally through a shared helper that runs a test's changes,
 * presses Sign and closes the form if it is still open. The form is then read for the chosen
 * identity, the options and the choices to remember. The signing ID comes from a PKCS #12 file
 * written to the temporary folder, either loaded directly or imported into the saved IDs with its
 * password.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Sign Digitally: Sign hands back what was chosen (the picture on the sheet only for that
// appearance, a saved picture only for the box) and the choices to offer again; a saved ID is
// opened with its remembered password, which under Mono goes through the PKCS #12 loader.
public class SignDigitallyFormTests
{
    // A self-signed "CN=Ada Architect" RSA ID (password "test"), valid for a hundred years; Mono has
    // no CertificateRequest to make one at run time.
    const string Pfx = "MIIEWQIBAzCCBB8GCSqGSIb3DQEHAaCCBBAEggQMMIIECDCCAi8GCSqGSIb3DQEHBqCCAiAwggIcAgEAMIICFQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQIpw9/A3nZCEMCAggAgIIB6A25rWP2knbNH/3Q2C1GmYCj9yAcXL64PS4v9+wNC/KKzACBumRDmkIV+kEc/QgAGzHYtBKNECtpMQ04l/RZLRbRb1YDkcm7E2lh6P/IMqmMxL8UKm8Zpis9Xf1G094NObd4cYPScmypCdToainScogpwgTR6fiz2kNI5aZ/hKkm3veZ96XVwHc9Q+lTJRziBjKwJ4CVoeBnuQyHXCT6bOko8Dk+wVY0tiKjSD5HjDO0fI2lSgTJvxptQI6pSYUbXGZwDHl2wLQbBsoSObX7ajEipPFfeeNtWHS3eesEM1aHWphTViEgXxy7ahRsF8bqcFNhfsgZwTBOmjP+bT8EXSjr6SOuwWWUJ588eObgEw4CUT0mly94ywKTnAlfIBSDIpxSKtFe0F70brCDptPD3Qer/yrwKkLWAozCF618Fj4MlSVegcenryFm3lqnEm5KcADvmmWhAV/q+9hWUrRWxqFt/0s1P2pwtQovGhzjoYbrDg4LzhX6KYMQ6mTUuVWtVya8SGJIrh/YOsZJA3zu7xy9gBrhubZAmZT8X6sBMc4oZ0xj5KJp11mTjNu7cww31lpkAEWobrXzZKkqYv4IcGOo6+9mQVXwsDeTdltRqPmABfoBVamuz3d/Kh4ztzanN8Szt1b6pICFMIIB0QYJKoZIhvcNAQcBoIIBwgSCAb4wggG6MIIBtgYLKoZIhvcNAQwKAQKgggF+MIIBejAcBgoqhkiG9w0BDAEDMA4ECE0gWnHkLIy6AgIIAASCAVjYC1n1j2H4I1/edznlZnLlFeQjZ+4s295wkCMRtkaJONgJIBV+8NMDttHrF+epskbwHeCgzN8mV3yuHHvlY3fw6496soLtxYTBD2O1YJL/4CI2iNuKZuLWdtXNeDAj24Do/Bt2UwvsD3w7TeG80TWSWeIBeNSahxBryGmlhK4hTm0dibg9QlNvKlLTbdCixc080/DA3ebUq3inTdTPCrQOx+nmYjjGz3bjxHrOIT+mARd499xESOU73eqquyWCjVMuCTrnBuprboOCCQFxpsgm4hbBQAJlqyi9ie7bsTjYmHQnk+b7BnRwSXjiOrlMgSSiVQf/N03c9T/53ObsFxNuaY0mcfnLEQk63tr6mki4moOTiBRtWrR2PrUrW1Y1sZlN28nuBUNdWAifsF2ryzUuxBgMALgUK4+DicD/wvY/tcs62zyKyF6YRb10qM/2ZOuRTM1tpw9u/zElMCMGCSqGSIb3DQEJFTEWBBQ30MuvsuGW96dGlzqXv8o6OMVUijAxMCEwCQYFKw4DAhoFAAQUA8n+c/whQLFab2PL0NaTEeANBgAECNA+fFcKGwkcAgIIAA==";

    /// <summary>
    /// The remembered choices give a reason and the first picture name; of the two pictures
    /// offered, only the first maps to a saved picture id. The form is returned after it closes so
    /// its results can be read, and the caller disposes it.
    /// </summary>
    static SignDigitallyForm Signed(List<SigningIdentity> ids, JsonObject? selectedPicture, Action<SignDigitallyForm> act)
    {
        var form = new SignDigitallyForm(ids, selectedPicture, false, new JsonObject { ["reason"] = "Approved", ["picture"] = "Ada" },
            [("Ada", "chest-1"), ("Plain", null)], 2);
        using var watch = Upon(f => f == form, _ =>
        {
            act(form);
            Accept(form);
            // If Sign did not close the form, it is closed here so that ShowDialog returns.
            if (form.Visible) form.Close();
        });
        form.ShowDialog();
        return form;
    }

    static string WritePfx()
    {
        // The name is unique on each call, so tests running together don't write over each other's
        // ID file.
        var path = Path.Combine(Path.GetTempPath(), "allelin-id-" + Guid.NewGuid().ToString("N") + ".p12");
        File.WriteAllBytes(path, Convert.FromBase64String(Pfx));
        return path;
    }

    /// <summary>
    /// Appearance 0 places the picture already on the sheet and passes its id, "sheet-7"; 1 uses
    /// the box with the saved picture "chest-1"; 2 is invisible and carries neither.
    /// </summary>
    [Theory]
    [InlineData(0, "picture", "sheet-7", null)]
    [InlineData(1, "box", null, "chest-1")]
    [InlineData(2, "invisible", null, null)]
    public void Sign_hands_back_the_appearance_with_its_picture(int appearance, string placement, string? existing, string? box)
    {
        var path = WritePfx();
        var id = SigningIdentity.Of(new X509Certificate2(path, "test", X509KeyStorageFlags.Exportable));
        using var form = Signed([id], new JsonObject { ["id"] = "sheet-7" }, f =>
        {
            All<ComboBox>(f).First(c => c.AccessibleName == "Appearance").SelectedIndex = appearance;
            All<TextBox>(f).First(c => c.AccessibleName == "Location").Text = "Site";
        });

        Assert.Equal(DialogResult.OK, form.DialogResult);
        // The reason comes from the remembered choices, the location is typed, and the 2 is handed
        // through from the constructor.
        Assert.Equal(new SignOptions("Approved", "Site", "", false, placement, 2, existing, box), form.Options);
        Assert.Equal("Ada", (string?)form.Remembered["picture"]);
        Assert.Equal("Ada Architect", (string?)form.Remembered["identity"]);
    }

    [Fact]
    public void A_saved_id_is_opened_with_its_remembered_password()
    {
        FreshSettings("allelin-sign");
        var path = WritePfx();
        SavedDigitalIds.Import(path, "test", DigitalSign.LoadPfx(path, "test"));
        var listed = DigitalSign.Identities(SavedDigitalIds.Listed());
        // The listed ID has no private key yet; the form has to open it with the remembered
        // password when Sign is pressed.
        Assert.False(listed.Single().Certificate.HasPrivateKey);

        using var form = Signed(listed, null, _ => { });

        Assert.True(form.Identity!.Certificate.HasPrivateKey);
        // With nothing changed, the appearance offered is the box.
        Assert.Equal("box", form.Options.Appearance);
    }

    [Fact]
    public void Without_an_id_nothing_is_signed()
    {
        // With no identity to choose, Sign does not complete, so there is no identity and no OK.
        using var form = Signed([], null, _ => { });

        Assert.Null(form.Identity);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
    }
}
