import { test } from "node:test";
import assert from "node:assert/strict";
import { boxText, labelFor, nameBookmarks, sheetsIn } from "../src/regions.js";

test("a title block's box reads the text whose middle lies in it, and the rows make labels in each format", () => {
  const runs = [{ s: "A-101", x: 1100, y: 60, w: 40, h: 12, a: 0 }, { s: "GROUND FLOOR", x: 900, y: 100, w: 90, h: 10, a: 0 },
    { s: "PLAN", x: 900, y: 88, w: 30, h: 10, a: 0 }, { s: "NOTES", x: 100, y: 700, w: 40, h: 10, a: 0 }];
  // Shares of a 1224 by 792 sheet from its top left.
  const at = (r) => [(r.x + r.w / 2) / 1224, (792 - r.y - r.h / 2) / 792];
  assert.equal(boxText(runs, [0.88, 0.88, 1, 0.95], at), "A-101");
  assert.equal(boxText(runs, [0.7, 0.8, 0.85, 0.9], at), "GROUND FLOOR PLAN");
  assert.equal(boxText(runs, undefined, at), "");
  const row = { index: 0, number: "A-101", title: "GROUND FLOOR PLAN" };
  assert.deepEqual(["number", "title", "numberTitle"].map((f) => labelFor(row, f)), ["A-101", "GROUND FLOOR PLAN", "A-101 GROUND FLOOR PLAN"]);
  assert.equal(labelFor({ number: "", title: "PLAN" }, "numberTitle"), "PLAN");
});

test("a range names sheets from 1, each once, within the document", () => {
  assert.deepEqual(sheetsIn("", 3), [0, 1, 2]);
  assert.deepEqual(sheetsIn("3, 1-2, 2, 9, x", 4), [0, 1, 2]);
  assert.deepEqual(sheetsIn("4-2", 5), [1, 2, 3]);
});

test("bookmarks to whole sheets take the sheets' names in place when asked; the other sheets get new ones at the end", () => {
  const outline = () => [{ title: "Plans", children: [{ title: "one", page: 0, dest: ["Fit"] }, { title: "detail", page: 1, dest: ["XYZ", 10, 20, null] }] },
    { title: "two", page: 1, dest: ["XYZ", null, null, 0] }];
  const marks = [[0, "A-101 - PLAN"], [1, "A-102 - ROOF"], [2, "A-103 - ELEVATIONS"]];
  const renamed = outline();
  assert.equal(nameBookmarks(renamed, marks, true), 3);
  assert.deepEqual([renamed[0].children.map((i) => i.title), renamed[1].title, renamed.length], [["A-101 - PLAN", "detail"], "A-102 - ROOF", 3]);
  assert.deepEqual(renamed[2], { title: "A-103 - ELEVATIONS", page: 2, dest: ["Fit"], open: false, children: [] });
  const added = outline();
  assert.equal(nameBookmarks(added, marks, false), 3);
  assert.deepEqual(added.map((i) => i.title), ["Plans", "two", "A-101 - PLAN", "A-102 - ROOF", "A-103 - ELEVATIONS"]);
});
