/*
 * Signs and seals a drawing through the viewer page and checks the result against the file on
 * disk. A self-signed certificate signs through a signer set on the document's address, and that
 * signer is cleared after the call that signs. VerifyAsync checks the page's signature list
 * against the saved bytes. The save test follows savePlan(): an added markup is saved as an
 * appended revision and keeps the signature valid. A change to the sheets makes the plan list the
 * signature and holds back a plain save, and saving anyway leaves the signature invalid. The seal
 * tests fill the statement placeholders per sheet and add a verification page.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Sign Digitally, saving a signed file and Seal Set through the viewer page in the Linux
/// program's web view: called as the window calls them (DigitalSignPage, SealPage, SignedSave),
/// signed by the program's own CMS (DigitalSign.CreateCms through the document scheme) and checked
/// as Signatures checks them (DigitalSign.VerifyAll against the file on disk).</summary>
public class SigningPageTests
{
    [Fact]
    public Task ADrawingSignedWithALocalIdChecksOutAgainstTheFile() => WithDrawing(async viewer =>
    {
        // A fresh certificate for this test, disposed when it ends.
        using var certificate = Certificate();
        // Before signing, confirms the page can sign and that an empty selection gives no picture.
        var (reply, picture) = DigitalSignPage.ParsePrepare((await viewer.PageAsync(
            "const d = window.allelin.digitalSignatures; return [d.canSign(), d.selectedPicture(ids)];", DigitalSignPage.PrepareArgs([]))).Value);
        Assert.True(DigitalSignPage.Ok(reply), DigitalSignPage.Reason(reply, ""));
        Assert.Null(picture);

        // SignAsync opens the signed file again, so the checks below read what was written.
        var (signed, why) = await SignAsync(viewer, certificate, new SignOptions("Approved", "Seattle", "", true, "box", 1, null, null));
        Assert.True(signed, why);
        var rows = await VerifyAsync(viewer);
        var row = Assert.Single(rows["signatures"]!.AsArray())!;
        // later counts the revisions saved after the signature, and there are none yet.
        Assert.Equal((true, "Ada Architect", "Approved", 0), ((bool)row["valid"]!, (string?)row["who"], (string?)row["reason"], (int)row["later"]!));
        Assert.Equal(1, (int)rows["docMDP"]!);
    });

    [Fact]
    public Task SavingASignedDrawingAppendsAndKeepsItsSignatureUntilItsSheetsChange() => WithDrawing(async viewer =>
    {
        using var certificate = Certificate();
        Assert.True((await SignAsync(viewer, certificate, new SignOptions("", "", "", false, "invisible", 0, null, null))).Signed);

        // A rectangle added as one model change does not make the plan ask. The save after it
        // keeps the signature valid, with one later revision.
        await viewer.PageAsync("const m = window.allelin.model; m.change('add', () => m.put(m.make('rect', 0, { rect: [100, 100, 300, 200] })));", new JsonObject());
        Assert.False(SignedSave.NeedsAsk(await PlanAsync(viewer)));
        await SaveAsync(viewer, "window.allelin.save()", "saved");
        var row = (await VerifyAsync(viewer))["signatures"]![0]!;
        Assert.Equal((true, 1), ((bool)row["valid"]!, (int)row["later"]!));

        // A new sheet rewrites the file: the program is asked first, and a save it didn't ask for
        // is held back with the plan.
        await viewer.CallAsync("return await window.allelin.seal.appendVerification(info);",
            SealPage.VerificationArgs(new JsonObject { ["preset"] = "Seal" }, "drawing.pdf", ["1"]));
        // The verification sheet changes the sheets, so the plan now names the signature that
        // saving would break.
        var plan = await PlanAsync(viewer);
        Assert.Equal(["Ada Architect's signature"], plan!.Reasons);
        // Edit > Undo brings the signed sheets back, and Save appends again; Redo changes them again.
        await viewer.PageAsync("await window.allelin.undo(); return 0;", new JsonObject());
        Assert.False(SignedSave.NeedsAsk(await PlanAsync(viewer)));
        await viewer.PageAsync("await window.allelin.redo(); return 0;", new JsonObject());
        plan = await PlanAsync(viewer);
        // With the plan needing a question, a plain save answers saveFailed carrying the same
        // reasons.
        var held = await SaveAsync(viewer, "window.allelin.save()", "saveFailed");
        Assert.Equal(plan.Reasons, SignedSave.FromFailure(held)!.Reasons);
        // SaveAnywayLinux writes the file regardless, after which the signature no longer checks
        // out.
        await SaveAsync(viewer, SignedSave.SaveAnywayLinux, "saved");
        Assert.False((bool)(await VerifyAsync(viewer))["signatures"]![0]!["valid"]!);
    });

    [Fact]
    public Task ASealGoesOnTheChosenSheetsWithItsStatementAndAVerificationPage() => WithDrawing(async viewer =>
    {
        // Turns a one-sheet PDF into a picture and its aspect. The image is a data URL, so the PNG
        // bytes are the base64 after its first comma.
        var (image, aspect) = SealPage.ParsePicture((await viewer.PageAsync("return await window.allelin.seal.pictureFromPdf(b64);",
            new JsonObject { ["b64"] = Convert.ToBase64String(TestPdf.Drawing(1)) })).Value);
        Assert.InRange(aspect, 1.55, 1.65);
        var png = Convert.FromBase64String(image![(image.IndexOf(',') + 1)..]);
        // The chest holds the seal picture under its path and a drawn signature entry, and
        // preset.Resolve is given it to build the apply spec.
        var chest = new List<string> { SealPreset.PictureEntry("/seals/Ada seal.pdf", image, aspect),
            Signatures.Entry("Ada", png, aspect, "draw", false, "Black").ToJsonString() };
        var preset = new SealPreset { SealName = "Ada seal", SignatureName = "Ada", LicenseeName = "Ada Architect", License = "12345", Statement = "Sealed by {name}, No. {license}, sheet {sheet}" };

        // The braced placeholders are filled from the preset and the sheet, resolved here for
        // sheet 1.
        var statement = await viewer.PageAsync("return window.allelin.seal.resolveStatement(text, fields);", SealPage.ResolveArgs(preset.Statement, preset, "drawing.pdf"));
        Assert.Equal("Sealed by Ada Architect, No. 12345, sheet 1", statement.Value.GetString());
        // The sheets are chosen as the list "2 4", counted from one.
        var applied = await viewer.CallAsync("return await window.allelin.seal.apply(spec);",
            SealPage.ApplyArgs(preset.Resolve(chest), new SealSheets("list", "2 4", false)));
        var (count, sheets) = SealPage.ParseApply(applied.Value);
        // The answer counts 6 and names sheets 2 and 4. The text on index 3, sheet 4, carries its
        // own sheet number.
        Assert.Equal((6, "2,4"), (count, string.Join(",", sheets)));
        var model = await viewer.ModelAsync();
        Assert.Equal("Sealed by Ada Architect, No. 12345, sheet 4", PageTools.Str(model.OnPage(3).Single(m => Markup.Type(m) == "text")["contents"]));

        // The verification page is added as one more sheet, taking the count from 4 to 5.
        await viewer.PageAsync("return await window.allelin.seal.appendVerification(info);",
            SealPage.VerificationArgs(preset.VerificationInfo(null), "drawing.pdf", ["2", "4"]));
        Assert.Equal(5, (await viewer.ModelAsync()).PageCount);
    });

    [Fact]
    public Task ASetFileIsSealedAndSignedAsSealSetRunsItWithItsVerificationPageSigned() => WithDrawing(async viewer =>
    {
        using var certificate = Certificate();
        var preset = new SealPreset { LicenseeName = "Ada Architect", Statement = "Sealed, sheet {sheet}", Reason = "Approved" };
        // The served address of the verification file in the drawing's folder, which the batch
        // writes to.
        var verification = viewer.Serve(Path.Combine(viewer.Folder.FullName, "Seal Verification.pdf"));
        var args = SealPage.SetArgs(preset.Resolve([]), new SealSheets("list", "2", false), preset.SignOptions("Ada Architect", viewer.Url),
            verification, preset.VerificationInfo("Ada Architect"));
        // The batch signs through the same document scheme, so the signer is set for the run and
        // cleared after it.
        DocumentScheme.SetSigner(viewer.Url, data => DigitalSign.CreateCms(data, certificate));
        // runAll answers JSON results, which sealVerification takes along with the verification
        // info. Both come back in one JSON string.
        var run = await viewer.PageAsync("""
            const results = JSON.parse(await window.allelin.batch.runAll(files, 'seal', args.op, { save: 'changed' }));
            const verification = await window.allelin.batch.sealVerification(Object.assign({}, args.verification, { results: results }));
            return JSON.stringify({ results: results, verification: verification });
            """, new JsonObject { ["files"] = SetBatch.FilesArg([SetBatch.FileArg(viewer.Url, viewer.Path)]), ["args"] = args });
        DocumentScheme.SetSigner(viewer.Url, null);
        var results = BatchResult.Parse(run.Value, out var extra);
        Assert.Equal("Sealed 1 file", SealPage.SetReport(results, extra, "Ada Architect", "the set").Title);

        // The document is opened again, so the model shows what the batch saved.
        await viewer.OpenAsync(viewer.Url, "markups");
        var model = await viewer.ModelAsync();
        Assert.Equal("Sealed, sheet 2", PageTools.Str(model.OnPage(1).Single()["contents"]));
        var row = Assert.Single((await VerifyAsync(viewer))["signatures"]!.AsArray())!;
        Assert.Equal((true, "Approved"), ((bool)row["valid"]!, (string?)row["reason"]));
        // Latin-1 maps each byte to one character, so the raw file can be searched for the /Sig
        // name as text.
        Assert.Contains("/Sig", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(viewer.Folder.FullName, "Seal Verification.pdf"))));
    });

    /// <summary>
    /// A self-signed RSA certificate with digital-signature key usage. It is valid from a day back,
    /// so it holds at once, for thirty days.
    /// </summary>
    static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Ada Architect", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    /// <summary>Sign Digitally as the window runs it: the signer set on the document's address for
    /// the length of sign(), then the signed file opened again.</summary>
    private static async Task<(bool Signed, string Message)> SignAsync(ViewerDoc viewer, X509Certificate2 certificate, SignOptions options)
    {
        // The signer is set before sign() and cleared in finally, so a failed call does not leave
        // it on the address.
        DocumentScheme.SetSigner(viewer.Url, data => DigitalSign.CreateCms(data, certificate));
        try
        {
            var outcome = DigitalSignPage.ParseSign(await viewer.PageAsync("return await window.allelin.digitalSignatures.sign(options);",
                DigitalSignPage.SignArgs(options, "Ada Architect")));
            // Only a signed outcome opens the document again.
            if (outcome.Signed) await viewer.OpenAsync(viewer.Url, "markups");
            return outcome;
        }
        finally
        {
            DocumentScheme.SetSigner(viewer.Url, null);
        }
    }

    /// <summary>
    /// Answers null when the page has no savePlan function, and ParsePlan is handed that null as
    /// is.
    /// </summary>
    private static async Task<SavePlan?> PlanAsync(ViewerDoc viewer) => SignedSave.ParsePlan((await viewer.PageAsync(
        "return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;", new JsonObject())).Value);

    /// <summary>
    /// Waits for either save message so a failure ends the wait too. It asserts the expected one
    /// and returns it so callers can read its details.
    /// </summary>
    private static async Task<JsonElement> SaveAsync(ViewerDoc viewer, string script, string expected)
    {
        await viewer.Run(script);
        var answer = await viewer.WaitForAsync("saved", "saveFailed");
        Assert.True(PageMessage.Type(answer) == expected, answer.ToString());
        return answer;
    }

    /// <summary>Signatures… as the window shows it: the page's list checked against the file on disk.</summary>
    private static async Task<JsonObject> VerifyAsync(ViewerDoc viewer) => DigitalSign.VerifyAll(File.ReadAllBytes(viewer.Path), DigitalSign.Parse((await viewer.PageAsync(
        "const d = window.allelin.digitalSignatures; return d ? d.list() : JSON.stringify({ signatures: [], docMDP: null });", new JsonObject())).Value));

    /// <summary>The page with a four-sheet drawing open, in a folder of its own.</summary>
    private static Task WithDrawing(Func<ViewerDoc, Task> work) => ViewerDoc.With(TestPdf.Drawing(4), work, "markups");
}
