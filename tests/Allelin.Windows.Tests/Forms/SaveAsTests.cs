using System.Reflection;
using Allelin;
using Microsoft.Web.WebView2.Core;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Save As: once the page's PUT has written the new file, the window is that file and the recent
// documents (the Welcome window's) name it first.
public class SaveAsTests
{
    static readonly byte[] Pdf = System.Text.Encoding.ASCII.GetBytes("%PDF-1.7\n1 0 obj <<>> endobj\ntrailer <<>>\n%%EOF\n");

    public SaveAsTests()
    {
        FreshSettings("allelin-save-as");
        RecentsStore.DevelopmentRun = true;   // the recents stay in memory
    }

    static object? Member(MainForm window, string name) =>
        typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window);

    [Fact]
    public void The_file_a_save_as_writes_is_the_newest_recent()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "allelin-save-as-" + Guid.NewGuid().ToString("N"))).FullName;
        var (drawing, copy) = (Path.Combine(folder, "drawing.pdf"), Path.Combine(folder, "copy.pdf"));
        File.WriteAllBytes(drawing, Pdf);
        using var context = new MultiWindowContext();
        var window = new MainForm(context, drawing);
        window.Show();
        var id = (string)Member(window, "_docId")!;

        ((DocumentStore)Member(window, "_docs")!).SetTarget(id, copy);   // as Save As does before the page saves
        typeof(MainForm).GetMethod("SaveFromPage", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, [CoreWebView2Environment.CreateAsync().Result, id, new MemoryStream(Pdf)]);

        Assert.Equal((copy, copy), ((string)Member(window, "_path")!, RecentsStore.Shared.ShownItems[0].Path));
        Assert.Empty(Close(window));
    }
}
