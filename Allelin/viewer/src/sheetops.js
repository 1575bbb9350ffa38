// The sheets' own rules and the writing of a document whose sheets changed: which sheets a call
// names, where moved and inserted sheets go, the page labels that follow them, margins and corners
// as the user sees a turned sheet, and the new PDF written with pdf-lib. Each change answers
// { bytes, order } as ctx.replaceDocument takes them: `order` gives, for each new sheet, the old
// sheet it was (-1 for a new one).
//
// Page labels: a sheet whose label is its own number (or none) is numbered by its place; any other
// label is its own and goes where the sheet goes. The PDF's /PageLabels is written again after
// each change (none when no sheet has a label of its own).

// pdf-lib: the page's vendored copy (the one viewer.js loads); the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFDocument, PDFHexString, PDFName, PDFNumber, PDFPage, degrees, rgb, LineCapStyle } = lib;

/** The papers the sheet tools offer, in points (portrait). */
export const PAPERS = [
  ["letter", "Letter (8.5 × 11 in)", 612, 792],
  ["legal", "Legal (8.5 × 14 in)", 612, 1008],
  ["tabloid", "Tabloid (11 × 17 in)", 792, 1224],
  ["archA", "ARCH A (9 × 12 in)", 648, 864],
  ["archB", "ARCH B (12 × 18 in)", 864, 1296],
  ["archC", "ARCH C (18 × 24 in)", 1296, 1728],
  ["archD", "ARCH D (24 × 36 in)", 1728, 2592],
  ["archE", "ARCH E (36 × 48 in)", 2592, 3456],
  ["a4", "A4 (210 × 297 mm)", 595.28, 841.89],
  ["a3", "A3 (297 × 420 mm)", 841.89, 1190.55],
  ["a2", "A2 (420 × 594 mm)", 1190.55, 1683.78],
  ["a1", "A1 (594 × 841 mm)", 1683.78, 2383.94],
  ["a0", "A0 (841 × 1189 mm)", 2383.94, 3370.39],
].map(([key, title, width, height]) => ({ key, title, width, height }));

/** A paper's [width, height]: the given size, else the named paper's; turned to `portrait`
 *  (true, false, or null to keep it as it is). */
export function paperSize(spec, portrait = null) {
  const known = PAPERS.find((p) => p.key === spec.paper);
  let w = Number(spec.width) || (known && known.width), h = Number(spec.height) || (known && known.height);
  if (!(w > 0 && h > 0)) throw new Error(`There's no paper called "${spec.paper}".`);
  if (portrait !== null && (w > h) === portrait) [w, h] = [h, w];
  return [w, h];
}

/** The sheet a call names: a number, or { index, id } as PageOps.SheetRef makes it. */
export function sheetOf(ref, count) {
  const i = ref !== null && typeof ref === "object" ? ref.index : ref;
  if (!(Number.isInteger(i) && i >= 0 && i < count)) throw new Error(`Sheet ${Number.isInteger(i) ? i + 1 : "?"} isn't in the document.`);
  return i;
}

/** The sheets a call names, each once, in the document's order. */
export function sheetsOf(refs, count) {
  const list = [...new Set([].concat(refs ?? []).map((r) => sheetOf(r, count)))].sort((a, b) => a - b);
  if (list.length === 0) throw new Error("No sheets were chosen.");
  return list;
}

/** Where inserted sheets go: { after: ref }, { before: ref }, { end: true } or a place. */
export function placeOf(at, count) {
  if (at && typeof at === "object") {
    if (at.after !== undefined && at.after !== null) return sheetOf(at.after, count) + 1;
    if (at.before !== undefined && at.before !== null) return sheetOf(at.before, count);
    return count;
  }
  return Number.isInteger(at) ? Math.min(count, Math.max(0, at)) : count;
}

/** The new order when `moved` go to `to`: a place among the sheets that stay (a number), before
 *  one of them ({ before: ref }), or the end ({ end: true }); they keep their own order. */
export function moveOrder(count, moved, to) {
  const rest = [...Array(count).keys()].filter((i) => !moved.includes(i));
  let at = rest.length;
  if (Number.isInteger(to)) at = Math.min(rest.length, Math.max(0, to));
  else if (to && to.before !== undefined) {
    at = rest.indexOf(sheetOf(to.before, count));
    if (at < 0) throw new Error("Sheets can't be moved before one of themselves.");
  }
  return [...rest.slice(0, at), ...moved, ...rest.slice(at)];
}

/** A sheet's label as it travels: its own text, or null for one numbered by its place. */
export const ownLabel = (label, index) => (label && label !== String(index + 1) ? String(label) : null);

