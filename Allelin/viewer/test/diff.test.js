import { test } from "node:test";
import assert from "node:assert/strict";
import * as diff from "../src/diff.js";

const W = 120, H = 80;

/** A white RGBA picture with black boxes [x0, y0, x1, y1] (the end past the last pixel). */
function picture(...boxes) {
  const rgba = new Uint8ClampedArray(W * H * 4).fill(255);
  for (const [x0, y0, x1, y1] of boxes) {
    for (let y = y0; y < y1; y++) for (let x = x0; x < x1; x++) rgba.fill(0, (y * W + x) * 4, (y * W + x) * 4 + 3);
  }
  return rgba;
}

const found = (mine, theirs, level, options) => {
  const ink = (p) => diff.inkOf(p, W, H, level.ink);
  return diff.regions(diff.changes(ink(mine), ink(theirs), W, H, level.tolerance), W, H, { gap: 8, noise: level.noise, ...options });
};

test("changes are what one drawing has and the other lacks, gathered into regions", () => {
  const wall = [10, 10, 12, 70], moved = [40, 10, 42, 70], note = [80, 50, 100, 56], speck = [110, 5, 112, 7];
  const { medium, low } = diff.SENSITIVITY;
  // The wall moved (a region of each drawing's linework, too far apart to be one), a note added.
  const regions = found(picture(wall), picture(moved, note), medium);
  assert.deepEqual(regions.map((r) => r.box), [[10, 10, 12, 70], [40, 10, 42, 70], [80, 50, 100, 56]]);
  assert.deepEqual(regions.map((r) => diff.kindOf(r, false)), ["removed", "added", "added"]);
  assert.deepEqual(regions.map((r) => diff.kindOf(r, true)), ["added", "removed", "removed"]);
  // Moved by a pixel is within the tolerance; a wall moved by a little is one changed region.
  assert.deepEqual(found(picture(wall), picture([11, 10, 13, 70]), medium), []);
  const near = found(picture(wall), picture([16, 10, 18, 70]), medium);
  assert.deepEqual([near.length, diff.kindOf(near[0], true), near[0].box], [1, "changed", [10, 10, 18, 70]]);
  // A speck is below the low sensitivity's noise; the smallest size drops the short note.
  assert.deepEqual(found(picture(), picture(speck), low), []);
  assert.equal(found(picture(), picture(speck), medium).length, 1);
  assert.deepEqual(found(picture(wall), picture(moved, note), medium, { minSize: 30 }).map((r) => r.box), [[10, 10, 12, 70], [40, 10, 42, 70]]);
  // Regions whose boxes overlap are one.
  assert.equal(found(picture(), picture([10, 10, 60, 12], [58, 10, 60, 40], [30, 30, 60, 32], [30, 20, 32, 32]), medium).length, 1);
});

test("which sheets are compared: the shown one, page by page, or by number", () => {
  const mine = ["A-101", "A-102", "", "A-104"], theirs = ["A-102", "a-101", "X-1"];
  assert.deepEqual(diff.pairSheets("current", 0, mine, theirs), [[0, 1]]);
  assert.deepEqual(diff.pairSheets("current", 2, mine, theirs), [[2, 2]]);
  assert.deepEqual(diff.pairSheets("current", 3, mine, theirs), [[3, 0]]);
  assert.deepEqual(diff.pairSheets("all", 0, mine, theirs), [[0, 0], [1, 1], [2, 2]]);
  assert.deepEqual(diff.pairSheets("matching", 0, mine, theirs), [[0, 1], [1, 0]]);
  assert.deepEqual(diff.pairSheets("current", 0, mine, []), []);
});

test("the compare view: shared linework dark, this document's red, the other's blue", () => {
  const px = (...v) => new Uint8ClampedArray(v);
  const out = diff.blend(px(0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255, 255), px(0, 0, 0, 255, 255, 255, 255, 255, 0, 0, 0, 255));
  assert.deepEqual([...out], [30, 30, 30, 255, 255, 0, 0, 255, 0, 80, 255, 255]);
});

test("the report counts each kind of change and the sheets", () => {
  assert.equal(diff.report([]), "No changes found.");
  assert.equal(diff.report([{ page: 0, kind: "added" }, { page: 0, kind: "added" }, { page: 2, kind: "changed" }]),
    "3 changes on 2 sheets: 2 added, 1 changed.");
});

test("overlaid sheets are laid by their drawings' extents or by points picked on each", () => {
  const mask = new Uint8Array(W * H);
  mask[5 * W + 7] = mask[20 * W + 30] = 1;
  assert.deepEqual(diff.extentOf(mask, W, H), [7, 5, 31, 21]);
  assert.equal(diff.extentOf(new Uint8Array(W * H), W, H), null);
  // Half the size, moved: scaled up and centre on centre.
  assert.deepEqual(diff.extentMatrix([10, 10, 60, 35], [0, 0, 100, 50]), [2, 0, 0, 2, -20, -20]);
  assert.deepEqual(diff.extentMatrix(null, [0, 0, 100, 50]), [1, 0, 0, 1, 0, 0]);
  // Turned a quarter, scaled twice and moved: found again from three points.
  const from = [[0, 0], [10, 0], [0, 5]], to = from.map(([x, y]) => [100 - 2 * y, 50 + 2 * x]);
  assert.deepEqual(diff.fitPoints(from, to).map((n) => Math.round(n * 1e6) / 1e6), [0, 2, -2, 0, 100, 50]);
  assert.deepEqual(diff.fitPoints([[1, 1]], [[5, 5]]), [1, 0, 0, 1, 0, 0]);
});
