// The print copy: the chosen sheets of the document (as Save writes it, markups as annotations)
// laid on the chosen paper by pdf-lib, as the print dialog's options ask (PrintModel.PageOptions):
// fitted, at actual size or a percentage, tiled over several papers, turned to the paper, in
// colour or grey, the drawing as vectors or as pictures, the markups and form fields drawn on it
// from their appearances, and the markups summary after the sheets. The program prints the copy
// (CUPS lp) or draws its pages to a printer.

// pdf-lib's low-level classes: the page's vendored copy; the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const {
  PDFArray, PDFDict, PDFName, PDFNumber, PDFRef, PDFStream, StandardFonts, clip, concatTransformationMatrix,
  drawObject, endPath, fill, lineTo, moveTo, popGraphicsState, pushGraphicsState, rectangle, setFillingGrayscaleColor,
  setGraphicsState, setLineWidth, stroke,
} = lib;

const name = (key) => PDFName.of(key);
/** How far tiles overlap, in points (half an inch), and how long a crop mark is. */
const OVERLAP = 36, MARK = 9;
const num = (obj) => (obj instanceof PDFNumber ? obj.asNumber() : 0);

/** The paper of a sheet: the paper asked for, else the printer's fallback paper, else the sheet's
 *  own size; its margin (18 points where the printer doesn't say; none on the sheet's own size). */
export function paperOf(o, sheet) {
  if (o.paper && o.paper.width > 0 && o.paper.height > 0) return { width: o.paper.width, height: o.paper.height, margin: o.paper.margin ?? 18 };
  if (Array.isArray(o.fallbackPaper) && o.fallbackPaper[0] > 0 && o.fallbackPaper[1] > 0) return { width: o.fallbackPaper[0], height: o.fallbackPaper[1], margin: 18 };
  return { width: sheet.width, height: sheet.height, margin: 0 };
}

/**
 * Where a sheet (its size as shown) goes on the paper: a quarter turn clockwise when it stands the
 * other way to the paper (autoRotate), the scale (fit: the most that fits inside the margins;
 * actual: 1; custom: percent), its size so, and for each paper printed the place of its bottom
 * left corner: centred on one paper, or (tile, not fitted, too big for one) cut over papers, row
 * by row from its top left, each overlapping the one before by half an inch.
 */
export function layout(sheet, paper, o = {}) {
  const m = paper.margin, aw = paper.width - 2 * m, ah = paper.height - 2 * m;
  const turn = o.autoRotate !== false && sheet.width !== sheet.height && (sheet.width > sheet.height) !== (aw > ah) ? 90 : 0;
  const w = turn ? sheet.height : sheet.width, h = turn ? sheet.width : sheet.height;
  const fitted = o.scale !== "actual" && o.scale !== "custom";
  const scale = fitted ? Math.min(aw / w, ah / h) : o.scale === "actual" ? 1 : (Number(o.percent) || 100) / 100;
  const width = w * scale, height = h * scale;
  const tiles = [];
  if (o.tile && !fitted && (width > aw + 0.01 || height > ah + 0.01)) {
    const cols = Math.ceil((width - OVERLAP) / (aw - OVERLAP) - 1e-6), rows = Math.ceil((height - OVERLAP) / (ah - OVERLAP) - 1e-6);
    for (let r = 0; r < rows; r++) {
      for (let c = 0; c < cols; c++) tiles.push({ x: m - c * (aw - OVERLAP), y: paper.height - m + r * (ah - OVERLAP) - height });
    }
  } else {
    tiles.push({ x: m + (aw - width) / 2, y: m + (ah - height) / 2 });
  }
  return { turn, scale, width, height, tiles };
}

/** A clockwise turn (0, 90, 180, 270) of a box w × h as a matrix, its bottom left kept at 0,0. */
function turned(angle, w, h) {
  switch (((angle % 360) + 360) % 360) {
    case 90: return [0, -1, 1, 0, 0, w];
    case 180: return [-1, 0, 0, -1, w, h];
    case 270: return [0, 1, -1, 0, h, 0];
    default: return [1, 0, 0, 1, 0, 0];
  }
}

/** The matrix that lays an appearance (its box, as its own matrix turns it) on the annotation's
 *  rectangle, as a reader draws it. */
