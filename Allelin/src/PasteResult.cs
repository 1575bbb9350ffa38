namespace Allelin;

/// The answer when markups have been pasted: whether it went through, how many went in,
/// how many were skipped, why not, and how many sheets were created.

internal sealed record PasteResult(bool Ok, int Count, int Skipped, string Reason, int Sheets = 0) {
    /// What the host shows when the message cannot be read back: nothing went in.
    public static readonly PasteResult None = new(false, 0, 0, "", 0);
}
