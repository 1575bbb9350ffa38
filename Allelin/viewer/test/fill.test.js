import { test } from "node:test";
import assert from "node:assert/strict";
import { clampGap, cutoutProblem, fillRegion, outline, simplify } from "../src/fill.js";
import { lineBoxes } from "../src/sheettext.js";

/** A 40 × 30 sheet with a room's walls from (5, 5) to (25, 20), a door `door` pixels wide in
 *  its right wall. */
function room(door) {
  const w = 40, h = 30, ink = new Uint8Array(w * h);
  for (let x = 5; x <= 25; x++) { ink[5 * w + x] = 1; ink[20 * w + x] = 1; }
  for (let y = 5; y <= 20; y++) { ink[y * w + 5] = 1; if (y < 10 || y >= 10 + door) ink[y * w + 25] = 1; }
  return { w, h, ink };
}

test("the fill gap is kept to 0–12 pt in half points, 4 for no number", () => {
  assert.deepEqual([clampGap(4.25), clampGap(20), clampGap(-1), clampGap("x"), clampGap(2.74)], [4.5, 12, 0, 4, 2.5]);
});

test("a click fills a closed room out to its walls, a door within the gap closed, else it is open or on a line", () => {
  const closed = room(0);
  const { region } = fillRegion(closed.ink, closed.w, closed.h, [10, 10], 0);
  assert.equal(region.reduce((n, v) => n + v, 0), 19 * 14);
  assert.deepEqual(simplify(outline(region, closed.w, closed.h), 0.5), [[6, 6], [25, 6], [25, 20], [6, 20]]);

  const door = room(3);
  assert.equal(fillRegion(door.ink, door.w, door.h, [10, 10], 2).reason, "open");
  const bridged = fillRegion(door.ink, door.w, door.h, [10, 10], 4).region;
  assert.equal(bridged[12 * door.w + 24], 1);
  assert.equal(bridged[12 * door.w + 27], 0);
  assert.equal(fillRegion(door.ink, door.w, door.h, [5, 10], 0).reason, "line");
});

test("a cut-out must be big enough, inside the area and clear of the others", () => {
  const area = [[0, 0], [100, 0], [100, 100], [0, 100]];
  const cut = [[10, 10], [30, 10], [30, 30], [10, 30]];
  assert.equal(cutoutProblem(area, [], cut), "");
  assert.equal(cutoutProblem(area, [], [[10, 10], [10.5, 10], [10.5, 10.5]]), "small");
  assert.equal(cutoutProblem(area, [], [[90, 90], [120, 90], [120, 95]]), "outside");
  assert.equal(cutoutProblem(area, [cut], [[20, 20], [50, 20], [50, 50]]), "overlap");
  assert.equal(cutoutProblem(area, [cut], [[5, 5], [40, 5], [40, 40], [5, 40]]), "overlap");
  assert.equal(cutoutProblem(area, [cut], [[50, 50], [60, 50], [60, 60]]), "");
});

test("selected text's boxes join into one a line, slivers left out", () => {
  const box = (left, top, right, bottom) => ({ left, top, right, bottom });
  assert.deepEqual(lineBoxes([box(10, 10, 40, 20), box(41, 11, 80, 21), box(10, 30, 50, 40), box(90, 10, 90.2, 20)]),
    [box(10, 10, 80, 21), box(10, 30, 50, 40)]);
});
