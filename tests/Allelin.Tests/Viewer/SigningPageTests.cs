using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Sign Digitally, saving a signed file and Seal Set through the viewer page in the Linux
/// program's web view: called as the window calls them (DigitalSignPage, SealPage, SignedSave),
/// signed by the program's own CMS (DigitalSign.CreateCms through the document scheme) and checked
/// as Signatures checks them (DigitalSign.VerifyAll against the file on disk).</summary>
public class SigningPageTests
{
    [Fact]
    public Task ADrawingSignedWithALocalIdChecksOutAgainstTheFile() => Gui.Run(async () =>
    {
        using var viewer = await Viewer.OpenAsync();
        using var certificate = Certificate();
        var (reply, picture) = DigitalSignPage.ParsePrepare((await viewer.CallAsync(
            "const d = window.allelin.digitalSignatures; return [d.canSign(), d.selectedPicture(ids)];", DigitalSignPage.PrepareArgs([]))).Value);
        Assert.True(DigitalSignPage.Ok(reply), DigitalSignPage.Reason(reply, ""));
        Assert.Null(picture);

        var (signed, why) = await viewer.SignAsync(certificate, new SignOptions("Approved", "Seattle", "", true, "box", 1, null, null));
        Assert.True(signed, why);
        var rows = await viewer.VerifyAsync();
        var row = Assert.Single(rows["signatures"]!.AsArray())!;
        Assert.Equal((true, "Ada Architect", "Approved", 0), ((bool)row["valid"]!, (string?)row["who"], (string?)row["reason"], (int)row["later"]!));
        Assert.Equal(1, (int)rows["docMDP"]!);
    });

    [Fact]
    public Task SavingASignedDrawingAppendsAndKeepsItsSignatureUntilItsSheetsChange() => Gui.Run(async () =>
    {
        using var viewer = await Viewer.OpenAsync();
        using var certificate = Certificate();
        Assert.True((await viewer.SignAsync(certificate, new SignOptions("", "", "", false, "invisible", 0, null, null))).Signed);

        await viewer.CallAsync("const m = window.allelin.model; m.change('add', () => m.put(m.make('rect', 0, { rect: [100, 100, 300, 200] })));", new JsonObject());
        Assert.False(SignedSave.NeedsAsk(await viewer.PlanAsync()));
        await viewer.SaveAsync("window.allelin.save(); 0", "saved");
        var row = (await viewer.VerifyAsync())["signatures"]![0]!;
        Assert.Equal((true, 1), ((bool)row["valid"]!, (int)row["later"]!));

        // A new sheet rewrites the file: the program is asked first, and a save it didn't ask for
        // is held back with the plan.
        Assert.True((await viewer.CallAsync("return await window.allelin.seal.appendVerification(info);",
            SealPage.VerificationArgs(new JsonObject { ["preset"] = "Seal" }, "drawing.pdf", ["1"]))).Ok);
        var plan = await viewer.PlanAsync();
        Assert.Equal(["Ada Architect's signature"], plan!.Reasons);
        // Edit > Undo brings the signed sheets back, and Save appends again; Redo changes them again.
        await viewer.CallAsync("await window.allelin.undo(); return 0;", new JsonObject());
        Assert.False(SignedSave.NeedsAsk(await viewer.PlanAsync()));
        await viewer.CallAsync("await window.allelin.redo(); return 0;", new JsonObject());
        plan = await viewer.PlanAsync();
        var held = await viewer.SaveAsync("window.allelin.save(); 0", "saveFailed");
        Assert.Equal(plan.Reasons, SignedSave.FromFailure(held)!.Reasons);
        await viewer.SaveAsync(SignedSave.SaveAnywayLinux, "saved");
        Assert.False((bool)(await viewer.VerifyAsync())["signatures"]![0]!["valid"]!);
    });

