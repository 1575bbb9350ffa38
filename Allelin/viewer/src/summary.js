// The markups summary (Export ▸ Markups Summary PDF): pages listing the document's markups sheet
// by sheet, each with its subject, author, time, status, layer and words (a measure's value),
// added after the sheets of the document as Save writes it.

// pdf-lib: the page's vendored copy, the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");

const PAGE = [792, 612], MARGIN = 36, SIZE = 8.5, LEAD = 10.5;
/** The columns: heading, width (points; the last takes what is left), what a markup shows. */
const COLUMNS = [
  ["#", 26, (m, n) => String(n)],
  ["Subject", 120, (m) => m.subject || m.type],
  ["Author", 90, (m) => m.author],
  ["Modified", 82, (m) => when(m.modified)],
  ["Status", 62, (m) => m.status || "None"],
  ["Layer", 80, (m) => m.layer],
  ["Comments", 0, (m) => m.contents],
];

/** A model time (ISO, UTC) as local "YYYY-MM-DD HH:MM"; "" when there is none. */
function when(iso) {
  const at = new Date(iso);
  if (!iso || Number.isNaN(at.getTime())) return "";
  const two = (n) => String(n).padStart(2, "0");
  return `${at.getFullYear()}-${two(at.getMonth() + 1)}-${two(at.getDate())} ${two(at.getHours())}:${two(at.getMinutes())}`;
}

/** Lines of text no wider than `width` in a font at SIZE: broken at spaces where words allow,
 *  else within a word. */
function wrap(font, text, width) {
  const lines = [];
  for (const paragraph of String(text).split(/\r?\n/)) {
    let line = "";
    for (const word of paragraph.split(" ")) {
      let next = line ? line + " " + word : word;
      if (line && font.widthOfTextAtSize(next, SIZE) > width) {
        lines.push(line);
        next = word;
      }
      while (font.widthOfTextAtSize(next, SIZE) > width && next.length > 1) {
        let n = next.length - 1;
        while (n > 1 && font.widthOfTextAtSize(next.slice(0, n), SIZE) > width) n--;
        lines.push(next.slice(0, n));
        next = next.slice(n);
      }
      line = next;
    }
    lines.push(line);
  }
  return lines;
}

/**
 * Adds the summary's pages to a document pdf-lib loaded: `markups` (the model's, legends left
 * out), `sheets` (each sheet's name), `name` (the document's). Answers how many pages it added.
 */
export async function addSummary(pdf, { markups, sheets, name }) {
  const plain = await pdf.embedFont(lib.StandardFonts.Helvetica), bold = await pdf.embedFont(lib.StandardFonts.HelveticaBold);
  const known = new Set(plain.getCharacterSet());
  const clean = (text) => [...String(text ?? "")].map((ch) => (ch === "\n" || known.has(ch.codePointAt(0)) ? ch : "?")).join("");
  const listed = markups.filter((m) => m.type !== "legend" && sheets[m.page] !== undefined);
  const widths = COLUMNS.map(([, w]) => w);
  widths[widths.length - 1] = PAGE[0] - 2 * MARGIN - widths.reduce((a, b) => a + b, 0);
  let page = null, y = 0, added = 0;
  const fresh = () => {
    page = pdf.addPage(PAGE);
    added++;
    y = PAGE[1] - MARGIN;
  };
  /** A line of text from the left margin, its top at y, and `gap` below it. */
  const line = (words, size, font, gap) => {
    page.drawText(clean(words), { x: MARGIN, y: y - size, size, font });
    y -= size + gap;
  };
  /** A row of cells (wrapped), starting a page when it doesn't fit; a heading row on grey. */
  const row = (cells, head = false, again = null) => {
    const lines = cells.map((cell, i) => wrap(head ? bold : plain, clean(cell), widths[i] - 6));
    const height = Math.max(...lines.map((l) => l.length)) * LEAD + 4;
    if (y - height < MARGIN) {
      fresh();
      if (again) again();
    }
    if (head) page.drawRectangle({ x: MARGIN, y: y - height, width: PAGE[0] - 2 * MARGIN, height, color: lib.rgb(0.9, 0.9, 0.9) });
    let x = MARGIN;
    lines.forEach((cellLines, i) => {
      cellLines.forEach((line, k) => page.drawText(line, { x: x + 3, y: y - 2 - SIZE - k * LEAD, size: SIZE, font: head ? bold : plain }));
      x += widths[i];
    });
    y -= height;
    page.drawLine({ start: { x: MARGIN, y }, end: { x: PAGE[0] - MARGIN, y }, thickness: 0.5, color: lib.rgb(0.6, 0.6, 0.6) });
  };
  const heads = COLUMNS.map(([h]) => h);
  const count = (n, what) => `${n} ${what}${n === 1 ? "" : "s"}`;
  fresh();
  line("Markups Summary", 16, bold, 6);
  line(`${name || "Drawing"}: ${count(listed.length, "markup")} on ${count(new Set(listed.map((m) => m.page)).size, "sheet")}, ${when(new Date().toISOString())}`, 10, plain, 8);
  let n = 0;
  for (const [index, sheet] of sheets.entries()) {
    const list = listed.filter((m) => m.page === index);
    if (!list.length) continue;
    if (y - 4 * LEAD - 24 < MARGIN) fresh();
    const title = `Sheet ${sheet}: ${count(list.length, "markup")}`;
    const again = () => { line(title + " (continued)", 11, bold, 6); row(heads, true); };
    y -= 10;
    line(title, 11, bold, 6);
    row(heads, true);
    for (const m of list) {
      n++;
      row(COLUMNS.map(([, , value]) => value(m, n) || ""), false, again);
    }
  }
  return added;
}
