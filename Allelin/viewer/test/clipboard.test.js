import { test } from "node:test";
import assert from "node:assert/strict";
import { Model } from "../src/marks.js";
import { api, clip, readClip } from "../src/clipboard.js";

const rect = (id, r, extra = {}) => ({ id, type: "rect", page: 0, author: "Ann", group: "", layer: "", locked: false, style: {}, geometry: { rect: r }, ...extra });

function page(doc, markups = []) {
  const model = new Model();
  model.reset(3, null);
  model.author = "Bo";
  model.layers = [{ id: "Notes", name: "Notes", visible: true, locked: false }];
  model.applyOps(markups.map((markup) => ({ op: "put", markup })));
  const state = { doc: { fingerprints: [doc] }, pageIndex: 0, pageCount: 3, viewport: null };
  const ctx = { model, state, view: { addEventListener() {} } };
  return { model, state, ...api(ctx) };
}

test("the clipboard text is the programs' markups set; the Windows window's copies read too, anything else doesn't", () => {
  const text = clip([rect("a", [0, 0, 1, 1])], 2, "F1");
  assert.deepEqual(Object.keys(JSON.parse(text)), ["kind", "allelinMarkups", "page", "doc", "markups"]);
  assert.deepEqual(readClip(text), { page: 2, doc: "F1", markups: [rect("a", [0, 0, 1, 1])] });
  assert.equal(readClip(JSON.stringify({ allelinMarkups: 1, page: 0, markups: [rect("a", [0, 0, 1, 1]), { type: "rect" }] })).markups.length, 1);
  assert.deepEqual(["hello", "{}", JSON.stringify({ kind: "other", markups: [rect("a", [0, 0, 1, 1])] }),
    JSON.stringify({ kind: "allelin-markups", markups: [] })].map(readClip), [null, null, null, null]);
});

test("a paste onto the sheet it came from lands beside the originals; copies are new, by this author, their group their own", () => {
  const p = page("F1", [rect("a", [0, 0, 10, 10], { group: "g" }), rect("b", [20, 0, 30, 10], { group: "g", layer: "Gone" })]);
  p.model.select(["a", "b"]);
  const text = p.copyMarkups();
  assert.deepEqual(p.pasteMarkups(text, { at: "pointer" }), { ok: true, n: 2, skipped: 0, sheets: 1 });
  const copies = p.model.selected();
  assert.deepEqual(copies.map((m) => [m.geometry.rect, m.author, m.layer]), [[[12, -12, 22, -2], "Bo", ""], [[32, -12, 42, -2], "Bo", ""]]);
  assert.ok(copies[0].group && copies[0].group === copies[1].group && copies[0].group !== "g" && copies[0].id !== "a");
  assert.deepEqual(p.pasteMarkups(text, { inPlace: true }).n, 2);
  assert.deepEqual(p.model.selected()[0].geometry.rect, [0, 0, 10, 10]);
  // In place on sheets: not on the one they came from; one undo takes them all back.
  assert.deepEqual(p.pasteMarkups(text, { inPlace: true, pages: [0, 1, 2] }), { ok: true, n: 2, skipped: 0, sheets: 2 });
  assert.deepEqual([p.model.onPage(1).length, p.model.onPage(2).length], [2, 2]);
  p.model.undo();
  assert.equal(p.model.markups.length, 6);
  assert.equal(p.pasteMarkups(text, { inPlace: true, pages: [0] }).ok, false);
});

test("another document takes the copies where they were, leaves out placed PDFs, and the cut keeps locked markups", () => {
  const from = page("F1", [rect("a", [0, 0, 10, 10]), rect("p", [0, 0, 5, 5], { type: "placed" }), rect("l", [0, 0, 2, 2], { locked: true })]);
  from.model.select(["a", "p", "l"]);
  const text = from.cutMarkups();
  assert.deepEqual(from.model.markups.map((m) => m.id), ["l"]);
  const to = page("F2");
  assert.deepEqual(to.pasteMarkups(text, { at: "context" }), { ok: true, n: 2, skipped: 1, sheets: 1 });
  assert.deepEqual(to.model.markups.map((m) => m.geometry.rect), [[0, 0, 10, 10], [0, 0, 2, 2]]);
  const placedOnly = clip([rect("p", [0, 0, 5, 5], { type: "placed" })], 0, "F1");
  assert.deepEqual(to.pasteMarkups(placedOnly, {}), { ok: false, reason: "a placed PDF pastes only into the document it was placed in" });
  assert.equal(to.pasteMarkups("not markups").ok, false);
});

test("duplicate puts selected copies beside the originals, on their own sheets", () => {
  const p = page("F1", [rect("a", [0, 0, 10, 10]), rect("b", [0, 0, 10, 10], { page: 2 })]);
  p.model.select(["a", "b"]);
  p.duplicateSelection();
  assert.deepEqual(p.model.selected().map((m) => [m.page, m.geometry.rect]), [[0, [12, -12, 22, -2]], [2, [12, -12, 22, -2]]]);
  assert.equal(p.model.markups.length, 4);
});