    [Fact]
    public Task ASealGoesOnTheChosenSheetsWithItsStatementAndAVerificationPage() => Gui.Run(async () =>
    {
        using var viewer = await Viewer.OpenAsync();
        var (image, aspect) = SealPage.ParsePicture((await viewer.CallAsync("return await window.allelin.seal.pictureFromPdf(b64);",
            new JsonObject { ["b64"] = Convert.ToBase64String(TestPdf.Drawing(1)) })).Value);
        Assert.InRange(aspect, 1.55, 1.65);
        var png = Convert.FromBase64String(image![(image.IndexOf(',') + 1)..]);
        var chest = new List<string> { SealPreset.PictureEntry("/seals/Ada seal.pdf", image, aspect),
            Signatures.Entry("Ada", png, aspect, "draw", false, "Black").ToJsonString() };
        var preset = new SealPreset { SealName = "Ada seal", SignatureName = "Ada", LicenseeName = "Ada Architect", License = "12345", Statement = "Sealed by {name}, No. {license}, sheet {sheet}" };

        var statement = await viewer.CallAsync("return window.allelin.seal.resolveStatement(text, fields);", SealPage.ResolveArgs(preset.Statement, preset, "drawing.pdf"));
        Assert.Equal("Sealed by Ada Architect, No. 12345, sheet 1", statement.Value.GetString());
        var applied = await viewer.CallAsync("return await window.allelin.seal.apply(spec);",
            SealPage.ApplyArgs(preset.Resolve(chest), new SealSheets("list", "2 4", false)));
        Assert.True(applied.Ok, applied.Error);
        var (count, sheets) = SealPage.ParseApply(applied.Value);
        Assert.Equal((6, "2,4"), (count, string.Join(",", sheets)));
        var model = DocumentModel.Parse((await viewer.Page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);
        Assert.Equal("Sealed by Ada Architect, No. 12345, sheet 4", PageTools.Str(model.OnPage(3).Single(m => Markup.Type(m) == "text")["contents"]));

        await viewer.CallAsync("return await window.allelin.seal.appendVerification(info);",
            SealPage.VerificationArgs(preset.VerificationInfo(null), "drawing.pdf", ["2", "4"]));
        Assert.Equal(5, DocumentModel.Parse((await viewer.Page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!).PageCount);
    });

    [Fact]
    public Task ASetFileIsSealedAndSignedAsSealSetRunsItWithItsVerificationPageSigned() => Gui.Run(async () =>
    {
        using var viewer = await Viewer.OpenAsync();
        using var certificate = Certificate();
        var preset = new SealPreset { LicenseeName = "Ada Architect", Statement = "Sealed, sheet {sheet}", Reason = "Approved" };
        var verification = DocumentScheme.Register(Path.Combine(Path.GetDirectoryName(viewer.FilePath)!, "Seal Verification.pdf"));
        var args = SealPage.SetArgs(preset.Resolve([]), new SealSheets("list", "2", false), preset.SignOptions("Ada Architect", viewer.DocUrl),
            verification, preset.VerificationInfo("Ada Architect"));
        DocumentScheme.SetSigner(viewer.DocUrl, data => DigitalSign.CreateCms(data, certificate));
        var run = await viewer.CallAsync("""
            const results = JSON.parse(await window.allelin.batch.runAll(files, 'seal', args.op, { save: 'changed' }));
            const verification = await window.allelin.batch.sealVerification(Object.assign({}, args.verification, { results: results }));
            return JSON.stringify({ results: results, verification: verification });
            """, new JsonObject { ["files"] = SetBatch.FilesArg([SetBatch.FileArg(viewer.DocUrl, viewer.FilePath)]), ["args"] = args });
        DocumentScheme.SetSigner(viewer.DocUrl, null);
        DocumentScheme.Unregister(verification);
        var results = BatchResult.Parse(run.Value, out var extra);
        Assert.Equal("Sealed 1 file", SealPage.SetReport(results, extra, "Ada Architect", "the set").Title);

        await viewer.ReopenAsync();
        var model = DocumentModel.Parse((await viewer.Page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);
        Assert.Equal("Sealed, sheet 2", PageTools.Str(model.OnPage(1).Single()["contents"]));
        var row = Assert.Single((await viewer.VerifyAsync())["signatures"]!.AsArray())!;
        Assert.Equal((true, "Approved"), ((bool)row["valid"]!, (string?)row["reason"]));
        Assert.Contains("/Sig", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(viewer.FilePath)!, "Seal Verification.pdf"))));
    });

