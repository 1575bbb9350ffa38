import { test } from "node:test";
import assert from "node:assert/strict";
import { Model } from "../src/marks.js";
import { aligned, distributed, flipped, homography, locked, matched, stacked, turned, warped } from "../src/arrange.js";

const rect = (id, r, extra = {}) => ({ id, type: "rect", page: 0, group: "", locked: false, style: {}, geometry: { rect: r }, ...extra });
const line = (id, points, extra = {}) => ({ id, type: "line", page: 0, group: "", style: {}, geometry: { points }, ...extra });
const none = () => false;
const close = (a, b) => assert.ok(a.every((v, i) => Math.abs(v - b[i]) < 1e-9), `${a} ≠ ${b}`);

test("arrange: front and back keep the chosen markups' order; forward and backward pass the next markup of their own sheet", () => {
  const ms = [rect("a", [0, 0, 1, 1]), rect("b", [0, 0, 1, 1], { page: 1 }), rect("c", [0, 0, 1, 1]), rect("d", [0, 0, 1, 1])];
  assert.deepEqual(stacked(ms, ["c", "a"], "front"), ["b", "d", "a", "c"]);
  assert.deepEqual(stacked(ms, ["d", "b"], "back"), ["b", "d", "a", "c"]);
  // "a" steps over "b" (another sheet) to pass "c"; "c" and "d" both chosen: "d" is on top already.
  assert.deepEqual(stacked(ms, ["a"], "forward"), ["b", "c", "a", "d"]);
  assert.deepEqual(stacked(ms, ["c", "d"], "forward"), ["a", "b", "c", "d"]);
  assert.deepEqual(stacked(ms, ["d"], "backward"), ["a", "b", "d", "c"]);
});

test("align moves each unit (a group together) to the edge of the box round them all; a locked unit stays", () => {
  const ms = [rect("a", [0, 0, 10, 10]), rect("b", [20, 5, 30, 25], { group: "g" }), rect("c", [40, 0, 50, 5], { group: "g" }),
    rect("d", [60, 30, 70, 40], { locked: true })];
  const isLocked = (m) => m.locked;
  assert.deepEqual([...aligned(ms, "left", isLocked)], [["b", [-20, 0]], ["c", [-20, 0]]]);
  assert.deepEqual(aligned(ms, "top", isLocked).get("a"), [0, 30]);
  assert.deepEqual(aligned(ms, "top", isLocked).get("c"), [0, 15]);
  assert.deepEqual(aligned(ms, "middle", isLocked).get("a"), [0, 15]);
  assert.equal(aligned(ms, "left", isLocked).has("d"), false);
});

test("distribute leaves equal space between three or more units, the first and last staying; fewer do nothing", () => {
  const ms = [rect("a", [0, 0, 10, 10]), rect("b", [12, 0, 32, 10]), rect("c", [90, 0, 100, 10])];
  assert.deepEqual([...distributed(ms, "horizontal", none)], [["b", [28, 0]]]);
  const tall = [rect("a", [0, 90, 10, 100]), rect("b", [0, 80, 10, 85]), rect("c", [0, 0, 10, 10])];
  // Top down: 100…90, then a 5-high box, then 10…0: gaps of (100 - 25) / 2 = 37.5.
  assert.deepEqual([...distributed(tall, "vertical", none)], [["b", [0, -32.5]]]);
  assert.equal(distributed(ms.slice(0, 2), "horizontal", none).size, 0);
});

test("match size scales the others to the first about their top left; a side of no length and a locked markup stay", () => {
  const ms = [rect("a", [0, 0, 40, 20]), rect("b", [100, 100, 110, 110]), line("c", [[0, 50], [20, 50]]), rect("d", [0, 0, 1, 1], { locked: true })];
  const out = matched(ms, "size", (m) => m.locked);
  assert.deepEqual(out.get("b"), { rect: [100, 90, 140, 110] });
  assert.deepEqual(out.get("c"), { points: [[0, 50], [40, 50]] });
  assert.equal(out.has("d"), false);
  assert.deepEqual(matched(ms, "height", none).get("b"), { rect: [100, 90, 110, 110] });
});

test("rotate turns points clockwise as shown; a box keeps its size, its middle goes round and its own turn adds up", () => {
  close(turned(line("l", [[10, 0], [20, 0]]), 90, 0, 0).geometry.points.flat(), [0, -10, 0, -20]);
  const box = turned(rect("r", [0, 0, 40, 20], { style: { rotation: 60 } }), 90, 0, 0);
  close(box.geometry.rect, [-10, -30, 30, -10]);
  assert.equal(box.style.rotation, 330);
  const flip = flipped(rect("r", [0, 0, 10, 10], { style: { rotation: 30 } }), "horizontal", 20, 0);
  assert.deepEqual([flip.geometry.rect, flip.style.rotation], [[30, 0, 40, 10], 330]);
  assert.deepEqual(flipped(line("l", [[0, 1], [0, 5]]), "vertical", 0, 0).geometry.points, [[0, -1], [0, -5]]);
});

test("warp maps the strokes' box to a perspective toward the vanishing point, and says why when it can't", () => {
  const map = homography([[0, 0], [1, 0], [1, 1], [0, 1]], [[0, 0], [2, 0], [3, 3], [0, 1]]);
  close(map([1, 1]), [3, 3]);
  const ms = [line("a", [[0, 0], [100, 0]]), line("b", [[0, 100], [100, 100]]), rect("r", [0, 0, 5, 5])];
  const done = warped(ms, [50, 200], none);
  assert.equal(done.ok, true);
  // The far edge halves toward the point (its lines from the near corners meet y = 100 halfway).
  close(done.geometries.get("b").points.flat(), [25, 100, 75, 100]);
  close(done.geometries.get("a").points.flat(), [0, 0, 100, 0]);
  assert.equal(done.geometries.has("r"), false);
  // Beside the box: its right edge shrinks toward the point.
  close(warped(ms, [200, 50], none).geometries.get("a").points.flat(), [0, 0, 100, 25]);
  assert.deepEqual([warped([ms[2]], [0, 0], none).reason, warped(ms, null, none).ok, warped(ms, [50, 50], none).reason],
    ["select pen strokes or lines first", false, "the vanishing point must lie outside the selection"]);
});

test("a markup is locked by itself or by its locked layer", () => {
  const model = new Model();
  model.layers = [{ id: "L1", name: "Notes", visible: true, locked: true }];
  assert.deepEqual([rect("a", [0, 0, 1, 1], { layer: "Notes" }), rect("b", [0, 0, 1, 1], { locked: true }), rect("c", [0, 0, 1, 1])]
    .map((m) => locked(model, m)), [true, true, false]);
});
