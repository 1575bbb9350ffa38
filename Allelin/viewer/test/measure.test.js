import { test } from "node:test";
import assert from "node:assert/strict";
import { DEFAULT_SCALE, calibrate, custom, forUnit, labelPoint, lengthText, measureOf, parseLength, perPoint, readScale, sameSize, totalsOf, trueLength } from "../src/measure.js";
import { constrain, niceStep } from "../src/ruler.js";
import { geometryFor } from "../src/tools.js";
import { markupSvg } from "../src/overlay.js";

const quarter = DEFAULT_SCALE;                                   // 1/4" = 1'-0": 18 points a foot
const metric = custom(1, "mm", 100, "mm", 2);                    // 1:100
const measure = (type, points, extra = {}) => ({ type, page: 0, geometry: { points }, style: {}, ...extra });

test("lengths are written in the scale's units as the program reads them back", () => {
  assert.equal(perPoint(quarter) * 18, 1);
  assert.equal(lengthText(12.5, quarter), "12'-6\"");
  assert.equal(lengthText(12 + 6.5 / 12, quarter), "12'-6 1/2\"");
  assert.equal(lengthText(0.99999, quarter), "1'-0\"", "rounded to a sixteenth, an inch carries into a foot");
  assert.equal(lengthText(3 / 16, { ...quarter, worldUnit: "in" }), "3/16\"");
  assert.equal(lengthText(6.5, { ...quarter, worldUnit: "in", precision: 0 }), "7\"", "no precision: whole inches");
  assert.equal(lengthText(3.14159, custom(1, "mm", 100, "m", 3)), "3.142 m");
  assert.equal(lengthText(3.14159, custom(1, "mm", 100, "m", 16)), "3.14 m", "a fraction's precision on a metric scale: two decimals");
  assert.equal(custom(0.25, "in", 10, "ft", 16).name, "0.25 in = 10 ft");
  assert.equal(readScale({ paper: 0, world: 1 }), null);
});

test("each measuring tool measures its points in the scale", () => {
  const { kind, value, unit, text } = measureOf(measure("measurePolylength", [[0, 0], [180, 0], [180, 90]]), quarter);
  assert.deepEqual({ kind, value, unit, text }, { kind: "length", value: 15, unit: "ft", text: "15'-0\"" });
  const arc = measureOf(measure("measureLength", [[0, 0], [36, 0]], { geometry: { points: [[0, 0], [36, 0]], bulges: [1] } }), quarter);
  assert.ok(Math.abs(arc.value - Math.PI) < 1e-9, "a bulge of 1 is a half circle");
  const room = [[0, 0], [180, 0], [180, 90], [0, 90]];                // 10 ft by 5 ft
  const hole = [[18, 18], [36, 18], [36, 36], [18, 36]];              // 1 ft square
  assert.equal(measureOf(measure("measurePerimeter", room), quarter).text, "30'-0\"");
  assert.equal(measureOf(measure("measureArea", room, { geometry: { points: room, holes: [hole] } }), quarter).text, "49.00 sq ft");
  assert.deepEqual(measureOf(measure("measureVolume", room, { depth: 6, depthUnit: "in" }), quarter), { kind: "volume", value: 25, unit: "cu ft", text: "25.00 cu ft" });
  assert.equal(measureOf(measure("measureArea", [[0, 0], [1000, 0], [1000, 1000]]), custom(1, "mm", 1, "m", 2)).text.endsWith(" m²"), true);
  assert.equal(measureOf(measure("measureCount", [[1, 1], [2, 2], [3, 3]]), quarter).text, "3");
  assert.equal(measureOf(measure("measureAngle", [[10, 0], [0, 0], [10, 10]]), quarter).text, "45°");
  assert.equal(measureOf(measure("measureRadius", [[0, 0], [36, 0]]), quarter).text, "R 2'-0\"");
  assert.equal(measureOf(measure("measureRadius", [[36, 0], [0, 36], [-36, 0]], { style: { diameter: true } }), quarter).text, "Ø 4'-0\"", "three points on the arc");
  assert.equal(measureOf(measure("measureArea", [[0, 0], [1, 1]]), quarter), null, "too few points");
  assert.equal(measureOf(measure("polygon", room), quarter), null, "not a measure");
  assert.equal(measureOf(measure("measureLength", [[0, 0], [1000, 0]]), metric).text, "35277.78 mm");
});

