import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, StandardFonts } from "pdf-lib";
import { findIndex, matchSheets, readSheet, titleBlock } from "../src/labels.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");
const fonts = new URL("../node_modules/pdfjs-dist/standard_fonts/", import.meta.url).pathname;

/** A set of 36 x 24 in sheets, each with its title block down the right (its title and number
 *  under their labels), a detail reference and a room number in the drawing, and the drawing
 *  index on the first. */
async function drawingSet(sheets) {
  const pdf = await PDFDocument.create();
  const font = await pdf.embedFont(StandardFonts.Helvetica);
  for (const [i, [number, title]] of sheets.entries()) {
    const page = pdf.addPage([2592, 1728]);
    const text = (s, x, y, size) => page.drawText(s, { x, y, size, font });
    text("ACME ARCHITECTS", 2220, 1640, 20);
    text("SHEET TITLE", 2220, 240, 9);
    if (title) text(title, 2220, 215, 16);
    text("SHEET NO.", 2220, 150, 9);
    if (number) text(number, 2220, 80, 48);
    text("SEE 3/A-501", 900, 900, 14);
    text("A-501", 1200, 1000, 14);
    if (i === 0) sheets.forEach(([n, t], k) => { text(n, 200, 1450 - 30 * k, 14); text(t, 320, 1450 - 30 * k, 14); text("2", 800, 1450 - 30 * k, 14); });
  }
  return pdf.save();
}

async function read(bytes) {
  const doc = await pdfjs.getDocument({ data: bytes, standardFontDataUrl: fonts }).promise;
  const sheets = [];
  for (let i = 0; i < doc.numPages; i++) sheets.push(await readSheet(await doc.getPage(i + 1)));
  return sheets;
}

test("title blocks give each sheet its number and title; the drawing's own references don't count", async () => {
  const sheets = await read(await drawingSet([["G-001", "COVER SHEET"], ["A-101", "GROUND FLOOR PLAN"], ["", ""]]));
  assert.deepEqual(sheets.map((s) => titleBlock(s.cells, s.size)), [
    { number: "G-001", title: "COVER SHEET" },
    { number: "A-101", title: "GROUND FLOOR PLAN" },
    { number: "", title: "" },
  ]);
});

test("the drawing index is the sheet listing most numbers with titles, each once, with revisions", async () => {
  const sheets = await read(await drawingSet([["G-001", "COVER SHEET"], ["A-101", "GROUND FLOOR PLAN"], ["A-101", "GROUND FLOOR PLAN"]]));
  assert.deepEqual(findIndex(sheets.map((s) => s.cells), ["A-101"]), {
    page: 0,
    rows: [{ number: "G-001", title: "COVER SHEET", rev: "2" }, { number: "A-101", title: "GROUND FLOOR PLAN", rev: "2" }],
  });
  assert.deepEqual(findIndex(sheets.slice(1).map((s) => s.cells)), { rows: [], page: null });
});

test("sheets match by number across issues, each once; unnamed sheets and page numbers don't", () => {
  assert.deepEqual(matchSheets(["G-001", "A-101", "3", "A-102", ""], ["a101", "3", "A 102", "X-9", "A-101", ""]), [
    { from: 0, to: 1, label: "a101" },
    { from: 2, to: 3, label: "A 102" },
  ]);
});
