import { test } from "node:test";
import assert from "node:assert/strict";
import { norm, references, retarget, sheetNames, targetWords } from "../src/links.js";

// A run of text on a baseline, 10 points high, 6 points a character.
const run = (s, x, y) => ({ s, x, y, w: 6 * s.length, h: 10, a: 0 });

test("sheet references link to the sheets (by label or the number it begins with) and the set's files they name; the sheet's own number and unknown ones don't", () => {
  const sheets = sheetNames(["A-101", "A-102 Second Floor Plan", ""]);
  const files = new Map([[norm("S-201"), "S-201.pdf"]]);
  const runs = [run("SEE a102 FOR DOORS", 100, 500), run("3/S-201", 100, 400), run("A-101", 1000, 50), run("SEE A-999", 100, 300), run("R-19 BATTS", 100, 200)];
  const { links, unmatched } = references(runs, sheets, files, 0);
  assert.deepEqual(links.map((l) => l.target), [{ kind: "page", page: 1, fit: "page" }, { kind: "file", file: "S-201.pdf", filePage: 1 }]);
  assert.deepEqual(links.map((l) => l.external), [false, true]);
  // The reference's box covers its characters, the detail's number with it.
  assert.deepEqual(links[0].rect, [124, 497.5, 148, 508.5]);
  assert.deepEqual(links[1].rect, [100, 397.5, 142, 408.5]);
  assert.equal(unmatched, 1);
  assert.equal(targetWords(links[0].target, () => "A-102"), "A-102");
  assert.equal(targetWords({ kind: "file", file: "S-201.pdf", filePage: 3 }, null), "S-201.pdf, page 3");
  assert.equal(targetWords({ kind: "view", page: 1 }, (i) => "Sheet " + (i + 1)), "a view of Sheet 2");
});

test("after a change of the sheets, links to this document's sheets follow them, those to a sheet taken out go", () => {
  const link = (id, target) => ({ id, target });
  const links = [link("a", { kind: "page", page: 0, fit: "page" }), link("b", { kind: "view", page: 2, view: { zoom: 1 } }),
    link("c", { kind: "page", page: 1 }), link("d", { kind: "url", href: "https://example.com/" })];
  // The third sheet moved to the front, the second taken out.
  assert.deepEqual(retarget(links, [2, 0]).map((l) => [l.id, l.target.page]), [["a", 1], ["b", 0], ["d", undefined]]);
});
