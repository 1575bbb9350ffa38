/*
 * Opens a two-sheet drawing in the viewer page and applies two markups, a filled box on the first
 * sheet and a pen stroke on the second. It saves them into the PDF and opens the saved file again,
 * where the model must hold the same markup JSON in the same order. A script then fits the sheet
 * and samples canvas pixels. The box's middle must be white and the border must not, and pdf.js
 * must still find the box as a Square annotation.
 */
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Markups saved into the PDF by the viewer page, in the Linux program's web view: the
/// saved file opens with the same markups, and the sheet doesn't draw their annotations under them.</summary>
public class AnnotsPageTests
{
    [Fact]
    public Task SavedMarkupsOpenAgainAsTheSameMarkupsAndTheSheetDrawsThemOnce() => Gui.Run(async () =>
    {
        using var doc = await ViewerDoc.OpenAsync(TestPdf.Drawing(2), until: "markups");

        var at = DateTimeOffset.UtcNow;
        // Builds a markup with every field the page's model keeps. Both timestamps use the same
        // instant, so the round trip can be compared as exact JSON.
        JsonObject Made(string id, string type, int sheet, JsonObject geometry, JsonObject style, string contents) => new()
        {
            ["id"] = id, ["type"] = type, ["page"] = sheet, ["subject"] = "Note", ["author"] = "Ann",
            ["created"] = Markup.Iso(at), ["modified"] = Markup.Iso(at), ["layer"] = "", ["group"] = "",
            ["locked"] = false, ["contents"] = contents, ["style"] = style, ["geometry"] = geometry,
        };
        // Each op wraps its markup through Markup.Put; the reopened model is later compared with
        // each op's "markup" member.
        var ops = new JsonArray(
            Markup.Put(Made("a1", "rect", 0, new() { ["rect"] = new JsonArray(300, 500, 500, 650) },
                new() { ["stroke"] = "#0000FF", ["fill"] = "#0000FF", ["width"] = 2 }, "boxed"), at),
            Markup.Put(Made("a2", "pen", 1, new() { ["points"] = new JsonArray(new JsonArray(200, 400), new JsonArray(260, 450)) },
                new() { ["stroke"] = "#E00000", ["width"] = 2 }, ""), at));
        await doc.Run(Js.Statement("applyEdits", ops));
        await doc.Run("window.allelin.save()");
        // Waiting for either message makes a failed save fail here with its content shown.
        var saved = await doc.WaitForAsync("saved", "saveFailed");
        Assert.True(PageMessage.Type(saved) == "saved", saved.ToString());

        await doc.OpenAsync(doc.Url, "markups");
        var model = await doc.ModelAsync();
        // Order matters: the markups must come back in the order they were applied.
        Assert.Equal(ops.Select(op => op!["markup"]!.ToJsonString()), model.Markups.Select(m => m.ToJsonString()));

        // Once drawn: the sheet's canvas shows its own border but not the box's annotation,
        // which pdf.js finds on the sheet.
        await doc.Run("""
            window.allelin.fit().then(async () => {
              const { page, doc } = window.allelin.state, canvas = document.getElementById("sheet");
              const v = page.getViewport({ scale: canvas.width / page.getViewport({ scale: 1 }).width });
              const pixel = (x, y) => { const [px, py] = v.convertToViewportPoint(x, y); return [...canvas.getContext("2d").getImageData(Math.round(px), Math.round(py), 1, 1).data]; };
              const annots = await (await doc.getPage(1)).getAnnotations();
              window.webkit.messageHandlers.allelin.postMessage({ type: "probe", box: pixel(400, 575), border: pixel(36, 400), annots: annots.map(a => a.subtype) });
            });
            """);
        var probe = await doc.WaitForAsync("probe");
        // PDF point (400, 575) lies inside the box's 300–500 by 500–650 rect. An opaque white
        // pixel there means the canvas did not paint the box's annotation.
        Assert.Equal("[255,255,255,255]", probe.GetProperty("box").GetRawText().Replace(" ", ""));
        // PDF point (36, 400) lies on the left edge of the drawing's border, which starts at x 36,
        // so the sheet itself was painted.
        Assert.NotEqual("[255,255,255,255]", probe.GetProperty("border").GetRawText().Replace(" ", ""));
        Assert.Equal("[\"Square\"]", probe.GetProperty("annots").GetRawText().Replace(" ", ""));
    });
}
