import { test } from "node:test";
import assert from "node:assert/strict";
import { DEFAULT_SCALE, LIBRARY, NOT_A_PACK, artFrom, flatten, handed, packText, placed, ptPerMm, readPack, realSize, remember, sheetScale } from "../src/stencils.js";
import { bounds, rotate, scale, translate } from "../src/geometry.js";

const metric = { name: "1:100", paper: 1, paperUnit: "mm", world: 100, worldUnit: "mm" };
const near = (a, b, tol = 1e-6) => assert.ok(Math.abs(a - b) <= tol, `${a} is not ${b}`);
const door = LIBRARY.find((e) => e.name === "Single Door").preset;

test("path data becomes polylines: relative moves, closing, curves and arcs that keep to their circle", () => {
  assert.deepEqual(flatten("M10 10 h5 v5 z m1 1 L3 4"), [[[10, 10], [15, 10], [15, 15], [10, 10]], [[11, 11], [3, 4]]]);
  const [, swing] = flatten(door.art);
  assert.deepEqual(swing.at(-1), [900, 900]);
  for (const [x, y] of swing) near(Math.hypot(x, y - 900), 900, 1e-6);
  const curve = flatten("M0 0 C0 10 10 10 10 0")[0];
  assert.deepEqual(curve.at(-1), [10, 0]);
  assert.ok(curve.every(([, y]) => y >= 0 && y <= 7.5));
  assert.deepEqual(flatten("M 5 5 Q x"), []);
});

test("a stencil is placed at its real size by the sheet's scale, about its middle, turned and flipped", () => {
  assert.equal(sheetScale({ scales: [] }), DEFAULT_SCALE);
  assert.equal(sheetScale({ scales: [metric] }), metric);
  const k = ptPerMm(metric);
  near(k, 72 / 25.4 / 100);
  const box = (paths) => bounds({ geometry: { paths } });
  near(box(placed(door, [100, 100], { k }))[2] - box(placed(door, [100, 100], { k }))[0], 900 * k);
  const turned = box(placed(LIBRARY.find((e) => e.name === "Sliding Door").preset, [100, 100], { k, turn: 90 }));
  near(turned[2] - turned[0], 120 * k);
  near(turned[3] - turned[1], 1800 * k);
  // The hinge is at the art's bottom left; flipped, at the right; turned clockwise, at the top left.
  const hinge = (options) => placed(door, [0, 0], { k, ...options })[0][0];
  assert.ok(hinge({})[0] < 0 && hinge({ flip: true })[0] > 0 && hinge({ turn: 90 })[1] > 0);
  assert.equal(realSize([900, 2100], metric), "900 × 2100 mm");
  assert.equal(realSize([914.4, 304.8], DEFAULT_SCALE), "3 × 1 ft");
});

test("hand-drawn and back, wherever the stencil was moved, turned or sized since", () => {
  const k = ptPerMm(metric), clean = placed(door, [50, 60], { k });
  const moved = { stencil: { ...door, hand: false }, geometry: translate(rotate(scale({ paths: clean }, 2, 1.5, 50, 60), 30, 50, 60), 7, -3) };
  const drawn = handed(moved, true);
  assert.ok(drawn.flat().some((p, i) => Math.hypot(p[0] - moved.geometry.paths.flat()[i][0], p[1] - moved.geometry.paths.flat()[i][1]) > 0.01));
  const back = handed({ ...moved, stencil: { ...door, hand: true }, geometry: { paths: drawn } }, false);
  back.flat().forEach((p, i) => { near(p[0], moved.geometry.paths.flat()[i][0], 1e-6); near(p[1], moved.geometry.paths.flat()[i][1], 1e-6); });
  assert.equal(handed({ ...moved, geometry: { paths: [[[0, 0], [1, 1]]] } }, true), null);
  const line = { stencil: { art: "M0 0 H100", size: [100, 1], hand: false }, geometry: { paths: [[[0, 0], [0, 50]]] } };
  assert.equal(handed(line, false), null);
});

test("a selection becomes art in millimetres, y down, from its corner; text and pictures give none", () => {
  const k = ptPerMm(metric);
  const made = artFrom([
    { type: "rect", geometry: { rect: [100, 100, 100 + 10 * k, 100 + 5 * k] } },
    { type: "polygon", geometry: { points: [[100, 100], [100 + 10 * k, 100 + 5 * k], [100, 100 + 5 * k]] } },
    { type: "text", geometry: { rect: [0, 0, 500, 500] } },
  ], k);
  assert.deepEqual(made.size, [10, 5]);
  const [rect, triangle] = flatten(made.art);
  assert.deepEqual(rect[0], [0, 5]);
  assert.deepEqual(triangle, [[0, 5], [10, 0], [0, 0], [0, 5]]);
  assert.equal(artFrom([{ type: "text", geometry: { rect: [0, 0, 1, 1] } }, { type: "stamp", geometry: { rect: [0, 0, 1, 1] } }], k), null);
});

test("a pack reads back what export writes; a file without stencils is no pack", () => {
  const entries = [{ type: "stencil", name: "Post", preset: { art: "M0 0 H10 V10 Z", size: [10, 10] } }];
  assert.deepEqual(readPack(packText("Site", [...entries, { type: "rect", name: "Box" }])), { name: "Site", entries });
  assert.deepEqual(readPack(JSON.stringify(entries)), { name: "Stencil Pack", entries });
  assert.equal(readPack("{ not json").error, NOT_A_PACK);
  assert.equal(readPack(JSON.stringify({ format: "allelin-tools", name: "Empty", tools: [{ type: "stencil", preset: { art: "", size: [1, 1] } }] })).error, NOT_A_PACK);
  assert.deepEqual(remember(["a", "b", "c", "d", "e", "f", "g", "h"], "c"), ["c", "a", "b", "d", "e", "f", "g", "h"]);
  assert.deepEqual(remember(["a", "b", "c", "d", "e", "f", "g", "h"], "z").at(-1), "g");
});