test("a run measures up its slope: a ratio, a grade, an angle or a rise, for the run or each segment", () => {
  assert.deepEqual(parseLength("12'-6 1/2\"", "m"), { value: 12 + 6.5 / 12, unit: "ft" });
  assert.deepEqual(parseLength("1.2 m", "ft"), { value: 1.2, unit: "m" });
  assert.deepEqual(parseLength("6\"", "ft"), { value: 6, unit: "in" });
  assert.equal(parseLength("steep", "ft"), null);
  assert.equal(trueLength("3:4", 4, quarter), 5);
  assert.equal(trueLength("75 %", 4, quarter), 5);
  assert.ok(Math.abs(trueLength("45°", 1, quarter) - Math.SQRT2) < 1e-12);
  assert.equal(trueLength("3'", 4, quarter), 5, "a rise in feet");
  assert.equal(trueLength("36\"", 2, quarter, 4), 2.5, "a run's rise shared along it");
  assert.equal(trueLength("", 4, quarter), 4);
  const ramp = measureOf(measure("measurePolylength", [[0, 0], [72, 0], [144, 0]], { slope: "3'" }), quarter);   // two 4 ft segments
  assert.deepEqual([ramp.value, ramp.text, ramp.sloped], [Math.hypot(8, 3), "8'-0\" (3D 8'-6 1/2\")", true]);
  const stair = measureOf(measure("measurePolylength", [[0, 0], [72, 0], [144, 0]], { slopes: ["3:4", ""] }), quarter);
  assert.deepEqual(stair.segments, [{ plan: 4, length3d: 5 }, { plan: 4, length3d: 4 }]);
  assert.equal(measureOf(measure("measurePerimeter", [[0, 0], [72, 0], [72, 72]], {}), quarter).segments.length, 3);
});

test("calibration keeps the basis's paper side and sets its world side, as the program does", () => {
  const scale = calibrate(144, 20, "ft", quarter);               // two inches of paper read as 20 ft
  assert.deepEqual([scale.name, scale.world, scale.precision], ["0.25 in = 2.5 ft", 2.5, 16]);
  assert.equal(lengthText(measureOf(measure("measureLength", [[0, 0], [144, 0]]), scale).value, scale), "20'-0\"");
  const inMetres = forUnit("m", quarter);
  assert.equal(inMetres.name, "0.25 in = 0.3048 m");
  assert.equal(calibrate(72, 5, "m", inMetres).name, "0.25 in = 1.25 m");
});

test("totals sum each kind in its unit, sheets pair by paper size, values sit in their usual places", () => {
  const a = { kind: "length", value: 2, unit: "ft" }, b = { kind: "area", value: 3, unit: "sq ft" };
  assert.deepEqual(totalsOf([b, a, { ...a, value: 1.5 }, { kind: "angle", value: 90, unit: "°" }, { kind: "length", value: 1, unit: "m" }, null]),
    [{ kind: "length", value: 3.5, unit: "ft" }, { kind: "length", value: 1, unit: "m" }, b]);
  assert.deepEqual(sameSize([[612, 792], [792, 612.5], [1224, 792], undefined, [611.5, 792]], 0), [0, 1, 4]);
  assert.deepEqual(labelPoint(measure("measurePolylength", [[0, 0], [10, 0], [10, 30]])), [10, 10], "halfway along the run");
  assert.deepEqual(labelPoint(measure("measureArea", [[0, 0], [30, 0], [30, 30], [0, 30]], { style: { labelOffset: [5, -5] } })), [20, 10]);
  assert.deepEqual(labelPoint(measure("measureLength", [[0, 0], [10, 0]], { style: { dimension: true, dimOffset: 12 } })), [5, 12], "over a dimension's line");
  assert.deepEqual(labelPoint(measure("measureAngle", [[10, 0], [3, 4], [10, 10]])), [3, 4]);
});

test("the measuring tools' gestures and looks: a one-point count, an angle's three points, a dimension's lines", () => {
  assert.deepEqual(geometryFor("measureCount", [[5, 5], [5, 5]]), { points: [[5, 5]] });
  assert.equal(geometryFor("measureAngle", [[0, 0], [5, 5]]), null);
  assert.equal(geometryFor("measureArea", [[0, 0], [5, 5]]), null);
  assert.equal(geometryFor("measureRadius", [[0, 0], [5, 5]], { radiusPick: "threePoint" }), null);
  const view = { transform: [1, 0, 0, -1, 0, 100], scale: 1 };
  const svg = markupSvg({ ...measure("measureLength", [[0, 0], [36, 0]], { style: { dimension: true, dimOffset: 10 } }), id: "m1", contents: "2'-0\"" }, view);
  assert.match(svg, /<text[^>]*x="18" y="90"[^>]*>2'-0&quot;<\/text>/);
  assert.match(svg, /M0 0L0 13M36 0L36 13/, "extension lines past the dimension line");
  assert.deepEqual(niceStep(37), 50);
  assert.deepEqual(constrain([10, 9], [0, 0], 0).map(Math.round), [10, 10], "held at 45° to the ruler");
  assert.deepEqual(constrain([2, 10], [0, 0], Math.PI / 2).map(Math.round), [0, 10], "parallel to a turned ruler");
});
