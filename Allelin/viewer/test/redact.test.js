import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, PDFName, PDFRawStream, StandardFonts, decodePDFRawStream } from "pdf-lib";
import {
  attachments, cutPolyline, finishImages, fontInfo, parseOps, redactPage, removeAttachments, removeMetadata,
  removeSearchIndexes, searchIndexes, subtractBox, sweep,
} from "../src/redact.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");
const fonts = new URL("../node_modules/pdfjs-dist/standard_fonts/", import.meta.url).pathname;

/** A one-page document whose content is `content`, with Helvetica as /F1 and what `extra` adds. */
async function page(content, extra = () => {}) {
  const pdf = await PDFDocument.create();
  const p = pdf.addPage([600, 400]);
  const font = await pdf.embedFont(StandardFonts.Helvetica);
  p.node.setFontDictionary(PDFName.of("F1"), font.ref);
  await extra(pdf, p);
  p.node.set(PDFName.of("Contents"), pdf.context.register(pdf.context.stream(content)));
  return PDFDocument.load(await pdf.save());
}

/** Redacts the areas on the first page, the objects nothing reaches swept; the bytes written. */
async function redacted(pdf, areas, decode) {
  const done = redactPage(pdf, pdf.getPages()[0], areas);
  if (decode) await finishImages(pdf, done.jobs, decode);
  sweep(pdf);
  return { done, bytes: await pdf.save() };
}

async function textOf(bytes) {
  const doc = await pdfjs.getDocument({ data: bytes.slice(), standardFontDataUrl: fonts }).promise;
  const { items } = await (await doc.getPage(1)).getTextContent();
  return items.filter((i) => i.str.trim()).map((i) => ({ s: i.str, x: Math.round(i.transform[4] * 10) / 10, y: i.transform[5] }));
}

test("a content stream reads into operators with their operands, strings, arrays, dictionaries and inline images", () => {
  const src = "% a note\n/P <</MCID 3>> BDC (a\\(b\\)c \\101\\\nd) Tj [<0041> -250 (B)] TJ EMC\nBI /W 2 /H 1 /CS /G /BPC 8 ID \u00ffE EI Q";
  const ops = parseOps(Uint8Array.from(src, (c) => c.charCodeAt(0)));
  assert.deepEqual(ops.map((o) => o.op), ["BDC", "Tj", "TJ", "EMC", "BI", "Q"]);
  assert.equal(ops[0].args[1].MCID, 3);
  assert.equal(String.fromCharCode(...ops[1].args[0].bytes), "a(b)c Ad");
  assert.deepEqual(ops[2].args[0].map((x) => (typeof x === "number" ? x : String.fromCharCode(...x.bytes))), ["\0A", -250, "B"]);
  assert.deepEqual([...ops[4].data], [0xff, 0x45]);
  assert.equal(ops[4].dict.W, 2);
  assert.equal(src.slice(ops[1].start, ops[1].end), "(a\\(b\\)c \\101\\\nd) Tj");
});

test("text under an area leaves its strings, and the text beside it stays where it was", async () => {
  const content = [
    "BT /F1 20 Tf 50 300 Td (SECRET PLAN here) Tj ET",
    "BT /F1 12 Tf 0.3 Tc 5 Tw 14 TL 50 200 Td [(Keep) -500 (the code) 300 (123)] TJ (next line) ' 1 0 (third one) \" ET",
    "q 2 0 0 2 0 0 cm BT /F1 10 Tf 25 60 Td (scaled word) Tj ET Q",
  ].join("\n");
  const before = await textOf(await (await page(content)).save());
  const pdf = await page(content);
  const { done, bytes } = await redacted(pdf, [[45, 290, 130, 325], [50, 180, 600, 192], [45, 115, 112, 135]]);
  const after = await textOf(bytes);
  const text = after.map((i) => i.s).join("|");
  for (const gone of ["SECRET", "next", "scaled"]) assert.ok(!text.includes(gone), gone + " is still there: " + text);
  for (const kept of ["PLAN here", "Keep", "code", "123", "third one", "word"]) assert.ok(text.includes(kept), kept + " went: " + text);
  const at = (list, s) => list.find((i) => i.s.includes(s));
  assert.equal(at(after, "PLAN").x, 136.7);
  assert.equal(at(after, "third").y, at(before, "third").y);
  assert.equal(at(after, "word").x, 115.4);
  assert.equal(done.text, 3);
  assert.ok(!Buffer.from(bytes).includes("SECRET"), "the old content is still in the file");

  // Fonts: a CID font's widths by code, a Type 3 font's by its matrix, a standard font's own.
  const cid = fontInfo(pdf.context.obj({ Subtype: "Type0", DescendantFonts: [{ DW: 900, W: [1, [500, 600], 10, 12, 700] }] }));
  assert.deepEqual([cid.bytes, cid.advance(2), cid.advance(11), cid.advance(40)], [2, 0.6, 0.7, 0.9]);
  const t3 = fontInfo(pdf.context.obj({ Subtype: "Type3", FirstChar: 65, Widths: [8], FontMatrix: [0.1, 0, 0, 0.1, 0, 0] }));
  assert.equal(t3.advance(65), 0.8);
  assert.equal(fontInfo(pdf.context.obj({ Subtype: "Type1", BaseFont: "Helvetica-Bold" })).advance(65), 0.722);
});

