import { test } from "node:test";
import assert from "node:assert/strict";
import { clip, defaults, directions, keep, lines, moved } from "../src/guides.js";

const sheet = [0, 0, 1224, 792];
const near = (a, b) => assert.ok(Math.abs(a - b) < 1e-9, `${a} is not ${b}`);

test("a stroke keeps to the guide's direction nearest the pointer: a vanishing point, the upright, a grid's angle", () => {
  const two = defaults("2pt", sheet);
  const from = [600, 200], [vp] = two.points;
  const kept = keep(from, [200, 300], directions("2pt", two, from));
  near((kept[1] - from[1]) / (kept[0] - from[0]), (vp[1] - from[1]) / (vp[0] - from[0]));
  assert.deepEqual(keep(from, [610, 500], directions("2pt", two, from)).map(Math.round), [600, 500]);
  const iso = keep([0, 0], [100, 50], directions("iso", defaults("iso", sheet), [0, 0]));
  near(iso[1] / iso[0], Math.tan(Math.PI / 6));
  assert.equal(directions("1pt", defaults("1pt", sheet), from).length, 3);
});

test("guide lines lie in the box: rays go forward only, lines both ways, nothing outside", () => {
  assert.deepEqual(clip([10, 10], [1, 0], [0, 0, 100, 100], true), [[10, 10], [100, 10]]);
  assert.deepEqual(clip([10, 10], [1, 0], [0, 0, 100, 100], false), [[0, 10], [100, 10]]);
  assert.equal(clip([10, 200], [1, 0], [0, 0, 100, 100], false), null);
  assert.equal(clip([200, 10], [1, 0], [0, 0, 100, 100], true), null);
  for (const kind of ["1pt", "2pt", "3pt", "iso", "tri"]) {
    const all = lines(kind, defaults(kind, sheet), sheet);
    assert.ok(all.length > 20, kind);
    assert.ok(all.flat().every(([x, y]) => x >= -1e-9 && x <= 1224 + 1e-9 && y >= -1e-9 && y <= 792 + 1e-9), kind);
  }
});

test("a vanishing point on the horizon takes the horizon with it; the horizon moves alone; the third point and a grid move by themselves", () => {
  const three = defaults("3pt", sheet);
  assert.deepEqual(moved("3pt", three, 0, [50, 600]).points, [[50, 600], [three.points[1][0], 600], three.points[2]]);
  assert.deepEqual(moved("3pt", three, "horizon", [0, 300]).points, [[three.points[0][0], 300], [three.points[1][0], 300], three.points[2]]);
  assert.deepEqual(moved("3pt", three, 2, [1, 2]).points.slice(0, 2), three.points.slice(0, 2));
  assert.deepEqual(moved("tri", defaults("tri", sheet), 0, [5, 6]), { points: [[5, 6]], spacing: 36 });
});