/** The /PageLabels ranges for the sheets' labels (text or null): [start, text or null (numbered
 *  from start + 1)]. */
export function labelRanges(labels) {
  const out = [];
  labels.forEach((text, i) => {
    if (text) out.push([i, text]);
    else if (i === 0 || labels[i - 1]) out.push([i, null]);
  });
  return out;
}

/** Sides of a sheet as seen, by its turn: which side of the PDF box each seen side is. */
const SIDES = {
  0: { top: "top", right: "right", bottom: "bottom", left: "left" },
  90: { top: "left", right: "top", bottom: "right", left: "bottom" },
  180: { top: "bottom", right: "left", bottom: "top", left: "right" },
  270: { top: "right", right: "bottom", bottom: "left", left: "top" },
};

/** A turn as the PDF keeps it: 0, 90, 180 or 270. */
export const turn = (degrees) => ((Math.round(Number(degrees) / 90) * 90) % 360 + 360) % 360;

/** The size [width, height] of a box [x0, y0, x1, y1] as seen on a sheet turned so. */
export function seenSize(box, rotation) {
  const w = box[2] - box[0], h = box[3] - box[1];
  return turn(rotation) % 180 ? [h, w] : [w, h];
}

/** The PDF point at (sx, sy) points right of and below a box's top left corner as seen. */
export function seenAt(box, rotation, sx, sy) {
  const [x0, y0, x1, y1] = box;
  switch (turn(rotation)) {
    case 90: return [x0 + sy, y0 + sx];
    case 180: return [x1 - sx, y0 + sy];
    case 270: return [x1 - sy, y1 - sx];
    default: return [x0 + sx, y1 - sy];
  }
}

/** The box round two points. */
const around = ([ax, ay], [bx, by]) => [Math.min(ax, bx), Math.min(ay, by), Math.max(ax, bx), Math.max(ay, by)];

/** How far a rectangle sits inside a box, as seen: { top, bottom, left, right } in points. */
export function marginsOf(box, rect, rotation) {
  const [x0, y0, x1, y1] = around([rect.x0, rect.y0], [rect.x1, rect.y1]);
  const pdf = { left: x0 - box[0], right: box[2] - x1, bottom: y0 - box[1], top: box[3] - y1 };
  const sides = SIDES[turn(rotation)];
  return Object.fromEntries(Object.keys(sides).map((s) => [s, Math.max(0, pdf[sides[s]])]));
}

/** A crop of a box as Crop Pages asks it: { how: "margins", top, bottom, left, right } (as seen),
 *  { how: "size", width, height } (as seen, centred), or { how: "reset" } (the whole `media`). */
export function cropBox(box, media, spec, rotation, sheet) {
  let out;
  if (spec.how === "reset") out = media;
  else if (spec.how === "size") {
    const [w, h] = turn(rotation) % 180 ? [spec.height, spec.width] : [spec.width, spec.height];
    const cx = (box[0] + box[2]) / 2, cy = (box[1] + box[3]) / 2;
    out = [Math.max(media[0], cx - w / 2), Math.max(media[1], cy - h / 2), Math.min(media[2], cx + w / 2), Math.min(media[3], cy + h / 2)];
  } else {
    const sides = SIDES[turn(rotation)], inset = {};
    for (const s of Object.keys(sides)) inset[sides[s]] = Math.max(0, Number(spec[s]) || 0);
    out = [box[0] + inset.left, box[1] + inset.bottom, box[2] - inset.right, box[3] - inset.top];
  }
  if (!(out[2] - out[0] >= 1 && out[3] - out[1] >= 1)) throw new Error(`The crop leaves nothing of sheet ${sheet + 1}.`);
  return out;
}

/**
 * How Resize Pages lays a sheet's shown part (`box`, PDF space) on a paper seen `paper` =
 * [width, height]: the media box of the new sheet and the matrix [s, 0, 0, s, e, f] its content
 * (and its markups) take: scaled to fit unless `keep`, centred or at the top left as seen.
 */
export function resizeLayout(box, rotation, paper, keep, topLeft) {
  const [mw, mh] = turn(rotation) % 180 ? [paper[1], paper[0]] : paper;
  const bw = box[2] - box[0], bh = box[3] - box[1];
  const s = keep ? 1 : Math.min(mw / bw, mh / bh);
  const media = [0, 0, mw, mh];
  let ox = (mw - s * bw) / 2, oy = (mh - s * bh) / 2;
  if (topLeft) {
    const corner = seenAt(media, rotation, 0, 0), own = seenAt([0, 0, s * bw, s * bh], rotation, 0, 0);
    [ox, oy] = [corner[0] - own[0], corner[1] - own[1]];
  }
  return { media, matrix: [s, 0, 0, s, ox - s * box[0], oy - s * box[1]] };
}