test("paths: a fill cut to what lies outside the area, a stroke cut into pieces, one inside dropped, a clip kept", async () => {
  const square = [[0, 0], [10, 0], [10, 10], [0, 10]];
  const parts = subtractBox(square, [4, 4, 6, 20]);
  const area = (p) => Math.abs(p.reduce((s, [x, y], k) => s + x * p[(k + 1) % p.length][1] - p[(k + 1) % p.length][0] * y, 0)) / 2;
  assert.equal(parts.reduce((s, p) => s + area(p), 0), 100 - 12);
  assert.deepEqual(cutPolyline([[0, 5], [10, 5], [10, 0]], [[4, 4, 6, 6]]), [[[0, 5], [4, 5]], [[6, 5], [10, 5], [10, 0]]]);

  const content = "1 0 0 rg 100 100 200 100 re f\n0 0 1 RG 4 w 100 300 m 500 300 l S\n0 g 410 110 20 20 re f\n50 50 500 300 re W n";
  const { done, bytes } = await redacted(await page(content), [[150, 50, 250, 350], [400, 100, 450, 150]]);
  assert.equal(done.paths, 3);
  const ops = parseOps(decodePDFRawStream((await PDFDocument.load(bytes)).getPages()[0].node.Contents()).decode());
  const fills = ops.filter((o) => o.op === "f");
  assert.equal(fills.length, 1);
  const strokes = ops.filter((o) => o.op === "m").map((o) => o.args);
  assert.deepEqual(strokes.slice(-2), [[100, 300], [252, 300]]);
  assert.ok(!ops.some((o) => o.op === "re" && o.args[0] === 410), "the square under the area is drawn");
  assert.ok(ops.some((o) => o.op === "W"), "the clip went");
});

test("a picture's pixels under the area go black in a new picture; one wholly under it goes; the old one leaves the file", async () => {
  const red = (w, h) => Uint8Array.from({ length: w * h * 3 }, (_, k) => (k % 3 === 0 ? 255 : 0));
  const content = "q 80 0 0 40 100 100 cm /Im1 Do Q q 10 0 0 10 300 300 cm /Im1 Do Q";
  const pdf = await page(content, (doc, p) => {
    const image = doc.context.flateStream(red(8, 4), { Type: "XObject", Subtype: "Image", Width: 8, Height: 4, ColorSpace: "DeviceRGB", BitsPerComponent: 8 });
    p.node.setXObject(PDFName.of("Im1"), doc.context.register(image));
  });
  const decode = (stream) => {
    const rgb = decodePDFRawStream(stream).decode();
    const w = stream.dict.lookup(PDFName.of("Width")).asNumber(), h = stream.dict.lookup(PDFName.of("Height")).asNumber();
    return { width: w, height: h, data: Uint8ClampedArray.from({ length: w * h * 4 }, (_, k) => (k % 4 === 3 ? 255 : rgb[(k >> 2) * 3 + (k % 4)])) };
  };
  const { done, bytes } = await redacted(pdf, [[100, 100, 140, 140], [290, 290, 320, 320]], decode);
  assert.equal(done.images, 2);
  const out = await PDFDocument.load(bytes);
  const images = out.context.enumerateIndirectObjects().map(([, o]) => o)
    .filter((o) => o instanceof PDFRawStream && o.dict.lookup(PDFName.of("Subtype")) === PDFName.of("Image"));
  assert.equal(images.length, 1);
  const px = decodePDFRawStream(images[0]).decode();
  const at = (i, j) => [...px.subarray((j * 8 + i) * 3, (j * 8 + i) * 3 + 3)];
  assert.deepEqual([at(0, 0), at(3, 3), at(4, 0), at(7, 3)], [[0, 0, 0], [0, 0, 0], [255, 0, 0], [255, 0, 0]]);
  const list = parseOps(decodePDFRawStream(out.getPages()[0].node.Contents()).decode());
  assert.equal(list.filter((o) => o.op === "Do").length, 1);
});

test("a form's text goes in a copy of the form; the files, search indexes and metadata a document carries", async () => {
  const source = await PDFDocument.create();
  const font = await source.embedFont(StandardFonts.Helvetica);
  source.addPage([300, 100]).drawText("INSIDE FORM kept", { x: 10, y: 40, size: 20, font });
  const pdf = await page("q 1 0 0 1 100 200 cm /Fm1 Do Q", async (doc, p) => {
    const [form] = await doc.embedPdf(await source.save());
    p.node.setXObject(PDFName.of("Fm1"), form.ref);
    await doc.attach(new Uint8Array(10), "notes.txt", { mimeType: "text/plain" });
    doc.catalog.set(PDFName.of("PieceInfo"), doc.context.obj({ SearchIndex: { Private: 1 }, Illustrator: { Private: 2 } }));
    doc.setTitle("Secret plan");
  });
  assert.deepEqual(attachments(pdf, (i) => "sheet " + (i + 1)), [{ name: "notes.txt", size: 10, where: "document" }]);
  assert.deepEqual(searchIndexes(pdf), ["SearchIndex"]);
  const { done, bytes } = await redacted(pdf, [[100, 200, 200, 300]]);
  assert.equal(done.text, 1);
  const text = (await textOf(bytes)).map((i) => i.s).join("|");
  assert.ok(!text.includes("INSIDE") && text.includes("kept"), text);

  const again = await PDFDocument.load(bytes);
  assert.equal(removeAttachments(again), 1);
  removeSearchIndexes(again);
  assert.equal(removeMetadata(again), true);
  const back = await PDFDocument.load(await again.save(), { updateMetadata: false });
  assert.deepEqual([attachments(back, String).length, searchIndexes(back), back.getTitle()], [0, [], undefined]);
  assert.equal(removeMetadata(back), false);
});
