// The reports the page writes as PDFs of their own with pdf-lib (the RFI log, the site report, the
// area program's code summary), laid out in flowing pages of a paper size: wrapped text in the
// standard Helvetica, tables whose heading row comes again on each page, rows of pictures with
// their captions, and a footer with the page's number on every page.

/** Paper sizes in points, upright. */
export const PAPERS = { letter: [612, 792], a4: [595.28, 841.89], tabloid: [792, 1224], a3: [841.89, 1190.55] };

/** Text the standard fonts can write: characters WinAnsi lacks become "?", tabs spaces. */
export function plain(text, font) {
  const known = new Set(font.getCharacterSet());
  return [...String(text ?? "").replace(/\t/g, " ").replace(/\r\n?/g, "\n")]
    .map((c) => (c === "\n" || known.has(c.codePointAt(0)) ? c : "?")).join("");
}

/** The lines of `text` no wider than `width` as `measure(text)` measures them: its own lines, each
 *  broken between words, a word longer than a line broken between its characters. */
export function wrap(text, width, measure) {
  const out = [];
  for (const para of String(text ?? "").split("\n")) {
    let line = "";
    for (const word of para.split(/ +/)) {
      const next = line ? line + " " + word : word;
      if (measure(next) <= width) { line = next; continue; }
      if (line) out.push(line);
      line = "";
      let rest = word;
      while (measure(rest) > width && rest.length > 1) {
        let n = rest.length - 1;
        while (n > 1 && measure(rest.slice(0, n)) > width) n--;
        out.push(rest.slice(0, n));
        rest = rest.slice(n);
      }
      line = rest;
    }
    out.push(line);
  }
  return out;
}

/** A report being laid out: `lib` is pdf-lib, `pdf` the document it writes into. */
export class Report {
  constructor(lib, pdf, { paper = "letter", landscape = false, margin = 40, footer = "" } = {}) {
    const [w, h] = PAPERS[paper] || PAPERS.letter;
    Object.assign(this, { lib, pdf, margin, footer, size: landscape ? [h, w] : [w, h], pages: [] });
  }

  /** Embeds the fonts; call once before laying anything out. */
  async start() {
    this.regular = await this.pdf.embedFont(this.lib.StandardFonts.Helvetica);
    this.bold = await this.pdf.embedFont(this.lib.StandardFonts.HelveticaBold);
    this.addPage();
    return this;
  }

  get width() { return this.size[0] - 2 * this.margin; }

  addPage() {
    this.page = this.pdf.addPage(this.size);
    this.pages.push(this.page);
    this.y = this.size[1] - this.margin;
  }

  /** Goes to a new page unless `height` points still fit on this one (or it is still empty). */
  need(height) {
    if (this.y - height < this.margin + 18 && this.y < this.size[1] - this.margin) this.addPage();
  }

  gap(height) { this.y -= height; }

  lines(text, { size = 10, bold = false, width = this.width }) {
    const font = bold ? this.bold : this.regular;
    return wrap(plain(text, font), width, (s) => font.widthOfTextAtSize(s, size));
  }

  /** A paragraph: wrapped, going on over pages as it must. */
  text(text, { size = 10, bold = false, color = [0, 0, 0], indent = 0, after = 4 } = {}) {
    const font = bold ? this.bold : this.regular, lead = size * 1.25;
    for (const line of this.lines(text, { size, bold, width: this.width - indent })) {
      this.need(lead);
      this.y -= lead;
      this.page.drawText(line, { x: this.margin + indent, y: this.y + size * 0.22, size, font, color: this.lib.rgb(...color) });
    }
    this.y -= after;
  }

  /** A rule across the page. */
  rule(color = [0.7, 0.7, 0.7]) {
    this.need(6);
    this.y -= 3;
    this.page.drawLine({ start: { x: this.margin, y: this.y }, end: { x: this.margin + this.width, y: this.y }, thickness: 0.5, color: this.lib.rgb(...color) });
    this.y -= 3;
  }