/** Where Apply Stamp to Every Sheet puts a stamp of size [w, h] as seen (the page lays a stamp's
 *  words upright in its box as seen) on a sheet (its shown `box` and turn): a corner or the
 *  centre, `margin` points in from the edges as seen. */
export function stampRect(box, rotation, size, position, margin) {
  const [sw, sh] = size;
  const [bw, bh] = seenSize(box, rotation);
  const x = /Left/.test(position) ? margin : /Right/.test(position) ? bw - margin - sw : (bw - sw) / 2;
  const y = /^top/.test(position) ? margin : /^bottom/.test(position) ? bh - margin - sh : (bh - sh) / 2;
  return around(seenAt(box, rotation, x, y), seenAt(box, rotation, x + sw, y + sh));
}

// ---- writing ------------------------------------------------------------------------------

const rect = ({ x, y, width, height }) => around([x, y], [x + width, y + height]);
const toBox = ([x0, y0, x1, y1]) => [x0, y0, x1 - x0, y1 - y0];

/** A sheet's media box and the part of it shown (its crop box inside the media box), PDF space. */
export function boxesOf(page) {
  const media = rect(page.getMediaBox()), crop = rect(page.getCropBox());
  return { media, shown: [Math.max(media[0], crop[0]), Math.max(media[1], crop[1]), Math.min(media[2], crop[2]), Math.min(media[3], crop[3])] };
}

/** A document pdf-lib is loading, once loaded; an encrypted one can't be. */
export async function loaded(loading) {
  try {
    return await loading;
  } catch (error) {
    throw /is encrypted/.test(error.message) ? new Error("The PDF is encrypted: its sheets can't be changed.") : error;
  }
}

/** Loads a document for writing. */
export const load = (bytes) => loaded(PDFDocument.load(bytes, { updateMetadata: false }));

const save = (pdf) => pdf.save({ addDefaultPage: false, updateFieldAppearances: false });

/** Lays `pages` as the document's sheets, in order: one page tree, each page holding what it
 *  took from the tree before (its boxes, turn and resources). */
function arrange(pdf, pages) {
  const rootRef = pdf.catalog.get(PDFName.of("Pages"));
  for (const page of pages) {
    for (const key of ["MediaBox", "CropBox", "Rotate", "Resources"].map((k) => PDFName.of(k))) {
      const value = page.node.has(key) ? null : page.node.getInheritableAttribute(key);
      if (value) page.node.set(key, value);
    }
    page.node.setParent(rootRef);
  }
  const root = pdf.catalog.Pages();
  root.set(PDFName.of("Kids"), pdf.context.obj(pages.map((p) => p.ref)));
  root.set(PDFName.of("Count"), PDFNumber.of(pages.length));
}

/** Writes the sheets' labels (text or null) as the document's /PageLabels. */
export function writeLabels(pdf, labels) {
  const key = PDFName.of("PageLabels");
  if (!labels.some(Boolean)) { pdf.catalog.delete(key); return; }
  const nums = labelRanges(labels).flatMap(([at, text]) =>
    [at, pdf.context.obj(text ? { P: PDFHexString.fromText(text) } : { S: "D", St: at + 1 })]);
  pdf.catalog.set(key, pdf.context.obj({ Nums: nums }));
}

/**
 * The document `pdf` (loaded by pdf-lib, its sheets labelled `labels`) written again with the
 * sheets `build(pdf, pages)` answers, in order: { page, from: old index or -1, label?: its own
 * text or null }.
 */
export async function compose(pdf, labels, build) {
  const sheets = await build(pdf, pdf.getPages());
  if (sheets.length === 0) throw new Error("A document needs at least one sheet.");
  arrange(pdf, sheets.map((s) => s.page));
  writeLabels(pdf, sheets.map((s) => (s.label !== undefined ? s.label : ownLabel(labels[s.from], s.from))));
  return { bytes: await save(pdf), order: sheets.map((s) => s.from) };
}

const kept = (pages) => pages.map((page, from) => ({ page, from }));

/** Deletes sheets. */
export const deleteSheets = (pdf, labels, gone) =>
  compose(pdf, labels, (pdf, pages) => kept(pages).filter((s) => !gone.includes(s.from)));

/** Moves sheets (see moveOrder). */
export const moveSheets = (pdf, labels, moved, to) =>
  compose(pdf, labels, (pdf, pages) => moveOrder(pages.length, moved, to).map((from) => ({ page: pages[from], from })));

