using System.Globalization;
using System.Text;

namespace Allelin.Tests;

internal static class TestPdf
{
    /// <summary>A drawing of the given number of 17 x 11 in sheets, each a border and a diagonal,
    /// its content followed by this many spaces of padding.</summary>
    public static byte[] Drawing(int sheets, int padding = 0)
    {
        var kids = string.Join(" ", Enumerable.Range(0, sheets).Select(i => $"{3 + 2 * i} 0 R"));
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{kids}] /Count {sheets} >>" };
        for (var i = 0; i < sheets; i++)
        {
            var content = "4 w 36 36 1152 720 re S 100 100 m 1124 692 l S" + new string(' ', padding);
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Contents {4 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        return Write(objects);
    }

    /// <summary>A PDF of these objects (numbered from 1, the first the catalog), with their cross-reference
    /// table; <paramref name="trailer"/> adds to the trailer's dictionary.</summary>
    public static byte[] Write(IReadOnlyList<string> objects, string trailer = "")
    {
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R{trailer} >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