  /**
   * A table: `columns` [{ title, share }] (shares of the width), `rows` of cell texts; a row that
   * doesn't fit goes to the next page with the heading row again. `colour(row, column)` may give a
   * cell's text colour.
   */
  table(columns, rows, { size = 8.5, colour = () => null } = {}) {
    const total = columns.reduce((s, c) => s + c.share, 0);
    const widths = columns.map((c) => (c.share / total) * this.width);
    const pad = 3, lead = size * 1.25;
    const cells = (texts, bold) => texts.map((t, i) => this.lines(t, { size, bold, width: widths[i] - 2 * pad }));
    const draw = (lines, bold, shade, row) => {
      const height = Math.max(...lines.map((l) => l.length)) * lead + 2 * pad;
      const top = this.y;
      if (shade) this.page.drawRectangle({ x: this.margin, y: top - height, width: this.width, height, color: this.lib.rgb(...shade) });
      let x = this.margin;
      lines.forEach((cell, i) => {
        const color = this.lib.rgb(...((row !== null && colour(row, i)) || [0, 0, 0]));
        cell.forEach((line, k) => this.page.drawText(line, { x: x + pad, y: top - pad - (k + 1) * lead + size * 0.22, size, font: bold ? this.bold : this.regular, color }));
        x += widths[i];
      });
      this.y = top - height;
      this.page.drawLine({ start: { x: this.margin, y: this.y }, end: { x: this.margin + this.width, y: this.y }, thickness: 0.4, color: this.lib.rgb(0.75, 0.75, 0.75) });
      return height;
    };
    const head = cells(columns.map((c) => c.title), true);
    const headHeight = Math.max(...head.map((l) => l.length)) * lead + 2 * pad;
    const heading = () => draw(head, true, [0.9, 0.9, 0.9], null);
    this.need(headHeight * 2);
    heading();
    rows.forEach((row, r) => {
      const lines = cells(row, false);
      const height = Math.max(...lines.map((l) => l.length)) * lead + 2 * pad;
      if (this.y - height < this.margin + 18) { this.addPage(); heading(); }
      draw(lines, false, null, r);
    });
    this.y -= 6;
  }

  /** Pictures `perRow` to a row ([{ image, caption }], image as pdf-lib embedded it, or null for
   *  one this copy lacks), each fitted in its cell with its caption under it. */
  pictures(items, perRow) {
    const gap = 10, cell = (this.width - gap * (perRow - 1)) / perRow, size = 8;
    for (let i = 0; i < items.length; i += perRow) {
      const row = items.slice(i, i + perRow).map((p) => {
        const fit = p.image ? Math.min(cell / p.image.width, (cell * 0.75) / p.image.height) : 0;
        return { ...p, w: p.image ? p.image.width * fit : cell, h: p.image ? p.image.height * fit : 24, caption: this.lines(p.caption || "", { size, width: cell }) };
      });
      const height = Math.max(...row.map((p) => p.h + (p.caption.join("") ? p.caption.length * size * 1.25 + 2 : 0))) + gap;
      this.need(height);
      row.forEach((p, k) => {
        const x = this.margin + k * (cell + gap), top = this.y;
        if (p.image) this.page.drawImage(p.image, { x, y: top - p.h, width: p.w, height: p.h });
        else {
          this.page.drawRectangle({ x, y: top - p.h, width: p.w, height: p.h, borderColor: this.lib.rgb(0.7, 0.7, 0.7), borderWidth: 0.5 });
          this.page.drawText("This photo isn't in this copy.", { x: x + 4, y: top - 15, size, font: this.regular, color: this.lib.rgb(0.4, 0.4, 0.4) });
        }
        p.caption.forEach((line, j) => this.page.drawText(line, { x, y: top - p.h - 2 - (j + 1) * size * 1.25 + size * 0.22, size, font: this.regular, color: this.lib.rgb(0.2, 0.2, 0.2) }));
      });
      this.y -= height;
    }
  }

  /** Writes each page's footer (the report's name, "Page n of m"); answers how many pages. */
  end() {
    const n = this.pages.length, size = 8;
    this.pages.forEach((page, i) => {
      const right = `Page ${i + 1} of ${n}`;
      page.drawText(plain(this.footer, this.regular), { x: this.margin, y: this.margin / 2, size, font: this.regular, color: this.lib.rgb(0.4, 0.4, 0.4) });
      page.drawText(right, { x: this.size[0] - this.margin - this.regular.widthOfTextAtSize(right, size), y: this.margin / 2, size, font: this.regular, color: this.lib.rgb(0.4, 0.4, 0.4) });
    });
    return n;
  }
}

/** Sends a report's bytes to the file the program chose (the document scheme's export PUT);
 *  answers { ok, status, message }. */
export async function putExport(url, bytes) {
  try {
    const answer = await fetch(url + "?export", { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
    return { ok: answer.ok, status: answer.status, message: answer.ok ? "" : await answer.text() };
  } catch (error) {
    return { ok: false, status: 0, message: String((error && error.message) || error) };
  }
}

/** Today as the page writes a date: yyyy-mm-dd, local. */
export function today(at = new Date()) {
  const two = (n) => String(n).padStart(2, "0");
  return `${at.getFullYear()}-${two(at.getMonth() + 1)}-${two(at.getDate())}`;
}

/** Base64 of bytes (the workbook writer's). */
export { base64 } from "./xlsx.js";

/** Bytes of base64. */
export function unbase64(text) {
  const raw = atob(String(text || ""));
  const out = new Uint8Array(raw.length);
  for (let i = 0; i < raw.length; i++) out[i] = raw.charCodeAt(i);
  return out;
}
