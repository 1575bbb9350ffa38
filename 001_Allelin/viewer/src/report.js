// The reports the set's work writes: pages of a titled report in a PDF (the transmittal, the set's
// markups summary, the set check, the issue review, a bulletin's letter and transmittal, the
// resubmittal report), and one table as CSV text or as an Excel workbook.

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

/** Lines of `text` no wider than `width` (as `measure` measures), broken at spaces and new lines;
 *  a word too long for a line starts a line of its own and is broken where it fills it. */
export function wrap(text, width, measure) {
  const lines = [];
  for (const paragraph of String(text ?? "").split(/\r?\n/)) {
    let line = "";
    for (let word of paragraph.split(" ")) {
      const next = line ? line + " " + word : word;
      if (measure(next) <= width) { line = next; continue; }
      if (line) lines.push(line);
      while (measure(word) > width && word.length > 1) {
        let cut = word.length - 1;
        while (cut > 1 && measure(word.slice(0, cut)) > width) cut--;
        lines.push(word.slice(0, cut));
        word = word.slice(cut);
      }
      line = word;
    }
    lines.push(line);
  }
  return lines;
}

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

/** A table as CSV text: a header line, then a line a row, fields quoted where they must be. */
export function csv(columns, rows) {
  const field = (v) => {
    const s = v == null ? "" : String(v);
    return /[",\r\n]/.test(s) ? `"${s.replace(/"/g, '""')}"` : s;
  };
  return [columns, ...rows].map((r) => r.map(field).join(",")).join("\r\n") + "\r\n";
}

// ---- an Excel workbook: one sheet, in a zip whose files are stored as they are ---------------

const CRC = Array.from({ length: 256 }, (_, n) => {
  let c = n;
  for (let k = 0; k < 8; k++) c = c & 1 ? 0xedb88320 ^ (c >>> 1) : c >>> 1;
  return c >>> 0;
});
const crc32 = (bytes) => {
  let c = 0xffffffff;
  for (const b of bytes) c = CRC[(c ^ b) & 0xff] ^ (c >>> 8);
  return (c ^ 0xffffffff) >>> 0;
};

/** A zip of the files ([name, text]) stored without compression: its bytes. */
export function zip(files) {
  const enc = new TextEncoder(), parts = [], central = [];
  let at = 0;
  const le = (n, size) => Array.from({ length: size }, (_, i) => (n >>> (8 * i)) & 0xff);
  for (const [name, text] of files) {
    const data = enc.encode(text), path = enc.encode(name), crc = crc32(data);
    const common = [...le(20, 2), ...le(0, 2), ...le(0, 2), ...le(0, 2), ...le(0x21, 2), ...le(crc, 4), ...le(data.length, 4), ...le(data.length, 4), ...le(path.length, 2), ...le(0, 2)];
    parts.push(Uint8Array.from([...le(0x04034b50, 4), ...common]), path, data);
    central.push(Uint8Array.from([...le(0x02014b50, 4), ...le(20, 2), ...common, ...le(0, 2), ...le(0, 2), ...le(0, 2), ...le(0, 4), ...le(at, 4)]), path);
    at += 30 + path.length + data.length;
  }
  const size = central.reduce((n, p) => n + p.length, 0);
  const end = Uint8Array.from([...le(0x06054b50, 4), ...le(0, 4), ...le(files.length, 2), ...le(files.length, 2), ...le(size, 4), ...le(at, 4), ...le(0, 2)]);
  const all = [...parts, ...central, end], out = new Uint8Array(all.reduce((n, p) => n + p.length, 0));
  all.reduce((o, p) => { out.set(p, o); return o + p.length; }, 0);
  return out;
}

const xml = (s) => String(s).replace(/[&<>"]/g, (c) => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;" })[c])
  // Characters XML 1.0 can't hold are left out.
  .replace(/[\u0000-\u0008\u000B\u000C\u000E-\u001F]/g, "");

/** A column's letters: 0 → A, 26 → AA. */
const letters = (i) => (i < 26 ? String.fromCharCode(65 + i) : letters(Math.floor(i / 26) - 1) + letters(i % 26));

/** A table as an Excel workbook of one sheet named `name` (header row bold, frozen): its bytes.
 *  Numbers stay numbers, the rest is text. */
export function xlsx(name, columns, rows) {
  const cell = (v, r, c, head) => {
    const ref = letters(c) + (r + 1);
    if (typeof v === "number" && Number.isFinite(v)) return `<c r="${ref}"><v>${v}</v></c>`;
    return `<c r="${ref}" t="inlineStr"${head ? ' s="1"' : ""}><is><t xml:space="preserve">${xml(v ?? "")}</t></is></c>`;
  };
  const data = [columns, ...rows].map((row, r) => `<row r="${r + 1}">${row.map((v, c) => cell(v, r, c, r === 0)).join("")}</row>`).join("");
  const main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
  const head = '<?xml version="1.0" encoding="UTF-8" standalone="yes"?>';
  return zip([
    ["[Content_Types].xml", `${head}<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/><Override PartName="/xl/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"/></Types>`],
    ["_rels/.rels", `${head}<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="${rel}/officeDocument" Target="xl/workbook.xml"/></Relationships>`],
    ["xl/workbook.xml", `${head}<workbook xmlns="${main}" xmlns:r="${rel}"><sheets><sheet name="${xml(name.slice(0, 31))}" sheetId="1" r:id="rId1"/></sheets></workbook>`],
    ["xl/_rels/workbook.xml.rels", `${head}<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="${rel}/worksheet" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Type="${rel}/styles" Target="styles.xml"/></Relationships>`],
    ["xl/styles.xml", `${head}<styleSheet xmlns="${main}"><fonts count="2"><font><sz val="11"/><name val="Calibri"/></font><font><b/><sz val="11"/><name val="Calibri"/></font></fonts><fills count="2"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill></fills><borders count="1"><border/></borders><cellStyleXfs count="1"><xf/></cellStyleXfs><cellXfs count="2"><xf fontId="0"/><xf fontId="1" applyFont="1"/></cellXfs></styleSheet>`],
    ["xl/worksheets/sheet1.xml", `${head}<worksheet xmlns="${main}"><sheetViews><sheetView workbookViewId="0"><pane ySplit="1" topLeftCell="A2" activePane="bottomLeft" state="frozen"/></sheetView></sheetViews><sheetData>${data}</sheetData></worksheet>`],
  ]);
}

/** Bytes as base64 text. */
export function base64(bytes) {
  let s = "";
  for (let i = 0; i < bytes.length; i += 0x8000) s += String.fromCharCode(...bytes.subarray(i, i + 0x8000));
  return btoa(s);
}
