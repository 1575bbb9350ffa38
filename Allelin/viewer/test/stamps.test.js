import { test } from "node:test";
import assert from "node:assert/strict";
import { fieldValues, placeRect, stampBox, stampLines } from "../src/stamps.js";

test("a stamp's lines: its title, its subtitle filled in, then each field it asks for", () => {
  const values = fieldValues(new Date(2025, 11, 13, 9, 5), { author: "Ada", file: "plan.pdf", sheet: "A-101", page: 3 });
  assert.deepEqual(values, { date: "13 Dec 2025", time: "09:05", author: "Ada", file: "plan.pdf", sheet: "A-101", page: "3" });
  assert.deepEqual(stampLines({ title: "APPROVED", subtitle: "by {author} on {date} {nothing}", fields: ["sheet", "odd"], values }),
    ["APPROVED", "by Ada on 13 Dec 2025 {nothing}", "Sheet: A-101"]);
  // A subtitle whose fields are all empty leaves no line.
  assert.deepEqual(stampLines({ title: "VOID", subtitle: " {author} ", values: { author: "" } }), ["VOID"]);
});

test("a stamp's box: round its lines; centred on a click, else the dragged box, kept to a picture's shape", () => {
  const width = (text, size) => text.length * size / 2;
  assert.deepEqual(stampBox(["AB", "abcdefghij"], 20, width), [50 + 24, 24 + 12.5 + 12]);
  assert.deepEqual(stampBox(["A", "b"], 10, width), [5 + 12, 12 + 8.75 + 6]);
  assert.deepEqual(placeRect([100, 100], [101, 99], [40, 20]), [80, 90, 120, 110]);
  assert.deepEqual(placeRect([100, 100], [50, 200], [40, 20]), [50, 100, 100, 200]);
  assert.deepEqual(placeRect([100, 100], [50, 200], [40, 20], 2), [50, 175, 100, 200]);
  // On a sheet turned a quarter, the size and shape are as seen: the box lies across PDF space.
  assert.deepEqual(placeRect([100, 100], [101, 99], [40, 20], 0, 90), [90, 80, 110, 120]);
  assert.deepEqual(placeRect([100, 100], [50, 300], [40, 20], 2, 270), [50, 200, 100, 300]);
});