function fitAppearance(bbox, matrix, rect) {
  const [a, b, c, d, e, f] = matrix || [1, 0, 0, 1, 0, 0];
  const xs = [], ys = [];
  for (const [x, y] of [[bbox[0], bbox[1]], [bbox[2], bbox[1]], [bbox[0], bbox[3]], [bbox[2], bbox[3]]]) {
    xs.push(a * x + c * y + e);
    ys.push(b * x + d * y + f);
  }
  const x0 = Math.min(...xs), y0 = Math.min(...ys), x1 = Math.max(...xs), y1 = Math.max(...ys);
  const rx0 = Math.min(rect[0], rect[2]), ry0 = Math.min(rect[1], rect[3]);
  const sx = x1 > x0 ? Math.abs(rect[2] - rect[0]) / (x1 - x0) : 1, sy = y1 > y0 ? Math.abs(rect[3] - rect[1]) / (y1 - y0) : 1;
  return [sx, 0, 0, sy, rx0 - x0 * sx, ry0 - y0 * sy];
}

const numbers = (arr) => (arr instanceof PDFArray ? arr.asArray().map(num) : null);

/** The appearances to print on a page: the markups' (unless left out), form fields' (unless
 *  left out), and the other annotations marked for printing, none hidden; each its stream and
 *  the matrix that lays it on the page. */
function appearances(pdf, page, o, ids) {
  const { context } = pdf;
  const list = page.node.Annots();
  const out = [];
  for (let i = 0; list && i < list.size(); i++) {
    const annot = context.lookup(list.get(i));
    if (!(annot instanceof PDFDict)) continue;
    const subtype = annot.get(name("Subtype"));
    const flags = num(annot.lookup(name("F")));
    const id = annot.lookup(name("NM"));
    const ours = !!(id && id.decodeText && ids.has(id.decodeText()));
    if (flags & 2 || subtype === name("Popup")) continue;
    if (ours ? o.markups === false : subtype === name("Widget") ? o.forms === false : !(flags & 4)) continue;
    const ap = annot.lookupMaybe(name("AP"), PDFDict);
    let normal = ap && ap.get(name("N"));
    const states = normal && context.lookup(normal);
    if (states instanceof PDFDict && !(states instanceof PDFStream)) normal = states.get(annot.get(name("AS")) || name("Off"));
    const stream = normal && context.lookup(normal);
    const rect = numbers(annot.lookup(name("Rect")));
    if (!(normal instanceof PDFRef) || !(stream instanceof PDFStream) || !rect) continue;
    const bbox = numbers(stream.dict.lookup(name("BBox")));
    if (bbox) out.push({ ref: normal, matrix: fitAppearance(bbox, numbers(stream.dict.lookup(name("Matrix"))), rect) });
  }
  return out;
}

const cm = (m) => concatTransformationMatrix(...m);

/**
 * Composes the print copy in `pdf` (pdf-lib, the document with its markups written as Save writes
 * them) and answers its bytes. `o`: PrintModel's options ({ sheets, markups, forms, summary, scale,
 * percent, tile, autoRotate, paper, fallbackPaper, colour, raster }). `hooks`: `ids` (the markups'
 * ids), `progress(done, total)`, `raster(index, dpi)` (the sheet as pictures: [{ jpg, top, height }]
 * in points down the sheet as shown) for a drawing printed as pictures (o.raster, its dpi; or
 * `hooks.dpi` when the document's own drawing can't be embedded), `summary` (lines of text).
 */
