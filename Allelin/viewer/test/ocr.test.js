import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, StandardFonts, degrees } from "pdf-lib";
import { cleanWords, readSidecar, sidecarText, textContent, textLayer, wordsOutside } from "../src/ocr.js";
import { pageFont, paintOver } from "../src/redact.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");
const fonts = new URL("../node_modules/pdfjs-dist/standard_fonts/", import.meta.url).pathname;
const open = (bytes) => pdfjs.getDocument({ data: bytes.slice(), standardFontDataUrl: fonts }).promise;

test("recognized words become an invisible text layer read back where they were read, on a turned sheet too", async () => {
  const words = cleanWords([
    { text: "A-101", x: 300, y: 350, w: 60, h: 14, conf: 91 },
    { text: "Ω±", x: 100, y: 50, w: 20, h: 10 },
    { text: " ", x: 1, y: 1, w: 5, h: 5 },
    { text: "no box", x: 1, y: 1, w: 0, h: 5 },
  ]);
  assert.deepEqual(words.map((w) => w.text), ["A-101", "Ω±"]);
  const source = await PDFDocument.create();
  source.addPage([612, 396]);
  source.addPage([612, 396]).setRotation(degrees(90));
  const before = await open(await source.save());
  const pdf = await PDFDocument.load(await source.save());
  const font = await pdf.embedFont(StandardFonts.Helvetica);
  for (const [i, page] of pdf.getPages().entries()) {
    const viewport = (await before.getPage(i + 1)).getViewport({ scale: 1 });
    paintOver(pdf, page, textLayer(words, ([x, y]) => viewport.convertToPdfPoint(x, y), font, pageFont(pdf, page, font.ref)));
  }
  const doc = await open(await pdf.save());
  for (const n of [1, 2]) {
    const page = await doc.getPage(n);
    const viewport = page.getViewport({ scale: 1 });
    const { items } = await page.getTextContent();
    assert.deepEqual(items.filter((i) => i.str.trim()).map((i) => i.str), ["A-101", "?±"]);
    const [x, y] = viewport.convertToViewportPoint(items[0].transform[4], items[0].transform[5]);
    assert.deepEqual([Math.round(x), Math.round(y)], [300, 361]);
    const ops = await page.getOperatorList();
    assert.ok(ops.fnArray.some((fn, k) => fn === pdfjs.OPS.setTextRenderingMode && ops.argsArray[k][0] === 3), "the text shows");
  }
  // As the sheet's selectable text: a space between the words of a line, the line's end after it.
  const line = cleanWords([{ text: "ROOM", x: 10, y: 10, w: 40, h: 10 }, { text: "204", x: 56, y: 11, w: 30, h: 10 }, { text: "A-101", x: 10, y: 40, w: 50, h: 10 }]);
  const { items } = textContent(line, ([x, y]) => [x, 400 - y]);
  assert.deepEqual(items.map((i) => i.str + (i.hasEOL ? "\n" : "")).join(""), "ROOM 204\nA-101");
  assert.deepEqual(items[1].transform.slice(4).concat(items[1].width), [50, 382, 6]);
});

test("the sidecar keeps the sheets read to keep, reads back, and holds nothing of text it can't read", () => {
  const word = { text: "PLAN", x: 10, y: 20, w: 30, h: 8, conf: 80 };
  const sheets = new Map([[2, { words: [word], engine: "Tesseract", dpi: 300, region: false, keep: true }],
    [0, { words: [word], engine: "Tesseract", dpi: 300, region: true, keep: false }]]);
  const text = sidecarText("plan.pdf", sheets);
  assert.deepEqual(JSON.parse(text).sheets.map((s) => s.page), [2]);
  assert.deepEqual([...readSidecar(text)], [[2, { words: [word], engine: "Tesseract", dpi: 300, region: false, keep: true }]]);
  assert.equal(sidecarText("plan.pdf", new Map([[0, sheets.get(0)]])), "");
  assert.equal(readSidecar("{ not json").size, 0);
  assert.equal(readSidecar(JSON.stringify({ v: 2, sheets: [{ page: 0, words: [word] }] })).size, 0);

  // A word under a redaction area goes with what lay there.
  const toPdf = ([x, y]) => [x, 400 - y];
  assert.deepEqual(wordsOutside([word, { ...word, x: 300 }], [[0, 360, 100, 400]], toPdf).map((w) => w.x), [300]);
});
