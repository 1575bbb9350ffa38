// Recognized text (OCR): the words the program reads off a sheet's picture with its engine, each
// { text, x, y, w, h, conf } in points from the sheet's top left as it is drawn; kept as the
// sidecar beside the drawing, laid on the sheet as text that can be found and selected, and
// written into the PDF as an invisible text layer (text render mode 3) over the scan.

const finite = (n) => typeof n === "number" && Number.isFinite(n);

/** The words setWords was given that can be placed: a text and a box of some size. */
export function cleanWords(list) {
  return (Array.isArray(list) ? list : [])
    .filter((w) => w && typeof w.text === "string" && w.text.trim() && [w.x, w.y, w.w, w.h].every(finite) && w.w > 0 && w.h > 0)
    .map((w) => ({ text: w.text.trim(), x: w.x, y: w.y, w: w.w, h: w.h, conf: finite(w.conf) ? w.conf : 0 }));
}

/** Where a title block usually stands on a sheet (its lower right), as [x0, y0, x1, y1] in
 *  points from its top left: what a quiet run reads for the sheet's number. */
export const titleRegion = (width, height) => [width * 0.5, height * 0.6, width, height];

/** A word's baseline in PDF space: where it starts, its direction, its length, and its size
 *  (its box's height); `toPdf([x, y])` maps the sheet's top-left points to PDF space. */
export function baseline(w, toPdf) {
  const [x0, y0] = toPdf([w.x, w.y + 0.8 * w.h]);
  const [x1, y1] = toPdf([w.x + w.w, w.y + 0.8 * w.h]);
  const length = Math.hypot(x1 - x0, y1 - y0) || 1e-6;
  return { x: x0, y: y0, ux: (x1 - x0) / length, uy: (y1 - y0) / length, length, size: w.h };
}

/** The words as pdf.js text content ({ items, styles }), for the sheet's selectable text: a
 *  space between the words of a line, a line's end after its last, so copied text reads as they do. */
export function textContent(words, toPdf) {
  const items = [];
  const item = (str, b) => ({ str, dir: "ltr", width: b.length, height: b.size, hasEOL: false, fontName: "ocr",
    transform: [b.size * b.ux, b.size * b.uy, -b.size * b.uy, b.size * b.ux, b.x, b.y] });
  words.forEach((w, k) => {
    const b = baseline(w, toPdf);
    items.push(item(w.text, b));
    const next = words[k + 1];
    if (!next) return;
    const gap = next.x - (w.x + w.w);
    if (Math.abs(next.y + next.h - w.y - w.h) < Math.min(w.h, next.h) / 2 && gap > -w.h / 2) {
      items.push(item(" ", baseline({ ...w, x: w.x + w.w, w: Math.max(gap, 1e-3) }, toPdf)));
    } else items[items.length - 1].hasEOL = true;
  });
  return { items, styles: { ocr: { fontFamily: "sans-serif", ascent: 0.8, descent: -0.2, vertical: false } } };
}

const n4 = (n) => String(Math.round(n * 10000) / 10000);

/**
 * The operators of an invisible text layer holding the words, each stretched over its box, in
 * `font` (a pdf-lib font) named `key` in the page's resources; letters the font can't write
 * stand as "?".
 */
export function textLayer(words, toPdf, font, key) {
  const out = ["q", "BT", "3 Tr", `/${key} 1 Tf`];
  for (const w of words) {
    const text = [...w.text].map((ch) => { try { font.encodeText(ch); return ch; } catch { return "?"; } }).join("");
    const b = baseline(w, toPdf);
    const stretch = b.length / Math.max(1e-6, font.widthOfTextAtSize(text, b.size));
    const m = [b.size * stretch * b.ux, b.size * stretch * b.uy, -b.size * b.uy, b.size * b.ux, b.x, b.y];
    out.push(m.map(n4).join(" ") + " Tm", font.encodeText(text).toString() + " Tj");
  }
  out.push("ET", "Q");
  return out.join("\n");
}

/** The words left once those under the areas ([x0, y0, x1, y1], PDF space) are gone: a word goes
 *  when its middle lies in one. */
export function wordsOutside(words, areas, toPdf) {
  return words.filter((w) => {
    const [x, y] = toPdf([w.x + w.w / 2, w.y + w.h / 2]);
    return !areas.some((r) => x >= r[0] && x <= r[2] && y >= r[1] && y <= r[3]);
  });
}

/** The sidecar's text for the document `name`: the sheets read (kept ones only), with how they
 *  were read; "" when none is kept. */
export function sidecarText(name, sheets) {
  const list = [...sheets].filter(([, s]) => s.keep).sort(([a], [b]) => a - b)
    .map(([page, s]) => ({ page, engine: s.engine, dpi: s.dpi, region: s.region, words: s.words }));
  return list.length ? JSON.stringify({ v: 1, file: String(name || ""), sheets: list }) : "";
}

/** The sheets a sidecar keeps (page → { words, engine, dpi, region, keep }), a title block read
 *  to no words among them; none from text it can't read. */
export function readSidecar(text) {
  const sheets = new Map();
  let o;
  try {
    o = JSON.parse(String(text || ""));
  } catch {
    return sheets;
  }
  for (const s of (o && o.v === 1 && Array.isArray(o.sheets) ? o.sheets : [])) {
    if (s && Number.isInteger(s.page) && s.page >= 0 && Array.isArray(s.words))
      sheets.set(s.page, { words: cleanWords(s.words), engine: String(s.engine || ""), dpi: Number(s.dpi) || 0, region: !!s.region, keep: true });
  }
  return sheets;
}
