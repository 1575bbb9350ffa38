// The reports the set's work writes: pages of a titled report in a PDF (the transmittal, the set's
// markups summary, the set check, the issue review, a bulletin's letter and transmittal, the
// resubmittal report), and one table as CSV text or as an Excel workbook.

import { wrap } from "./report.js";
import { csv as csvOf } from "./exports.js";
import { workbook } from "./xlsx.js";

// pdf-lib: the page's vendored copy (the one viewer.js loads); the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFDocument, StandardFonts, rgb } = lib;

/** Letter, landscape, with half-inch margins. */
const SIZE = [792, 612];
const MARGIN = 36;
const GREY = rgb(0.45, 0.45, 0.45);
const RULE = rgb(0.8, 0.8, 0.8);

/** Text as a standard font can write it: what it has no glyph for becomes "?". */
const writable = (font, text) => {
  const known = font.__known ??= new Set(font.getCharacterSet());
  return [...String(text ?? "")].map((ch) => (known.has(ch.codePointAt(0)) ? ch : ch === "\t" ? " " : "?")).join("");
};


/**
 * Adds a report's pages to a document pdf-lib made: its title over each page with `lines` under
 * it on the first (the project, the date…), then its blocks in order: { heading } a line in bold,
 * { text } a paragraph, { table: { columns: [{ head, width }], rows: [[cell]] } } a table whose
 * columns take `width` shares of the page, its rows wrapped in their cells and its header again
 * on each page it goes on to. Each page is numbered at its foot. Answers how many pages it added.
 */
export async function addReport(pdf, { title, lines = [], blocks = [] }) {
  const font = await pdf.embedFont(StandardFonts.Helvetica), bold = await pdf.embedFont(StandardFonts.HelveticaBold);
  const [W, H] = SIZE, full = W - 2 * MARGIN, bottom = MARGIN + 18;
  const pages = [];
  let page = null, y = 0;

  const write = (text, x, top, { face = font, size = 9, color } = {}) =>
    page.drawText(writable(face, text), { x, y: top - size, size, font: face, ...(color ? { color } : {}) });
  const fits = (face, size) => (t) => face.widthOfTextAtSize(writable(face, t), size);

  function newPage() {
    page = pdf.addPage(SIZE);
    pages.push(page);
    y = H - MARGIN;
    write(title, MARGIN, y, { face: bold, size: 14 });
    y -= 22;
    if (pages.length === 1) for (const line of lines.filter(Boolean)) { write(line, MARGIN, y, { size: 10, color: GREY }); y -= 14; }
    y -= 6;
  }
  const room = (height) => { if (!page || y - height < bottom) newPage(); };

  for (const block of blocks) {
    if (block.heading != null) {
      room(40);
      y -= 6;
      write(block.heading, MARGIN, y, { face: bold, size: 11 });
      y -= 18;
    }
    if (block.text != null) {
      for (const line of wrap(block.text, full, fits(font, 10))) {
        room(14);
        write(line, MARGIN, y, { size: 10 });
        y -= 14;
      }
      y -= 6;
    }
    if (block.table) table(block.table);
  }
  if (!page) newPage();

  function table({ columns, rows }) {
    const share = columns.reduce((n, c) => n + (c.width || 1), 0);
    const widths = columns.map((c) => (full * (c.width || 1)) / share);
    const xs = widths.map((_, i) => MARGIN + widths.slice(0, i).reduce((a, b) => a + b, 0));
    const cellLines = (cells, face) => cells.map((cell, i) => wrap(cell, widths[i] - 6, fits(face, 9)));
    const drawRow = (cells, face) => {
      const wrapped = cellLines(cells, face);
      const height = Math.max(1, ...wrapped.map((l) => l.length)) * 11 + 5;
      return { height, draw: () => {
        wrapped.forEach((ls, i) => ls.forEach((l, k) => write(l, xs[i] + 2, y - 2 - k * 11, { face })));
        y -= height;
        page.drawLine({ start: { x: MARGIN, y: y + 1 }, end: { x: MARGIN + full, y: y + 1 }, thickness: 0.5, color: RULE });
      } };
    };
    const head = () => drawRow(columns.map((c) => c.head), bold).draw();
    const headHeight = drawRow(columns.map((c) => c.head), bold).height;
    room(headHeight + 16);
    head();
    for (const cells of rows) {
      const row = drawRow(cells.map((c) => (c == null ? "" : String(c))), font);
      if (y - row.height < bottom) { newPage(); head(); }
      row.draw();
    }
    y -= 10;
  }

  pages.forEach((p, i) => {
    const foot = writable(font, `${title} · page ${i + 1} of ${pages.length}`);
    p.drawText(foot, { x: W - MARGIN - font.widthOfTextAtSize(foot, 8), y: MARGIN - 4, size: 8, font, color: GREY });
  });
  return pages.length;
}

/** A report as a PDF of its own (addReport): its bytes. */
export async function reportPdf(report) {
  const pdf = await PDFDocument.create();
  pdf.setTitle(report.title);
  await addReport(pdf, report);
  return pdf.save();
}

/** A table as CSV text: a header line, then a line a row (exports.js's writer). */
export const csv = (columns, rows) => csvOf([columns, ...rows]);

/** A table as an Excel workbook of one sheet named `name`: its bytes (xlsx.js's writer). */
export const xlsx = (name, columns, rows) => workbook([{ name, rows: [columns, ...rows] }]);