    static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Ada Architect", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    /// <summary>The page with a four-sheet drawing open, called as the window calls it.</summary>
    private sealed class Viewer : IDisposable
    {
        public readonly Page Page = new();
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("allelin-signing-");
        private string _path = "", _url = "";
        public string FilePath => _path;
        public string DocUrl => _url;
        private readonly PageCalls _calls = new();

        public static async Task<Viewer> OpenAsync()
        {
            var viewer = new Viewer();
            viewer._path = Path.Combine(viewer._folder.FullName, "drawing.pdf");
            File.WriteAllBytes(viewer._path, TestPdf.Drawing(4));
            viewer._url = DocumentScheme.Register(viewer._path);
            viewer.Page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await viewer.NextAsync("ready");
            await viewer.ReopenAsync();
            return viewer;
        }

        public async Task ReopenAsync()
        {
            await Page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(_url)}); 0");
            await NextAsync("markups");
        }

        /// <summary>The next message of one of these types.</summary>
        private async Task<JsonElement> NextAsync(params string[] types)
        {
            while (true)
            {
                var message = JsonDocument.Parse(await Page.NextAsync()).RootElement;
                if (types.Contains(PageMessage.Type(message))) return message;
            }
        }

        /// <summary>A page call as PageAsync makes it, answered through PageCalls.</summary>
        public async Task<PageCallResult> CallAsync(string body, JsonObject args)
        {
            var (id, answer) = _calls.Begin();
            await Page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, SyncScripts.WebKitPost));
            while (!answer.IsCompleted) _calls.Complete(await NextAsync("shellAsync"));
            return await answer;
        }

        /// <summary>Sign Digitally as the window runs it: the signer set on the document's address for
        /// the length of sign(), then the signed file opened again.</summary>
        public async Task<(bool Signed, string Message)> SignAsync(X509Certificate2 certificate, SignOptions options)
        {
            DocumentScheme.SetSigner(_url, data => DigitalSign.CreateCms(data, certificate));
            try
            {
                var outcome = DigitalSignPage.ParseSign(await CallAsync("return await window.allelin.digitalSignatures.sign(options);",
                    DigitalSignPage.SignArgs(options, "Ada Architect")));
                if (outcome.Signed) await ReopenAsync();
                return outcome;
            }
            finally
            {
                DocumentScheme.SetSigner(_url, null);
            }
        }

        public async Task<SavePlan?> PlanAsync() => SignedSave.ParsePlan((await CallAsync(
            "return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;", new JsonObject())).Value);

        public async Task<JsonElement> SaveAsync(string script, string expected)
        {
            await Page.Web.EvaluateJavascriptAsync(script);
            var answer = await NextAsync("saved", "saveFailed");
            Assert.True(PageMessage.Type(answer) == expected, answer.ToString());
            return answer;
        }

        /// <summary>Signatures… as the window shows it: the page's list checked against the file on disk.</summary>
        public async Task<JsonObject> VerifyAsync() => DigitalSign.VerifyAll(File.ReadAllBytes(_path), DigitalSign.Parse((await CallAsync(
            "const d = window.allelin.digitalSignatures; return d ? d.list() : JSON.stringify({ signatures: [], docMDP: null });", new JsonObject())).Value));

        public void Dispose()
        {
            DocumentScheme.Unregister(_url);
            Page.Dispose();
            _folder.Delete(true);
        }
    }
}