export async function compose(pdf, o, hooks) {
  const pages = pdf.getPages();
  const own = pages.map((p) => [p.node.get(name("Contents")), p.node.get(name("Annots"))]);
  const sheets = (Array.isArray(o.sheets) ? o.sheets : pages.map((_, i) => i)).filter((i) => Number.isInteger(i) && i >= 0 && i < pages.length);
  if (!sheets.length) throw new Error("No sheet to print.");
  const gray = o.colour === "gray" || o.colour === "grayDrawing"
    ? pdf.context.register(pdf.context.obj({ Type: "ExtGState", BM: "Saturation" })) : null;
  const dpi = Number(o.raster) > 0 ? Number(o.raster) : hooks.dpi || 0;
  let paper = null;
  for (const [n, index] of sheets.entries()) {
    const page = pages[index];
    const box = page.getCropBox();
    const rotate = ((page.getRotation().angle % 360) + 360) % 360;
    const sheet = rotate % 180 ? { width: box.height, height: box.width } : { width: box.width, height: box.height };
    paper = paperOf(o, sheet);
    const place = layout(sheet, paper, o);
    const drawing = dpi
      ? await Promise.all((await hooks.raster(index, dpi)).map(async (s) => ({ ...s, image: await pdf.embedJpg(s.jpg) })))
      : page.node.Contents() ? await pdf.embedPage(page, { left: box.x, bottom: box.y, right: box.x + box.width, top: box.y + box.height }) : null;
    const marks = appearances(pdf, page, o, hooks.ids);
    const toSheet = (tile) => [cm([place.scale, 0, 0, place.scale, tile.x, tile.y]), cm(turned(place.turn, sheet.width, sheet.height))];
    const toPage = [cm(turned(rotate, box.width, box.height)), cm([1, 0, 0, 1, -box.x, -box.y])];
    for (const tile of place.tiles) {
      const out = pdf.addPage([paper.width, paper.height]);
      const m = paper.margin;
      const ops = [pushGraphicsState(), rectangle(m, m, paper.width - 2 * m, paper.height - 2 * m), clip(), endPath()];
      ops.push(pushGraphicsState(), ...toSheet(tile));
      if (Array.isArray(drawing)) {
        for (const strip of drawing) {
          const key = out.node.newXObject("Im", strip.image.ref);
          ops.push(pushGraphicsState(), cm([sheet.width, 0, 0, strip.height, 0, sheet.height - strip.top - strip.height]), drawObject(key), popGraphicsState());
        }
      } else if (drawing) {
        await drawing.embed();
        ops.push(pushGraphicsState(), cm(turned(rotate, box.width, box.height)), drawObject(out.node.newXObject("Sheet", drawing.ref)), popGraphicsState());
      }
      ops.push(popGraphicsState());
      const grey = () => ops.push(pushGraphicsState(), setGraphicsState(out.node.newExtGState("Grey", gray)), setFillingGrayscaleColor(1),
        rectangle(m, m, paper.width - 2 * m, paper.height - 2 * m), fill(), popGraphicsState());
      if (o.colour === "grayDrawing") grey();
      ops.push(pushGraphicsState(), ...toSheet(tile), ...toPage);
      for (const mark of marks) ops.push(pushGraphicsState(), cm(mark.matrix), drawObject(out.node.newXObject("Mark", mark.ref)), popGraphicsState());
      ops.push(popGraphicsState());
      if (o.colour === "gray") grey();
      ops.push(popGraphicsState());
      if (place.tiles.length > 1) ops.push(...cropMarks(paper));
      out.pushOperators(...ops);
    }
    if (hooks.progress) hooks.progress(n + 1, sheets.length);
  }
  if (o.summary && hooks.summary && hooks.summary.length) await summary(pdf, hooks.summary, paper);
  for (let i = pages.length - 1; i >= 0; i--) drop(pdf, i, own[i]);
  for (const key of ["Outlines", "PageLabels", "AcroForm", "Names", "Dests", "OpenAction", "PageMode", "StructTreeRoot"]) pdf.catalog.delete(name(key));
  return pdf.save();
}

// The printable part's corners marked in the margin, where a tile is cut to meet the next.
function cropMarks({ width, height, margin: m }) {
  const ops = [pushGraphicsState(), setLineWidth(0.5)];
  for (const [x, y, dx, dy] of [[m, m, -1, -1], [width - m, m, 1, -1], [m, height - m, -1, 1], [width - m, height - m, 1, 1]]) {
    ops.push(moveTo(x + dx * 2, y), lineTo(x + dx * (2 + MARK), y), moveTo(x, y + dy * 2), lineTo(x, y + dy * (2 + MARK)));
  }
  ops.push(stroke(), popGraphicsState());
  return ops;
}

// A sheet printed: out of the copy, with its own content and annotations (the copy draws them
// from copies of its own, and the appearances).
function drop(pdf, index, [contents, annots]) {
  const { context } = pdf;
  const ref = pdf.getPage(index).ref;
  pdf.removePage(index);
  for (const list of [contents, annots]) {
    const items = context.lookup(list);
    for (const item of items instanceof PDFArray ? items.asArray() : []) if (item instanceof PDFRef) context.delete(item);
    if (list instanceof PDFRef) context.delete(list);
  }
  context.delete(ref);
}

/** Only what the standard fonts can write (Latin-1). */
const latin = (s) => String(s ?? "").replace(/[^\x20-\x7E\xA0-\xFF]/g, "?");

/** The markups summary: its lines written down papers of the last sheet's paper, wrapped. */
async function summary(pdf, lines, paper) {
  const font = await pdf.embedFont(StandardFonts.Helvetica);
  const bold = await pdf.embedFont(StandardFonts.HelveticaBold);
  const m = Math.max(paper.margin, 36), width = paper.width - 2 * m;
  let page = null, y = 0;
  for (const line of lines) {
    const face = line.bold ? bold : font, size = line.bold ? 12 : 9;
    const words = latin(line.text).split(" ");
    const rows = [];
    for (const word of words) {
      const next = rows.length ? rows[rows.length - 1] + " " + word : word;
      if (rows.length && face.widthOfTextAtSize(next, size) <= width) rows[rows.length - 1] = next;
      else rows.push(word);
    }
    for (const row of rows) {
      if (!page || y < m + size) { page = pdf.addPage([paper.width, paper.height]); y = paper.height - m - size; }
      page.drawText(row, { x: m, y, size, font: face });
      y -= size * 1.35;
    }
    if (line.bold) y -= 4;
  }
}