/** Turns sheets by a multiple of 90 degrees (clockwise as seen). */
export const rotateSheets = (pdf, labels, sheets, by) => compose(pdf, labels, (pdf, pages) => {
  for (const i of sheets) pages[i].setRotation(degrees(turn(pages[i].getRotation().angle + Number(by))));
  return kept(pages);
});

/** Puts new sheets at a place: `make(pdf, pages)` answers them as { page, label }. */
export const insertSheets = (pdf, labels, at, make) => compose(pdf, labels, async (pdf, pages) => {
  const fresh = (await make(pdf, pages)).map((s) => ({ ...s, from: -1, label: s.label || null }));
  const old = kept(pages);
  return [...old.slice(0, at), ...fresh, ...old.slice(at)];
});

/** The sheets of another document (loaded, with its labels), copied in. */
export const copiedFrom = (source, labels) => async (pdf) => {
  const pages = await pdf.copyPages(source, source.getPageIndices());
  return pages.map((page, i) => ({ page, label: labels[i] ?? null }));
};

/** Whether a sheet's size is metric (a whole number of millimetres, not of half inches). */
export function metric([w]) {
  const mm = (w / 72) * 25.4;
  return Math.abs(mm - Math.round(mm)) < 0.2 && Math.abs(w / 72 - Math.round((w / 72) * 2) / 2) > 0.02;
}

/** A blank page of the seen size [w, h], ruled as `ruling` ("plain", "grid", "lined", "dots"):
 *  in quarter inches, or in 5 mm on a metric sheet. */
export function blankPage(pdf, [w, h], ruling) {
  const page = PDFPage.create(pdf);
  page.setSize(w, h);
  const line = (a, b, extra = {}) => page.drawLine({ start: { x: a[0], y: a[1] }, end: { x: b[0], y: b[1] }, thickness: 0.5, color: rgb(0.68, 0.8, 0.93), ...extra });
  const step = metric([w, h]) ? (5 * 72) / 25.4 : 18;
  if (ruling === "grid") {
    for (let x = step; x < w; x += step) line([x, 0], [x, h]);
    for (let y = step; y < h; y += step) line([0, y], [w, y]);
  } else if (ruling === "lined") {
    for (let y = h - 4 * step; y > 2 * step; y -= step * 4 / 3) line([2 * step, y], [w - 2 * step, y]);
  } else if (ruling === "dots") {
    // A dash of no length with round ends is a dot: one row is one line.
    for (let y = step; y < h; y += step) line([step, y], [w, y], { thickness: 1.5, color: rgb(0.55, 0.55, 0.55), dashArray: [0, step], lineCap: LineCapStyle.Round });
  }
  return page;
}

/** A blank sheet like another: its boxes and its turn. */
export function likePage(pdf, other) {
  const page = PDFPage.create(pdf);
  const { media, shown } = boxesOf(other);
  page.setMediaBox(...toBox(media));
  page.setCropBox(...toBox(shown));
  page.setRotation(other.getRotation());
  return page;
}

/** The resolution a picture's file gives (a PNG's pHYs, a JPEG's JFIF density), in dots per
 *  inch; null when it gives none. */
export function pictureDpi(bytes) {
  const view = new DataView(bytes.buffer, bytes.byteOffset, bytes.byteLength);
  const text = (at, n) => String.fromCharCode(...bytes.subarray(at, at + n));
  if (bytes[0] === 0x89 && text(1, 3) === "PNG") {
    for (let at = 8; at + 8 <= bytes.length; at += 12 + view.getUint32(at)) {
      const type = text(at + 4, 4);
      if (type === "IDAT") break;
      if (type === "pHYs" && bytes[at + 16] === 1) return Math.round(view.getUint32(at + 8) * 0.0254);
    }
  } else if (bytes[0] === 0xff && bytes[1] === 0xd8) {
    for (let at = 2; at + 4 <= bytes.length && bytes[at] === 0xff && bytes[at + 1] !== 0xda; at += 2 + view.getUint16(at + 2)) {
      if (bytes[at + 1] !== 0xe0 || text(at + 4, 5) !== "JFIF\0") continue;
      const units = bytes[at + 11], density = view.getUint16(at + 12);
      if (density > 1 && (units === 1 || units === 2)) return units === 1 ? density : Math.round(density * 2.54);
    }
  }
  return null;
}

/** A sheet holding a picture (JPEG or PNG bytes) at `dpi` (its file's own, else this): `sheet(w, h)` answers, for the
 *  picture's size in points, the sheet [w, h] it is fitted into, centred (never enlarged), or null
 *  for a sheet of the picture's own size. */
