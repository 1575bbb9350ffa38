import { test } from "node:test";
import assert from "node:assert/strict";
import { curved, finishStroke, pressureWidth } from "../src/pen.js";
import { lineAngle, markupSegments, metres, normalAngle, orthoPoint, parseLength, pathSegments, sheetPoints, snapPoint, stepOf } from "../src/steer.js";
import { allowedStyle } from "../src/standards.js";

const near = (a, b, tolerance = 1e-9) => a.every((v, i) => Math.abs(v - b[i]) <= tolerance);

test("pressure goes through the curve to the width: half pressure draws the style's width", () => {
  assert.equal(pressureWidth(4, 0.5, "linear"), 4);
  assert.equal(pressureWidth(4, 0, "linear"), 1);
  assert.equal(pressureWidth(4, 1, "firm"), 7);
  assert.ok(pressureWidth(4, 0.25, "soft") > pressureWidth(4, 0.25, "linear"));
  assert.ok(pressureWidth(4, 0.25, "firm") < pressureWidth(4, 0.25, "linear"));
  assert.equal(curved(3, "linear"), 1);
});

test("a finished stroke is straightened, taken for a shape, or has its ends nudged onto another's", () => {
  const wobbly = Array.from({ length: 20 }, (_, i) => [i * 5, i % 2 ? 0.5 : 0]);
  assert.deepEqual(finishStroke(wobbly, { straighten: true }, 1), { type: "line", points: [[0, 0], [95, 0.5]] });
  assert.equal(finishStroke(wobbly, { straighten: false }, 1).type, "pen");

  const box = [];
  for (let i = 0; i <= 40; i++) box.push([i * 2.5, 0]);
  for (let i = 1; i <= 20; i++) box.push([100, i * 2.5]);
  for (let i = 1; i <= 40; i++) box.push([100 - i * 2.5, 50]);
  for (let i = 1; i <= 19; i++) box.push([0, 50 - i * 2.5]);
  assert.deepEqual(finishStroke(box, { shapes: true }, 1), { type: "rect", rect: [0, 0, 100, 50] });
  const ring = Array.from({ length: 60 }, (_, i) => [50 + 50 * Math.cos(i / 9.5), 25 + 25 * Math.sin(i / 9.5)]);
  assert.equal(finishStroke(ring, { shapes: true }, 1).type, "ellipse");

  const stroke = [[10, 10], [30, 40], [60, 40]];
  assert.deepEqual(finishStroke(stroke, { nudge: true, nudgeRadius: 8 }, 2, [[12, 11], [80, 80]]).points, [[12, 11], [30, 40], [60, 40]]);
  assert.deepEqual(finishStroke(stroke, { nudge: true, nudgeRadius: 8 }, 0.1, [[200, 200]]).points, stroke);
});

test("Ortho holds a point to the nearest step from the base angle, as the screen reads it", () => {
  assert.ok(near(orthoPoint([0, 0], [100, -10], 45, 0), [100, 0]));
  assert.ok(near(orthoPoint([0, 0], [60, -50], 45, 0), [55, -55]));
  assert.ok(near(orthoPoint([0, 0], [3, 100], 90, 0), [0, 100]));
  const turned = orthoPoint([0, 0], [100, -5], 90, 30);
  assert.ok(Math.abs(lineAngle([0, 0], turned) - 30) < 1e-9);
  assert.deepEqual([stepOf(20), stepOf(40), stepOf(100), normalAngle(-15), normalAngle(200)], [15, 45, 90, 165, 20]);
});

