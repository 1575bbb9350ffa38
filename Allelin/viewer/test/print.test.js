import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, PDFName, StandardFonts } from "pdf-lib";
import { Model } from "../src/marks.js";
import { writePdf } from "../src/save.js";
import { compose, layout, paperOf } from "../src/print.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");
const fonts = new URL("../node_modules/pdfjs-dist/standard_fonts/", import.meta.url).pathname;

const letter = { width: 612, height: 792, margin: 18 };
const sheet = { width: 1224, height: 792 };

test("a sheet is fitted and turned to the paper, or printed at its size centred or tiled with overlaps", () => {
  const scale = 756 / 1224;
  assert.deepEqual(layout(sheet, letter), { turn: 90, scale, width: 792 * scale, height: 756, tiles: [{ x: 18 + (576 - 792 * scale) / 2, y: 18 }] });
  assert.deepEqual(layout(sheet, letter, { autoRotate: false, scale: "custom", percent: 25 }), { turn: 0, scale: 0.25, width: 306, height: 198, tiles: [{ x: 153, y: 297 }] });
  const tiled = layout(sheet, letter, { autoRotate: false, scale: "actual", tile: true });
  assert.deepEqual([tiled.scale, tiled.tiles.length], [1, 3 * 2]);
  assert.deepEqual(tiled.tiles.slice(0, 4), [{ x: 18, y: -18 }, { x: -522, y: -18 }, { x: -1062, y: -18 }, { x: 18, y: 702 }]);
  assert.equal(layout(sheet, letter, { scale: "fit", tile: true }).tiles.length, 1);
  assert.deepEqual(paperOf({ paper: null, fallbackPaper: [595, 842] }, sheet), { width: 595, height: 842, margin: 18 });
  assert.deepEqual(paperOf({}, sheet), { ...sheet, margin: 0 });
});

async function marked() {
  const pdf = await PDFDocument.create();
  const font = await pdf.embedFont(StandardFonts.Helvetica);
  for (const number of ["A-101", "A-102"]) pdf.addPage([1224, 792]).drawText(number, { x: 1100, y: 40, size: 30, font });
  const model = new Model();
  model.reset(2, null);
  model.put(model.make("rect", 1, { rect: [100, 600, 250, 700] }, { stroke: "#E00000", width: 2 }));
  model.put(model.make("text", 1, { rect: [300, 600, 500, 700] }, { color: "#000000", fontSize: 12 }, { contents: "Note" }));
  const bytes = await writePdf(PDFDocument, await pdf.save(), model);
  return { model, ids: new Set(model.markups.map((m) => m.id)), load: () => PDFDocument.load(bytes) };
}

test("the copy holds the chosen sheets on the paper, the markups drawn on them, then the summary", async () => {
  const { ids, load } = await marked();
  const done = [];
  const bytes = await compose(await load(), { sheets: [1], paper: letter, summary: true }, {
    ids, progress: (n, total) => done.push([n, total]), summary: [{ text: "Markups", bold: true }, { text: "A-102 rect" }],
  });
  const copy = await PDFDocument.load(bytes);
  assert.deepEqual(copy.getPages().map((p) => [p.getWidth(), p.getHeight(), p.node.Annots() ? p.node.Annots().size() : 0]), [[612, 792, 0], [612, 792, 0]]);
  const marks = copy.getPage(0).node.Resources().lookup(PDFName.of("XObject")).keys().filter((k) => /Mark/.test(k.asString()));
  assert.equal(marks.length, 2);
  assert.deepEqual(done, [[1, 1]]);
  assert.equal(copy.catalog.get(PDFName.of("Names")), undefined, "the kept markups stay out of the copy");
  // The sheet's number, drawn from the sheet into the copy, stands at the paper's bottom once turned.
  const doc = await pdfjs.getDocument({ data: bytes, standardFontDataUrl: fonts }).promise;
  const item = (await (await doc.getPage(1)).getTextContent()).items.find((i) => i.str === "A-102");
  assert.ok(item.transform[5] < 792 / 4 && item.transform[4] > 18, JSON.stringify(item.transform));
  assert.equal((await (await doc.getPage(2)).getTextContent()).items[0].str, "Markups");

  const bare = await PDFDocument.load(await compose(await load(), { sheets: [1, 0], markups: false, colour: "gray" }, { ids }));
  assert.deepEqual(bare.getPages().map((p) => p.node.Resources().lookup(PDFName.of("XObject")).keys().length), [1, 1]);
  assert.ok(bare.getPage(0).node.Resources().lookup(PDFName.of("ExtGState")));
});
