using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The print window: a print copy it is handed (in the temporary folder) is deleted when it
// closes; a document never is.
public class PrintWindowTests
{
    [Theory]
    [InlineData("allelin-print-1.pdf", true, false)]
    [InlineData("plans.pdf", true, true)]                  // a document that happens to be in the temporary folder
    [InlineData("allelin-print-1.pdf", false, true)]       // named like a copy, but not in the temporary folder
    public void Closing_deletes_a_print_copy_but_never_a_document(string name, bool inTemp, bool kept)
    {
        var folder = inTemp ? Path.GetTempPath() : Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "allelin-print-window")).FullName;
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "%PDF-1.7");
        using var owner = new Form();
        owner.Show();

        var window = PrintWindow.Open(owner, path, Path.Combine(Path.GetTempPath(), "allelin-print-view"));
        Pump(() => window.Visible, 1000);
        Assert.Equal("Print — " + Path.GetFileNameWithoutExtension(name), window.Text);
        window.Close();

        Assert.Equal(kept, File.Exists(path));
        File.Delete(path);
    }
}
