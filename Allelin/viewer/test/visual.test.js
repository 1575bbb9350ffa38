import { test } from "node:test";
import assert from "node:assert/strict";
import { crop, findAll, ink, quarter, resize, variants } from "../src/visual.js";

// An "F" with a dot: no turn of it looks like another.
const F = ["#######.", "#######.", "##......", "#####...", "#####...", "##......", "##....##", "##....##"];
const symbol = { width: 8, height: 8, data: Float32Array.from(F.join(""), (c) => (c === "#" ? 1 : 0)) };

function sheet(width, height, places) {
  const img = { width, height, data: new Float32Array(width * height) };
  for (const [x, y, s] of places)
    for (let r = 0; r < s.height; r++)
      for (let c = 0; c < s.width; c++) img.data[(y + r) * width + x + c] = Math.max(img.data[(y + r) * width + x + c], s.data[r * s.width + c]);
  return img;
}

test("ink is what darkens the paper; a box cut out of it is what was drawn there", () => {
  const rgba = new Uint8ClampedArray([255, 255, 255, 255, 0, 0, 0, 255, 0, 0, 0, 0, 128, 128, 128, 255]);
  assert.deepEqual(Array.from(ink(rgba, 2, 2).data, (v) => Math.round(v * 100) / 100), [0, 1, 0, 0.5]);
  const img = sheet(40, 30, [[5, 7, symbol]]);
  assert.deepEqual(crop(img, 5, 7, 8, 8), symbol);
  assert.deepEqual(crop(img, 35, 25, 10, 10).width, 5);
});

test("every copy of the symbol is found, turned and resized ones only when asked, and nothing else", () => {
  const frame = sheet(12, 12, [[0, 0, { width: 12, height: 12, data: Float32Array.from({ length: 144 }, (_, i) => (i % 12 === 0 || i < 12 ? 1 : 0)) }]]);
  const big = resize(symbol, 1.1);
  const img = sheet(160, 60, [[4, 4, symbol], [40, 30, symbol], [70, 6, quarter(symbol)], [100, 20, big], [130, 40, frame]]);
  const places = (o) => findAll(img, variants(crop(img, 2, 2, 12, 12), o), 0.9).map((p) => [p.x + 2, p.y + 2]);
  assert.deepEqual(places({}), [[4, 4], [40, 30]]);
  assert.deepEqual(places({ rotations: true }), [[4, 4], [70, 6], [40, 30]]);
  assert.deepEqual(places({ sizes: true }).length, 3);
  assert.deepEqual(findAll(img, [symbol], 0.99).map((p) => [p.x, p.y, p.w, Math.round(p.score * 1000) / 1000]), [[4, 4, 8, 1], [40, 30, 8, 1]]);
  assert.deepEqual(findAll(img, [{ width: 4, height: 4, data: new Float32Array(16) }], 0.6), []);
  assert.equal(variants(symbol, { rotations: true, sizes: true }).length, 12);
});
