import { test } from "node:test";
import assert from "node:assert/strict";
import { DEFAULTS, along, corners, edges, onEdge, readPrefs, snap } from "../src/drafting.js";

const near = (p, q) => p.forEach((v, i) => assert.ok(Math.abs(v - q[i]) < 1e-9, `${p} is not ${q}`));

test("the set square's corners: its legs by its kind, turned about its right angle", () => {
  near(corners({ kind: "45", size: 100, angle: 0, at: [10, 10] }).flat(), [10, 10, 110, 10, 10, 110]);
  near(corners({ kind: "30", size: 300, angle: 90, at: [0, 0] }).flat(), [0, 0, 0, 300, -300 / Math.sqrt(3), 0]);
  assert.equal(snap(-7.4, 15), 0);
  assert.equal(snap(367, 0.5), 7);
});

test("a stroke that starts on an edge of a shown aid keeps to it; elsewhere, or with the aid hidden, it is free", () => {
  const prefs = { triangle: { kind: "45", size: 100, angle: 0, at: [0, 0] }, protractor: { radius: 100, base: 0, arm: 90, at: [500, 500] } };
  const shown = { triangle: true, protractor: true };
  const list = edges(prefs, shown);
  assert.equal(list.length, 5);
  const leg = onEdge([50, 3], list, 5);
  near(along([80, 40], leg), [80, 0]);
  near(along([510, 700], onEdge([502, 560], list, 5)), [500, 700]);
  assert.equal(onEdge([50, 30], list, 5), null);
  assert.equal(onEdge([150, 2], list, 5), null);
  assert.deepEqual(edges(prefs, { triangle: false, protractor: false }), []);
});

test("kept settings are read over the current ones: what doesn't fit is left as it was", () => {
  const read = readPrefs(JSON.stringify({ triangle: { kind: "30", size: -5, at: [1, 2] }, protractor: { arm: 30, radius: "big", at: [1] } }), DEFAULTS);
  assert.deepEqual(read, { triangle: { kind: "30", size: 216, angle: 0, at: [1, 2] }, protractor: { radius: 108, base: 0, arm: 30, at: null } });
  assert.deepEqual(readPrefs("not json", read), read);
  assert.deepEqual(DEFAULTS.triangle.at, null);
});
