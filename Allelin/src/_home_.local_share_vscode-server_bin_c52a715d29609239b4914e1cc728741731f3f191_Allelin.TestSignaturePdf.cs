/*
 * Builds a one-page PDF with an empty signature field, has a caller-supplied function sign it, and
 * saves the result to a new temporary folder. Prepare writes seven objects and a cross-reference
 * table, then patches the /ByteRange numbers in place. Make passes every byte outside the
 * /Contents hex span to the sign callback and writes the returned signature as hex into that span.
 * Make relies on Prepare's offsets staying valid, so neither step may change the file's length;
 * Write only saves the finished bytes.
 */
namespace Allelin;

using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

internal static class TestSignaturePdf
{
    /// <summary>
    /// Reserved signature size in bytes; /Contents holds twice this many hex digits.
    /// </summary>
    public const int ContentsBytes = 16_384;

    /// <summary>
    /// Escapes PDF literal-string syntax and replaces every character outside
    /// printable ASCII with '?'.
    /// </summary>
    public static string Text(string s)
    {
        var result = new StringBuilder();
        foreach (var rune in s.EnumerateRunes())
        {
            // 40, 41 and 92 are '(', ')' and '\', which must be backslash-escaped inside a PDF
            // literal string.
            if (rune.Value is 40 or 41 or 92)
                result.Append('\\').Append((char)rune.Value);
            else if (rune.Value is >= 32 and <= 126)
                result.Append((char)rune.Value);
            else
                result.Append('?');
        }
        return result.ToString();
    }

    public static string PdfDate(DateTime d) => d.ToUniversalTime().ToString(@"'D:'yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture);

    private static int IndexOf(byte[] hay, byte[] needle)
    {
        // Returns the first match, or -1 if there is none.
        for (int i = 0; i + needle.Length <= hay.Length; i++)
            if (hay.AsSpan(i, needle.Length).SequenceEqual(needle))
                return i;
        return -1;
    }

    public sealed record Prepared(byte[] Bytes, int ContentsStart, int ContentsEnd)
    {
        /// <summary>
        /// Bytes covered by the ByteRange, in order, since /Contents itself is
        /// never part of its own signed span.
        /// </summary>
        public byte[] SignedBytes => [.. Bytes[..ContentsStart], .. Bytes[ContentsEnd..]];
    }

    /// <summary>
    /// Lays out one visible placeholder page and patches the <c>/ByteRange</c>
    /// numbers to their exact offsets now that every object's position is known. The
    /// fixed-width digits keep the patched file the same length as the unsigned
    /// one, so /Contents's own reserved span stays where it was written.
    /// </summary>
    public static Prepared Prepare(string name, DateTime date)
    {
        string N(int size) => size.ToString(CultureInfo.InvariantCulture);
        string D(int value) => value.ToString("D10", CultureInfo.InvariantCulture);

        var day = SigningWizardText.Day(date);
        var content =
            $"BT /F1 20 Tf 72 700 Td ({Text("Digital ID test")}) Tj ET\n" +
            $"BT /F1 12 Tf 72 670 Td ({Text(SigningWizardText.TestPageLine(name, day))}) Tj ET\n" +
            $"BT /F1 10 Tf 72 645 Td ({Text("This file only checks that your digital ID can sign. You can delete it.")}) Tj ET\n";
        // Zero digits reserve the full /Contents span before any offsets are known.
        var contentsHex = new string('0', ContentsBytes * 2);
        var objects = new[]
        {
            "<</Type/Catalog/Pages 2 0 R/AcroForm<</Fields[5 0 R]/SigFlags 3>>>>",
            "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Resources<</Font<</F1 4 0 R>>>>/Contents 7 0 R/Annots[5 0 R]>>",
            "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>",
            "<</Type/Annot/Subtype/Widget/FT/Sig/T(Signature1)/V 6 0 R/Rect[0 0 0 0]/F 132/P 3 0 R>>",
            $"<</Type/Sig/Filter/Adobe.PPKLite/SubFilter/adbe.pkcs7.detached/ByteRange[0 {"0000000000"} {"0000000000"} {"0000000000"}]" +
            $"/Contents <{contentsHex}>/M({PdfDate(date)})/Name({Text(name)})/Reason({Text("Digital ID test")})>>",
            $"<</Length {N(Encoding.UTF8.GetByteCount(content))}>>\nstream\n{content}endstream",
        };

        var builder = new List<byte>(Encoding.ASCII.GetBytes("%PDF-1.7\n%"));
        // A comment line of high bytes after the header marks the file as binary.
        builder.AddRange([0xe2, 0xe3, 0xcf, 0xd3, 0x0a]);
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each object's start offset is recorded for its cross-reference entry.
            offsets.Add(builder.Count);
            builder.AddRange(Encoding.UTF8.GetBytes($"{N(i + 1)} 0 obj\n{objects[i]}\nendobj\n"));
        }
        var xrefStart = builder.Count;
        // Entry 0 is the required free-list head; every entry is a fixed 20 bytes.
        var xref = new StringBuilder($"xref\n0 {N(objects.Length + 1)}\n0000000000 65535 f \n");
        foreach (var o in offsets)
            xref.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        xref.Append($"trailer\n<</Size {N(objects.Length + 1)}/Root 1 0 R>>\nstartxref\n{N(xrefStart)}\n%%EOF\n");
        builder.AddRange(Encoding.ASCII.GetBytes(xref.ToString()));

        var pdf = builder.ToArray();
        // The first "/Contents <" is in the signature object, because the page's "/Contents 7 0 R"
        // has no '<'. start is the offset of the '<' itself.
        var start = IndexOf(pdf, Encoding.ASCII.GetBytes("/Contents <")) + "/Contents <".Length - 1;
        // end is just past the closing '>': start + 1 + 32768 + 1.
        var end = start + 1 + ContentsBytes * 2 + 1;
        // D10 gives each number the same ten-digit width as the placeholder zeros, so copying over
        // them keeps every offset and the xref valid.
        var first = Encoding.ASCII.GetBytes($"/ByteRange[0 {D(start)} {D(end)} {D(pdf.Length - end)}]");
        var at = IndexOf(pdf, Encoding.ASCII.GetBytes("/ByteRange[0 0000000000 0000000000 0000000000]"));
        first.CopyTo(pdf, at);
        return new Prepared(pdf, start, end);
    }

    public static byte[] Make(string name, DateTime date, Func<byte[], byte[]> sign)
    {
        var prepared = Prepare(name, date);
        var raw = sign(prepared.SignedBytes);
        // A signature larger than the reserved span cannot fit without moving bytes, so it fails
        // instead.
        if (raw.Length > ContentsBytes)
            throw new SignFailure("The signature is too large for the test file.");
        // Zero-padding fills the rest of the span, so the hex is exactly ContentsBytes * 2 digits
        // long.
        var hex = Convert.ToHexString(raw) + new string('0', (ContentsBytes - raw.Length) * 2);
        // The +1 skips the '<', so the hex lands between the delimiters.
        Encoding.ASCII.GetBytes(hex).CopyTo(prepared.Bytes, prepared.ContentsStart + 1);
        return prepared.Bytes;
    }

    public static string Write(byte[] pdf)
    {
        const string name = "Digital ID test.pdf";
        // A random eight-character suffix gives each call its own folder, so earlier test files
        // are not overwritten.
        var directory = Path.Combine(Path.GetTempPath(), "Allelin digital ID test " + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant());
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        File.WriteAllBytes(path, pdf);
        return path;
    }
}
