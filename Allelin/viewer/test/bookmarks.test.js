import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument } from "pdf-lib";
import { Model } from "../src/marks.js";
import { kept, readOutline, writeOutline, writeSheets } from "../src/bookmarks.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");

async function sheets(count) {
  const pdf = await PDFDocument.create();
  for (let i = 0; i < count; i++) pdf.addPage([1224, 792]);
  return pdf;
}

const open = async (pdf) => pdfjs.getDocument({ data: await pdf.save() }).promise;

test("an outline written is read back with its titles, places, links, open branches and styles", async () => {
  const pdf = await sheets(3);
  const items = [
    { title: "Plans", open: true, bold: true, children: [
      { title: "Ground floor", page: 1, dest: ["XYZ", 100, 700, 2], children: [] },
      { title: "Roof", page: 2, open: false, children: [{ title: "Drains", page: 2, color: [255, 0, 0], children: [] }] },
    ] },
    { title: "Spec", url: "https://example.com/spec", children: [] },
    { title: "Cover", page: 0, children: [] },
  ];
  writeOutline(pdf, [{ title: "Old", page: 0, children: [{ title: "Older", page: 1, children: [] }] }]);
  const before = pdf.context.enumerateIndirectObjects().length;
  writeOutline(pdf, items);
  assert.equal(pdf.context.enumerateIndirectObjects().length, before - 3 + 7, "the old outline's objects go");
  assert.deepEqual(await readOutline(await open(pdf)), [
    { title: "Plans", open: true, bold: true, children: [
      { title: "Ground floor", open: false, page: 1, dest: ["XYZ", 100, 700, 2], children: [] },
      { title: "Roof", open: false, page: 2, dest: ["Fit"], children: [{ title: "Drains", open: false, page: 2, dest: ["Fit"], color: [255, 0, 0], children: [] }] },
    ] },
    { title: "Spec", open: false, url: "https://example.com/spec", children: [] },
    { title: "Cover", open: false, page: 0, dest: ["Fit"], children: [] },
  ]);
  writeOutline(pdf, []);
  assert.deepEqual(await readOutline(await open(pdf)), []);
});

test("Save writes the edited outline, and the sheets' labels only once one was renamed", async () => {
  const model = new Model();
  model.reset(3, ["i", "A-101", "3"]);
  const pdf = await sheets(3);
  writeSheets(pdf, model);
  kept.set(model, { outline: null, labels: ["i", "A-101", "3"] });
  writeSheets(pdf, model);
  assert.equal(await (await open(pdf)).getPageLabels(), null);
  model.pages[2].label = "A-102";
  model.pages[0].label = "";
  kept.get(model).outline = [{ title: "A-102", page: 2, children: [] }];
  writeSheets(pdf, model);
  const doc = await open(pdf);
  assert.deepEqual(await doc.getPageLabels(), ["1", "A-101", "A-102"]);
  assert.deepEqual((await readOutline(doc)).map((i) => [i.title, i.page]), [["A-102", 2]]);
});