export async function picturePage(pdf, bytes, dpi, sheet) {
  const jpeg = bytes[0] === 0xff && bytes[1] === 0xd8;
  const png = bytes[0] === 0x89 && bytes[1] === 0x50;
  if (!jpeg && !png) throw new Error("A picture is neither a JPEG nor a PNG.");
  const image = jpeg ? await pdf.embedJpg(bytes) : await pdf.embedPng(bytes);
  const own = pictureDpi(bytes) || dpi;
  const pw = (image.width * 72) / own, ph = (image.height * 72) / own;
  const [w, h] = sheet(pw, ph) || [pw, ph];
  const s = Math.min(1, w / pw, h / ph);
  const page = PDFPage.create(pdf);
  page.setSize(w, h);
  const place = { x: (w - pw * s) / 2, y: (h - ph * s) / 2, width: pw * s, height: ph * s };
  // A PNG's transparency shows white.
  if (png) page.drawRectangle({ ...place, color: rgb(1, 1, 1) });
  page.drawImage(image, place);
  return page;
}

/** Crops sheets (see cropBox). */
export const cropSheets = (pdf, labels, sheets, spec) => compose(pdf, labels, (pdf, pages) => {
  for (const i of sheets) {
    const { media, shown } = boxesOf(pages[i]);
    pages[i].setCropBox(...toBox(cropBox(shown, media, spec, pages[i].getRotation().angle, i)));
  }
  return kept(pages);
});

/** Puts sheets on a paper (see resizeLayout): their content and annotations moved with them.
 *  Answers the matrix each sheet's content took too (`moved`: sheet → matrix). */
export async function resizeSheets(pdf, labels, sheets, spec) {
  const moved = new Map();
  const result = await compose(pdf, labels, (_, pages) => {
    for (const i of sheets) {
      const page = pages[i], rotation = page.getRotation().angle;
      const { shown } = boxesOf(page);
      const [w, h] = seenSize(shown, rotation);
      const portrait = spec.orientation === "portrait" ? true : spec.orientation === "landscape" ? false : w <= h;
      const { media, matrix } = resizeLayout(shown, rotation, paperSize(spec, portrait), !!spec.keep, !!spec.topLeft);
      page.scaleContent(matrix[0], matrix[3]);
      page.translateContent(matrix[4], matrix[5]);
      moveAnnotations(pdf, page, matrix);
      page.setMediaBox(...toBox(media));
      page.setCropBox(...toBox(media));
      for (const key of ["BleedBox", "TrimBox", "ArtBox"]) page.node.delete(PDFName.of(key));
      moved.set(i, matrix);
    }
    return kept(pages);
  });
  return { ...result, moved };
}

/** Moves a page's annotations by the matrix [s, 0, 0, s, e, f]: their boxes and points. */
function moveAnnotations(pdf, page, [s, , , , e, f]) {
  const annots = page.node.Annots();
  for (let i = 0; annots && i < annots.size(); i++) {
    const annot = annots.lookup(i);
    if (!annot || !annot.get) continue;
    for (const key of ["Rect", "QuadPoints", "Vertices", "L", "CL", "InkList"]) {
      const value = annot.lookup(PDFName.of(key));
      if (value && value.asArray) annot.set(PDFName.of(key), pdf.context.obj(mapPairs(value, s, e, f)));
    }
  }
}

/** The numbers of a PDF array (or an array of arrays) as x, y pairs moved by s·p + (e, f). */
function mapPairs(array, s, e, f) {
  return array.asArray().map((item, i) => {
    const value = array.lookup(i);
    if (value.asArray) return mapPairs(value, s, e, f);
    return s * value.asNumber() + (i % 2 ? f : e);
  });
}

/** A document of some sheets of `source` only (Extract, Copy Sheets), with their labels. The
 *  annotations Save wrote for the markups `ids` lose their names, so they stay the sheets' own
 *  wherever the sheets go (a later Save takes out only the annotations of its model's markups). */
export async function sheetsOnly(source, labels, sheets, ids = new Set()) {
  const pdf = await PDFDocument.create();
  for (const page of await pdf.copyPages(source, sheets)) {
    const annots = page.node.Annots();
    for (let i = 0; annots && i < annots.size(); i++) {
      const annot = annots.lookup(i), nm = annot && annot.lookup && annot.lookup(PDFName.of("NM"));
      if (nm && nm.decodeText && ids.has(nm.decodeText())) annot.delete(PDFName.of("NM"));
    }
    pdf.addPage(page);
  }
  writeLabels(pdf, sheets.map((i) => ownLabel(labels[i], i)));
  return save(pdf);
}
