/*
 * Follows a document-scheme PUT through three steps. DocumentStore picks the file a Save, Print,
 * Export or File PUT goes to, and whether the body must be a PDF. SafeWriter writes the body, and
 * AutosaveStore keeps track of drafts. Save As is a target set before the write and ReleaseSource
 * called after it; from then on the new path is both the document's path and its source.
 */
using System.Text;
using Xunit;

namespace Allelin.Tests.Docs;

// Where the document scheme's PUTs write (Save, Save As, print and export copies, autosave),
// through SafeWriter as the scheme calls it, and the crash drafts offered back.
public sealed class SaveTests : IDisposable
{
    /// <summary>
    /// A minimal body with a header and an %%EOF trailer, enough for SafeWriter to accept as a
    /// whole PDF.
    /// </summary>
    static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n1 0 obj <<>> endobj\ntrailer <<>>\n%%EOF\n");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it with everything written into it.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("allelin-save-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    string At(string name) => Path.Combine(_folder, name);

    [Fact]
    public void Save_as_writes_the_chosen_file_and_the_document_is_that_file_from_then_on()
    {
        File.WriteAllText(At("plan.pdf"), "old");
        var store = new DocumentStore();
        var id = store.Register(At("plan.pdf"));
        store.SetTarget(id, At("plan B.pdf"));               // Save As, before the page's PUT

        // raw is false for a Save, so the PDF check stays on.
        var (target, raw) = store.TargetOf(id, PutKind.Save)!.Value;
        SafeWriter.Write(target, new MemoryStream(Pdf), backUp: true, requirePdf: !raw);
        store.ReleaseSource(id);                               // the scheme, once the PUT is written

        Assert.Equal(Pdf, File.ReadAllBytes(At("plan B.pdf")));
        // Save As leaves the file the document was opened from unchanged.
        Assert.Equal("old", File.ReadAllText(At("plan.pdf")));
        Assert.Equal((At("plan B.pdf"), At("plan B.pdf")), (store.PathOf(id), store.SourceOf(id)));
        Assert.Equal(At("plan B.pdf"), store.TargetOf(id, PutKind.Save)!.Value.Target);   // the next Save too
    }

    [Fact]
    public void Print_and_export_puts_write_copies_never_the_document()
    {
        var store = new DocumentStore();
        var id = store.Register(At("plan.pdf"));

        // Print and export targets are derived from the document path, and neither is raw.
        Assert.Equal((Exports.PrintCopyPath(At("plan.pdf")), false), store.TargetOf(id, PutKind.Print));
        Assert.Equal((At("plan flattened.pdf"), false), store.TargetOf(id, PutKind.Export));
        // A File PUT gets a target that skips the PDF check only after SetExportTarget with raw
        // true.
        store.SetExportTarget(id, At("plan.csv"), raw: true);
        Assert.Equal((At("plan.csv"), true), store.TargetOf(id, PutKind.File));
        // An id the store never registered has no target.
        Assert.Null(store.TargetOf("unknown", PutKind.Save));
    }

    [Fact]
    public void A_body_that_isnt_a_whole_pdf_writes_nothing()
    {
        File.WriteAllBytes(At("plan.pdf"), Pdf);

        // The body has the header but no end, so the write throws and the existing file keeps its
        // bytes.
        var refused = Assert.Throws<InvalidDataException>(() =>
            SafeWriter.Write(At("plan.pdf"), new MemoryStream("%PDF-1.7 cut short"u8.ToArray()), backUp: true));

        Assert.Contains("complete PDF", refused.Message);
        Assert.Equal(Pdf, File.ReadAllBytes(At("plan.pdf")));
        // The folder holds only the original, so the refused write left no partial copy and no
        // backup.
        Assert.Equal([At("plan.pdf")], Directory.GetFiles(_folder));   // no copy, no backup left behind
    }

    [Fact]
    public void An_autosave_draft_is_offered_back_until_the_document_is_saved_after_it()
    {
        var drafts = new AutosaveStore(At("Autosave"));
        File.WriteAllBytes(At("plan.pdf"), Pdf);
        // The document is dated five minutes back, so the draft written now is newer than it.
        File.SetLastWriteTimeUtc(At("plan.pdf"), DateTime.UtcNow.AddMinutes(-5));
        var draft = drafts.FallbackPath(At("plan.pdf"));
        Directory.CreateDirectory(At("Autosave"));             // as the scheme does for an autosave PUT
        SafeWriter.Write(draft, new MemoryStream(Pdf), backUp: false);
        // Written records that a draft was written for this document.
        drafts.Written(At("plan.pdf"));

        var pending = Assert.Single(drafts.Pending());
        Assert.Equal((At("plan.pdf"), draft), (pending.Document, pending.Copy));
        // Recoverable gives the draft path as its first item.
        Assert.Equal(draft, drafts.Recoverable(At("plan.pdf"))?.Item1);

        // Once the document is newer than the draft, the draft is no longer pending.
        File.SetLastWriteTimeUtc(At("plan.pdf"), DateTime.UtcNow.AddMinutes(1));   // saved since
        Assert.Empty(drafts.Pending());
        // Remove deletes the draft file as well.
        drafts.Remove(At("plan.pdf"));
        Assert.False(File.Exists(draft));
    }
}
