/*
 * Tests measuring on the viewer page. Each test opens a drawing through WithDrawing, which first
 * loads the pointer helpers that let scripts call drag, at and enter. Tools, scales, regions and
 * the ruler are then set with the program's own script builders. Results are read back as the page
 * model, as posted messages awaited with WaitForAsync, or as text a script returns, and they are
 * parsed with the window's own parsers. Drain passes earlier messages before a wait that has to
 * see a fresh one.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Measuring on the viewer page in the Linux program's web view: scales set, calibrated
/// and given to regions with the programs' own scripts, the measuring tools worked with the
/// pointer, and what the window reads back through its own parsers.</summary>
public class MeasurePageTests
{
    /// <summary>
    /// The scale from the 1/8" = 1'-0" preset. Assertions compare scales by their Name.
    /// </summary>
    private static readonly Scale Eighth = Measure.FindPreset("1/8\" = 1'-0\"")!.ToScale(16);

    [Fact]
    public Task ASetScaleMeasuresTheSheetsLengthsAndAreasAndTheirTotals() => WithDrawing(2, async doc =>
    {
        // Both measures are drawn before any scale is set, so setting the scale afterwards has to
        // rework their text.
        await doc.Run(Js.Statement("setTool", "measureLength") + "drag([0.2, 0.5], [0.5, 0.5]); 0");
        await doc.Run(Js.Statement("setTool", "measureArea") + "drag([0.6, 0.2], [0.8, 0.6]); 0");
        // The script answers 2 here, one for each sheet of the two-sheet drawing. This is the set
        // that the All scope below covers.
        Assert.Equal("2", await doc.Text(ScaleScopes.SameSizeScript(0)));
        // Scope All gives every sheet the scale, so sheet 0 and sheet 1 both report Eighth and
        // sheet 0 no longer uses the default.
        await doc.Run(ScaleScopes.SetScale(ScaleScope.All, 0, Eighth) + " 0");
        // Waiting for the measure message means the model is read after the measures were
        // reworked.
        await doc.WaitForAsync("measure");

        var model = await doc.ModelAsync();
        Assert.Equal((false, Eighth.Name, Eighth.Name), (model.UsesDefaultScale(0), model.ScaleFor(0).Name, model.ScaleFor(1).Name));
        var length = model.Markups.Single(m => Markup.Type(m) == "measureLength");
        var area = model.Markups.Single(m => Markup.Type(m) == "measureArea");
        var unit = "";
        // The expected feet are the drawn span divided by 9, allowed to differ by a sixteenth of a
        // foot. ParseLength reads the number from the measure text and fills unit.
        Assert.Equal(Span(length) / 9, Measure.ParseLength(Markup.MeasureText(length, model), ref unit)!.Value, 1.0 / 16);
        Assert.Equal("ft", unit);
        var corners = area["geometry"]!["points"]!.AsArray().Select(p => p!.AsArray().Select(n => n!.GetValue<double>()).ToArray()).ToArray();
        // The area uses corners 0 and 2 of the points, divided by 81 (9 squared, the same divisor
        // as the length), rounded to 9 places. For example, a 90 by 180 box gives 16200 / 81 =
        // 200.00 sq ft.
        var sqft = Math.Round(Math.Abs((corners[2][0] - corners[0][0]) * (corners[2][1] - corners[0][1])) / 81, 9);
        Assert.Equal(sqft.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " sq ft", Markup.Contents(area));
        // The table row's measurement column must show the same text as the markup's contents.
        Assert.Equal(Markup.Contents(area), MarkupTable.Row(area, model).Text("measurement", System.Globalization.CultureInfo.InvariantCulture));

        // Drain comes before select, so the selection wait reads the message this select produces.
        await Drain(doc);
        await doc.Run(Js.Statement("select", new[] { Markup.Id(length) }) + " 0");
        var summary = SelectionSummary.Parse((await doc.WaitForAsync("selection")).GetProperty("summary"))!;
        Assert.Equal(Markup.Contents(length), summary.Measure);
        IReadOnlyList<IReadOnlyList<string>> sets = [[Markup.Id(length), Markup.Id(area)]];
        // One set holds both ids and ParseBatch is told to expect 1 set. The totals come back
        // length first, then area, and the area total matches sqft.
        var totals = MeasureTotals.ParseBatch(await doc.Text(MeasureTotals.BatchScript(sets)), 1)!.Single();
        Assert.Equal(["length", "area"], totals.Select(t => t.Kind));
        Assert.Equal(("sq ft", sqft), (totals[1].Unit, Math.Round(totals[1].Value, 9)));

        // Changing only sheet 0's scale posts the selection summary again, and it must match the
        // length's reworked contents.
        await doc.Run(ScaleScopes.SetScale(ScaleScope.Sheet, 0, Measure.FindPreset("1\" = 10'")!.ToScale(16)) + " 0");
        summary = SelectionSummary.Parse((await doc.WaitForAsync("selection")).GetProperty("summary"))!;
        Assert.Equal(Markup.Contents((await doc.ModelAsync()).Find(Markup.Id(length))!), summary.Measure);
    });

    [Fact]
    public Task ARightClickedCountOffersItselfAndAddToCountPutsTheNextPointsOnIt() => WithDrawing(1, async doc =>
    {
        // Each single-point drag places a count point and enter ends the count, leaving one markup
        // with two points.
        await doc.Run(Js.Statement("setTool", Counts.Type) + "drag([0.3, 0.3]); drag([0.4, 0.3]); enter(); 0");
        var id = Markup.Id((await doc.ModelAsync()).Markups.Single());
        // The right-click lands on the count's first point, 0.3 of the sheet box each way, so the
        // context message names that count.
        await doc.Run("""
            (() => {
              const box = document.getElementById('sheet').getBoundingClientRect();
              document.getElementById('marks').dispatchEvent(new MouseEvent('contextmenu',
                { clientX: box.left + 0.3 * box.width, clientY: box.top + 0.3 * box.height, button: 2, bubbles: true, cancelable: true }));
            })(); 0
            """);
        Assert.Equal(new CountContext(id, false), PageMessage.Context(await doc.WaitForAsync("context")).Count);
        // ResumeCall continues the same count, so the next point joins it: still one markup, now
        // totalling 3.
        await doc.Run("window.allelin." + Counts.ResumeCall(id) + "; drag([0.5, 0.5]); enter(); 0");
        var count = (await doc.ModelAsync()).Markups.Single();
        Assert.Equal((id, 3), (Markup.Id(count), Counts.TotalOf([count])));
    });

    [Fact]
    public Task CalibratingFromADrawnKnownLengthGivesTheSheetThatScale() => WithDrawing(1, async doc =>
    {
        // The calibrate tool draws a line across half the sheet's width and posts a request with
        // its two points.
        await doc.Run(Js.Statement("setTool", "calibrate") + "drag([0.1, 0.3], [0.6, 0.3]); 0");
        var request = PageMessage.Calibrate(await doc.WaitForAsync("calibrate"));
        Assert.Equal(2, request.Points.Count);
        // Calibrating to 40 ft over those points sets sheet 0 only. Measure.Calibrate repeats the
        // calculation in C# from Presets[2] to get the expected name.
        await doc.Run(ScaleScopes.CalibrateFrom(request.PageIndex, request.Points, 40, "ft", ScaleScope.Sheet) + " 0");
        await doc.WaitForAsync("measure");
        var expected = Measure.Calibrate(request.PointsLength, 40, "ft", Measure.Presets[2].ToScale(16));
        Assert.Equal(expected.Name, (await doc.ModelAsync()).ScaleFor(0).Name);

        // A line of the same length drawn lower on the sheet measures 40 ft within half a foot, so
        // new measures take the calibrated scale.
        await doc.Run(Js.Statement("setTool", "measureLength") + "drag([0.1, 0.6], [0.6, 0.6]); 0");
        var unit = "ft";
        Assert.Equal(40, Measure.ParseLength(Markup.Contents(Assert.Single((await doc.ModelAsync()).Markups)), ref unit)!.Value, 0.5);
    });

    [Fact]
    public Task ARunMeasuresUpTheSlopeGivenItAndShowsItsSegments() => WithDrawing(1, async doc =>
    {
        // A drag makes the first segment, and a separate pointerdown and pointerup adds a third
        // vertex, so the run has two segments when enter ends it.
        await doc.Run(Js.Statement("setTool", "measurePolylength") + "drag([0.2, 0.5], [0.4, 0.5]); at('pointerdown', [0.4, 0.3]); at('pointerup', [0.4, 0.3]); enter(); 0");
        var run = Assert.Single((await doc.ModelAsync()).Markups);
        Assert.Equal(2, MeasureSlope.Segments(run).Count);
        // With no slope set, there is no 3D total line.
        Assert.Equal("", MeasureSlope.TotalLine(run));
        // The slope is set on the C# copy and put back through applyEdits. The page then adds a 3D
        // total line and a "(3D" part to the contents.
        MeasureSlope.Set(run, "1:12");
        await doc.Run(Js.Statement("applyEdits", new JsonArray(Markup.Put(run, DateTimeOffset.UtcNow))) + " 0");
        var sloped = Assert.Single((await doc.ModelAsync()).Markups);
        Assert.Equal("1:12", MeasureSlope.Text(sloped));
        Assert.StartsWith("3D total ", MeasureSlope.TotalLine(sloped));
        Assert.Contains("(3D ", Markup.Contents(sloped));
    });

    [Fact]
    public Task AScaleRegionMeasuresWhatStartsInItUntilItIsRemoved() => WithDrawing(1, async doc =>
    {
        await doc.Run(Js.Statement("setTool", "viewport") + "drag([0.1, 0.1], [0.5, 0.5]); 0");
        var region = PageMessage.Viewport(await doc.WaitForAsync("viewport"));
        Assert.True(region.Valid);
        var tenFeet = Measure.FindPreset("1\" = 10'")!.ToScale(16);
        // The radius starts at (0.2, 0.2), inside the region dragged from 0.1 to 0.5, so the
        // measure takes the ten-foot scale.
        await doc.Run(ScaleRegions.Add(region, tenFeet) + Js.Statement("setTool", "measureRadius") + "drag([0.2, 0.2], [0.3, 0.2]); 0");
        var model = await doc.ModelAsync();
        Assert.Equal(tenFeet.Name, Markup.ScaleOf(Assert.Single(model.Markups), model).Name);
        Assert.StartsWith("R ", Markup.Contents(model.Markups[0]));

        // Removing region 0 returns the sheet to the default scale, and the measure no longer
        // carries a scale field of its own.
        await doc.Run(ScaleRegions.Remove(0) + " 0");
        model = await doc.ModelAsync();
        Assert.True(model.UsesDefaultScale(0));
        Assert.Null(model.Markups[0]["scale"]);
    });

    [Fact]
    public Task TheScaleRulerShowsTakesItsPrefsAndHoldsALineToIt() => WithDrawing(1, async doc =>
    {
        // The prefs are set before the toggle, so the ruler appears with the length 12.345,
        // reported rounded to 12.35.
        await doc.Run(ScaleRuler.PrefsScript(false, 12.345) + "; " + ScaleRuler.ToggleScript + "; 0");
        var shown = await doc.WaitForAsync("ruler");
        Assert.True(ScaleRuler.ParseOn(shown));
        Assert.Equal(12.35, ScaleRuler.ParseLength(shown));
        await doc.Run(ScaleRuler.ConstrainScript + "; 0");
        Assert.True(ScaleRuler.ParseConstrain(await doc.WaitForAsync("ruler")));

        // The line is aimed off the diagonal. With the constraint on, the stored end must have
        // equal x and y changes, within 0.01.
        await doc.Run(Js.Statement("setTool", "line") + "drag([0.2, 0.8], [0.4, 0.55]); 0");
        var p = Assert.Single((await doc.ModelAsync()).Markups)["geometry"]!["points"]!.AsArray();
        double X(int i) => p[i]![0]!.GetValue<double>();
        double Y(int i) => p[i]![1]!.GetValue<double>();
        Assert.Equal(X(1) - X(0), Y(1) - Y(0), 0.01);
    });

    [Fact]
    public Task AMeasuresValueIsDraggedFromItsPlaceAndKeepsWhereItLanded() => WithDrawing(1, async doc =>
    {
        // The label is pressed at its centre and moved 40 pixels right and down. The move and
        // release go to the marks layer, and the kept offset's x must be positive.
        await doc.Run(Js.Statement("setTool", "measureLength") + "drag([0.2, 0.5], [0.5, 0.5]);" + """
            const label = document.querySelector('#marks text[data-label]'), box = label.getBoundingClientRect();
            const init = (dx, buttons) => ({ clientX: box.left + box.width / 2 + dx, clientY: box.top + box.height / 2 + dx, pointerId: 1, button: 0, buttons, bubbles: true });
            label.dispatchEvent(new PointerEvent('pointerdown', init(0, 1)));
            document.getElementById('marks').dispatchEvent(new PointerEvent('pointermove', init(40, 1)));
            document.getElementById('marks').dispatchEvent(new PointerEvent('pointerup', init(40, 0)));
            0
            """);
        var m = Assert.Single((await doc.ModelAsync()).Markups);
        Assert.True(MeasureLabels.Moved(m));
        Assert.True(Markup.Style(m)["labelOffset"]![0]!.GetValue<double>() > 0);

        // A right-click on it, away from its line, offers the value back; Reset Label Position puts it back.
        await doc.Run("""
            (() => {
              const label = document.querySelector('#marks text[data-label]'), box = label.getBoundingClientRect();
              label.dispatchEvent(new MouseEvent('contextmenu',
                { clientX: box.left + box.width / 2, clientY: box.top + box.height / 2, button: 2, bubbles: true, cancelable: true }));
            })(); 0
            """);
        Assert.Equal(new LabelContext(1, 1), PageMessage.Context(await doc.WaitForAsync("context")).Label);
        // The reset-label edit op runs its own script, as the menu would.
        await doc.Run(EditOps.Find("reset-label")!.Script + "; 0");
        Assert.False(MeasureLabels.Moved(Assert.Single((await doc.ModelAsync()).Markups)));
    });

    [Fact]
    public Task AVolumeTakesTheDefaultDepthAndMeasuresSurviveSaveAndReopen() => WithDrawing(1, async doc =>
    {
        // The default depth and the eighth scale are set before drawing, so the volume takes 6 in
        // and gives cubic feet.
        await doc.Run($"window.allelin.setDefaultDepth(6, 'in'); " + Js.Statement("setScale", 0, Eighth.ToJson()) + " 0");
        await doc.Run(Js.Statement("setTool", "measureVolume") + "drag([0.3, 0.3], [0.6, 0.6]); 0");
        var before = await doc.ModelAsync();
        var volume = Assert.Single(before.Markups);
        Assert.Equal((6, "in"), (Markup.Depth(volume), Markup.DepthUnit(volume)));
        Assert.EndsWith(" cu ft", Markup.Contents(volume));

        await doc.Run("window.allelin.save(); 0");
        // saveFailed is awaited as well, so a failed save ends the wait and fails the type check.
        Assert.Equal("saved", PageMessage.Type(await doc.WaitForAsync("saved", "saveFailed")));
        await Drain(doc);
        await doc.OpenAsync(doc.Url);
        var after = await doc.ModelAsync();
        // After reopening, both the sheet's scale and the volume's text come back unchanged.
        Assert.Equal(Eighth.Name, after.ScaleFor(0).Name);
        Assert.Equal(Markup.Contents(volume), Markup.Contents(Assert.Single(after.Markups)));
    });

    [Fact]
    public Task APictureTakesTheSheetsScaleFromTwoPointsAndTheirDistance() => WithDrawing(1, async doc =>
    {
        var at = DateTimeOffset.UtcNow;
        // A placed picture 612 - 122.4 = 489.6 units wide, which Scalable accepts.
        var photo = new JsonObject
        {
            ["id"] = "p1", ["type"] = "placed", ["page"] = 0, ["created"] = Markup.Iso(at), ["modified"] = Markup.Iso(at),
            ["style"] = new JsonObject(), ["geometry"] = new JsonObject { ["rect"] = new JsonArray(122.4, 79.2, 612, 396) },
        };
        Assert.True(PictureScale.Scalable([photo]));
        // The picture-scale call for p1 starts a calibrate, and the drag draws its reference line.
        await doc.Run(Js.Statement("applyEdits", new JsonArray(Markup.Put(photo, at))) + Js.Statement("setScale", 0, Eighth.ToJson())
            + Js.Statement(PictureScale.Function, "p1") + "drag([0.1, 0.8], [0.3, 0.8]); 0");
        var request = PageMessage.Calibrate(await doc.WaitForAsync("calibrate"));
        await doc.Run(ScaleScopes.CalibrateFrom(request.PageIndex, request.Points, 30, "ft", ScaleScope.Sheet) + " 0");
        var rect = Assert.Single((await doc.ModelAsync()).Markups)["geometry"]!["rect"]!.AsArray().Select(n => n!.GetValue<double>()).ToArray();
        // The picture's width is rescaled by 30 ft times 9 over the drawn length. For example, a
        // 216-unit line gives 489.6 × 270 / 216 = 612.
        Assert.Equal((612 - 122.4) * 30 * 9 / request.PointsLength, rect[2] - rect[0], 0.01);
        Assert.True((await doc.ModelAsync()).UsesDefaultScale(0) == false);
    });

    private static double Span(JsonObject m)
    {
        // The straight-line distance between the first two points.
        var p = m["geometry"]!["points"]!.AsArray();
        return Math.Sqrt(Math.Pow(p[1]![0]!.GetValue<double>() - p[0]![0]!.GetValue<double>(), 2) + Math.Pow(p[1]![1]!.GetValue<double>() - p[0]![1]!.GetValue<double>(), 2));
    }

    /// <summary>Passes over the messages the page has posted so far.</summary>
    private static async Task Drain(ViewerDoc doc)
    {
        // The drained message goes through the same handler as the page's messages, so waiting for
        // it passes those posted before it.
        await doc.Run("window.webkit.messageHandlers.allelin.postMessage({ type: 'drained' }); 0");
        await doc.WaitForAsync("drained");
    }

    /// <summary>The page with a drawing of these many sheets open and the pointer helpers in it.</summary>
    private static Task WithDrawing(int sheets, Func<ViewerDoc, Task> body) => ViewerDoc.With(TestPdf.Drawing(sheets), async doc =>
    {
        // The pointer helpers load before the body so its scripts can call drag, at and enter.
        await doc.Run(ViewerDoc.Pointer);
        await body(doc);
    });
}