test("snap takes an end or a crossing first, then a middle, then the line, and nothing far off", () => {
  const segments = [[[0, 0], [100, 0]], [[50, -50], [50, 50]]];
  const all = { endpoints: true, midpoints: true, intersections: true };
  assert.deepEqual(snapPoint([98, 3], segments, all, 5), [100, 0]);
  assert.deepEqual(snapPoint([51, 2], segments, all, 5), [50, 0]);
  assert.deepEqual(snapPoint([51, 2], segments, { midpoints: true }, 5), [50, 0]);
  assert.deepEqual(snapPoint([20, 3], segments, all, 5), [20, 0]);
  assert.deepEqual(snapPoint([20, 30], segments, all, 5), [20, 30]);

  const lines = markupSegments([
    { type: "polygon", geometry: { points: [[0, 0], [10, 0], [10, 10]] } },
    { type: "rect", geometry: { rect: [0, 0, 5, 5] } },
    { type: "ellipse", geometry: { rect: [0, 0, 5, 5] } },
  ]);
  assert.equal(lines.length, 3 + 4);
});

test("the drawing's lines come from its paths through their transforms, clipping paths left out", () => {
  // pdf.js's OPS numbers (its module needs a canvas to load here).
  const OPS = { save: 10, restore: 11, transform: 12, stroke: 20, fill: 22, endPath: 28, paintFormXObjectBegin: 74, paintFormXObjectEnd: 75, constructPath: 91 };
  const path = (op, ...d) => [OPS.constructPath, [op, [Float32Array.from(d)], null]];
  const list = [
    [OPS.save], [OPS.transform, [2, 0, 0, 2, 10, 10]],
    path(OPS.stroke, 0, 0, 0, 1, 5, 0, 1, 5, 5, 4),
    path(OPS.endPath, 0, 0, 0, 1, 100, 100),
    [OPS.restore], [OPS.paintFormXObjectBegin, [[1, 0, 0, 1, 0, 100], null]],
    path(OPS.fill, 0, 1, 1, 2, 1, 1, 2, 2, 3, 3),
    [OPS.paintFormXObjectEnd], path(OPS.stroke, 0, 7, 7, 1, 8, 8),
  ];
  const segs = pathSegments({ fnArray: list.map((o) => o[0]), argsArray: list.map((o) => o[1]) }, OPS);
  assert.deepEqual(segs, [
    [[10, 10], [20, 10]], [[20, 10], [20, 20]], [[20, 20], [10, 10]],
    [[1, 101], [3, 103]], [[7, 7], [8, 8]],
  ]);
});

test("typed lengths read as the program reads them, then go on the sheet through its scale", () => {
  const cases = [["12.5", "ft", 12.5, "ft"], ["3 m", "ft", 3, "m"], ["6\"", "ft", 6, "in"], ["12'", "in", 12, "ft"],
    ["12'-6\"", "in", 12.5, "ft"], ["12' 6 1/2\"", "in", 12 + 6.5 / 12, "ft"], ["1/2", "in", 0.5, "in"], ["2 feet", "m", 2, "ft"],
    ["12’6”", "in", 12.5, "ft"]];
  for (const [text, unit, value, named] of cases) assert.deepEqual(parseLength(text, unit), { value, unit: named }, text);
  for (const text of ["", "abc", "3 furlongs", "1/0", "12'x"]) assert.equal(parseLength(text, "ft"), null, text);

  assert.equal(sheetPoints({ value: 2, unit: "in" }, null), 144);
  const quarter = { paper: 0.25, paperUnit: "in", world: 1, worldUnit: "ft" };
  assert.ok(Math.abs(sheetPoints({ value: 10, unit: "ft" }, quarter) - 180) < 1e-9);
  assert.ok(Math.abs(metres({ value: 10, unit: "ft" }) - 3.048) < 1e-9);
});

test("the standards leave a style change without the keys they lock for the type", () => {
  const locked = { rect: ["stroke", "width"] };
  assert.deepEqual(allowedStyle(locked, "rect", { stroke: "#f00", width: 3, opacity: 0.5 }), { opacity: 0.5 });
  assert.deepEqual(allowedStyle(locked, "line", { stroke: "#f00" }), { stroke: "#f00" });
  assert.deepEqual(allowedStyle(null, "rect", { width: 1 }), { width: 1 });
});
