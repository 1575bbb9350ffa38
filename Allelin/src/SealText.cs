/*
 * Holds the Seal Set wording as static text builders. Each one fills file, preset, certificate or
 * signer names into fixed sentences. Counts of files and sheets are formatted with the current
 * culture and pick a singular or plural phrase.
 */
using System.Globalization;

namespace Allelin;

/// <summary>Seal Set's wording.</summary>
internal static class SealText
{
    /// <summary>
    /// Every extension is listed twice, once in lower case and once in upper case.
    /// </summary>
    public static readonly string[] PicturePatterns = ["*.png", "*.PNG", "*.jpg", "*.JPG", "*.jpeg", "*.JPEG", "*.pdf", "*.PDF"];

    public static string ThisDocument(string file) => $"This document (“{file}”)";
    /// <summary>
    /// For example, 1 gives "The set (1 file)", 3 gives "The set (3 files)", and 0 falls to the
    /// plural "The set (0 files)".
    /// </summary>
    public static string TheSet(int files) => files == 1 ? "The set (1 file)" : $"The set ({files.ToString(CultureInfo.CurrentCulture)} files)";
    public static string SignAs(string certificate) => $"Sign each file digitally as {certificate}";
    public static string SignMissing(string certificate) => $"Sign each file digitally (“{certificate}” isn't available on this computer)";
    public static string Preview(string text) => "On the sheets: " + text;
    /// <summary>
    /// For example, "C:\x\Stamp.png" gives "Stamp", while a name that is blank after trimming falls
    /// back to "Seal".
    /// </summary>
    public static string ImportedName(string path) => Path.GetFileNameWithoutExtension(path).Trim() is { Length: > 0 } n ? n : "Seal";
    public static string PdfUnreadable(string file) => $"“{file}” has no page that could be drawn as a picture.";
    public static string CantSealTitle(string preset) => $"Can't seal with “{preset}”";
    public static string CantSignTitle(string certificate) => $"Can't sign as “{certificate}”";
    public static string CantSignDocTitle(string file) => $"Can't sign “{file}”";
    public static string CouldntSealTitle(string file) => $"Couldn't seal “{file}”";
    public static string NoSheetsBody(string file) => $"No sheet of “{file}” matched the sheets chosen, so nothing was sealed.";
    public static string SealedTitle(int sheets, string file) => $"Sealed {Sheets(sheets)} of “{file}”";
    public static string SealedBody(IReadOnlyList<string> sheets) => "Sealed: " + string.Join(", ", sheets) + ". Save to keep the seals.";
    public static string SealedNotSignedTitle(string file) => $"Sealed “{file}”, but didn't sign it";
    public static string SealedSignedTitle(string file) => $"Sealed and signed “{file}”";

    /// <summary>
    /// For example, (2, ["A-101", "A-102"], "X", true) gives "2 sheets sealed (A-101, A-102) and
    /// the file signed as X, with a verification page as its last sheet."
    /// </summary>
    public static string SealedSignedBody(int count, IReadOnlyList<string> sheets, string signer, bool verification) =>
        $"{Sheets(count)} sealed ({string.Join(", ", sheets)}) and the file signed as {signer}" +
        (verification ? ", with a verification page as its last sheet." : ".");

    /// <summary>
    /// Keeps only the bare name, so the directory is dropped: "C:\d\Plans.pdf" gives "Plans
    /// sealed.pdf".
    /// </summary>
    public static string CopyName(string path) => Path.GetFileNameWithoutExtension(path) + " sealed.pdf";
    public static string VerificationCopyName(string output) => "Seal Verification.pdf";

    /// <summary>
    /// Only exactly 1 is singular, so 0 reads "0 sheets".
    /// </summary>
    static string Sheets(int n) => n == 1 ? "1 sheet" : $"{n.ToString(CultureInfo.CurrentCulture)} sheets";
}
