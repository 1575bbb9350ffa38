// The document tools' writing with pdf-lib (doctools.js runs it): sheets copied into new files
// (split, combine) with their labels and bookmarks, annotations drawn into the sheets (flatten),
// headers and footers drawn onto sheets, a file made smaller (thumbnails,
// other programs' private data, attachments, markups, shared copies, unused objects,
// pictures drawn finer than asked), and sheets replaced by a picture of themselves (rasterize).
//
// Headers and footers drawn into a sheet (those that can be taken off again are markups:
// doctools.js) go in a content stream of their own, marked as a pagination artifact, in Helvetica.

import { ownLabel, seenSize, writeLabels } from "./sheetops.js";

// pdf-lib: the page's vendored copy (the one viewer.js loads); the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const {
  PDFDocument, PDFName, PDFDict, PDFArray, PDFRef, PDFStream, PDFRawStream, PDFNumber, PDFHexString,
  PDFObjectCopier, JpegEmbedder, StandardFontEmbedder, StandardFonts, decodePDFRawStream,
} = lib;

const N = (key) => PDFName.of(key);
const fmt = (n) => String(Math.round(n * 1000) / 1000);

/** The embedded file that keeps the markups (annots.js): a tool that drops attachments keeps it. */
export const MARKUPS_FILE = "allelin-markups.json";

/** Loads a document for writing; `what` names it when it can't be (an encrypted one). */
export async function loadPdf(bytes, what = "The document") {
  try {
    return await PDFDocument.load(bytes, { updateMetadata: false });
  } catch (error) {
    throw /is encrypted/.test(error.message) ? new Error(`${what} is encrypted, so it can't be rewritten.`) : error;
  }
}

/** A document's bytes, with object streams. */
export const savePdf = (pdf) => pdf.save({ useObjectStreams: true, addDefaultPage: false, updateFieldAppearances: false });

/** The object a value points at (itself when it is no reference). */
export const resolve = (pdf, value) => (value instanceof PDFRef ? pdf.context.lookup(value) : value);

/** A name's text, or "". */
export const nameOf = (value) => (value instanceof PDFName ? value.decodeText() : "");

/** A stream's decoded bytes. */
function contentsOf(stream) {
  if (stream instanceof PDFRawStream) return decodePDFRawStream(stream).decode();
  return stream.getUnencodedContents ? stream.getUnencodedContents() : stream.getContents();
}

/** Writes bookmarks ({ title, page (from 0, -1 for none), items }) as the document's outline. */
export function writeOutline(pdf, items) {
  if (!items.length) return;
  const { context } = pdf;
  const pages = pdf.getPages();
  const build = (list, parent) => {
    const refs = list.map(() => context.nextRef());
    list.forEach((item, i) => {
      const dict = { Title: PDFHexString.fromText(String(item.title ?? "")), Parent: parent };
      if (i > 0) dict.Prev = refs[i - 1];
      if (i + 1 < refs.length) dict.Next = refs[i + 1];
      if (item.page >= 0 && item.page < pages.length) dict.Dest = [pages[item.page].ref, "XYZ", null, null, null];
      const kids = build(item.items || [], refs[i]);
      if (kids.length) Object.assign(dict, { First: kids[0], Last: kids[kids.length - 1], Count: -kids.length });
      context.assign(refs[i], context.obj(dict));
    });
    return refs;
  };
  const root = context.nextRef();
  const top = build(items, root);
  context.assign(root, context.obj({ Type: "Outlines", First: top[0], Last: top[top.length - 1], Count: top.length }));
  pdf.catalog.set(N("Outlines"), root);
}

/** The sheets `pages` of `src` as a new document, with their own labels, the bookmarks given
 *  (pointing at the new sheets), and their form fields and layers. */
export async function extractSheets(src, pages, labels, bookmarks = []) {
  const out = await PDFDocument.create({ updateMetadata: false });
  for (const page of await out.copyPages(src, pages)) out.addPage(page);
  writeLabels(out, pages.map((p) => ownLabel(labels[p], p)));
  writeOutline(out, bookmarks);
  gatherFieldsAndLayers(out);
  return savePdf(out);
}

/**
 * Gives a document made of copied sheets the form fields and layers those sheets hold: the
 * fields their widgets belong to (the top of each field's tree) in the form, and the optional
 * content groups their drawing and annotations name in the layers, all on.
 */
export function gatherFieldsAndLayers(pdf) {
  const fields = new Set(), layers = new Set(), seen = new Set();
  const visit = (value, depth) => {
    if (depth > 64) return;
    if (value instanceof PDFRef) {
      if (seen.has(value)) return;
      seen.add(value);
      const object = pdf.context.lookup(value);
      const dict = object instanceof PDFStream ? object.dict : object;
      if (dict instanceof PDFDict && nameOf(dict.get(N("Type"))) === "OCG") layers.add(value);
      visit(object, depth + 1);
    } else if (value instanceof PDFDict) {
      for (const [key, v] of value.entries()) if (key.decodeText() !== "Parent" && key.decodeText() !== "P") visit(v, depth + 1);
    } else if (value instanceof PDFArray) value.asArray().forEach((v) => visit(v, depth + 1));
    else if (value instanceof PDFStream) visit(value.dict, depth + 1);
  };
  for (const page of pdf.getPages()) {
    visit(page.node.get(N("Resources")), 0);
    const annots = resolve(pdf, page.node.get(N("Annots")));
    for (const ref of annots instanceof PDFArray ? annots.asArray() : []) {
      visit(ref, 0);
      let field = ref;
      for (let up = 0; up < 32; up++) {
        const dict = resolve(pdf, field);
        const parent = dict instanceof PDFDict ? dict.get(N("Parent")) : null;
        if (!(parent instanceof PDFRef)) break;
        field = parent;
      }
      const top = resolve(pdf, field);
      if (top instanceof PDFDict && (top.has(N("FT")) || nameOf(top.get(N("Subtype"))) === "Widget")) fields.add(field);
    }
  }
  if (fields.size) pdf.catalog.set(N("AcroForm"), pdf.context.obj({ Fields: [...fields] }));
  if (layers.size) pdf.catalog.set(N("OCProperties"), pdf.context.obj({ OCGs: [...layers], D: { Name: PDFHexString.fromText("Layers"), Order: [...layers], ON: [...layers] } }));
}

/** Appends every sheet of `src` to `out`; answers where they start. */
export async function appendSheets(out, src) {
  const at = out.getPageCount();
  for (const page of await out.copyPages(src, src.getPageIndices())) out.addPage(page);
  return at;
}

// ---- drawing into a sheet ---------------------------------------------------------------------

/** A new content stream at the end of the sheet's. */
function addStream(pdf, page, text) {
  const ref = pdf.context.register(pdf.context.flateStream(text));
  page.node.addContentStream(ref);
  return ref;
}

/** Keeps the sheet's own drawing in q … Q, so what is drawn after it starts afresh. */
function wrapSheet(pdf, page) {
  page.node.normalize();
  const stream = (text) => pdf.context.register(pdf.context.flateStream(text));
  page.node.wrapContentStreams(stream("q\n"), stream("\nQ\n"));
}

/** The normal appearance of an annotation (the one its state picks), or null. */
function appearanceOf(pdf, annot) {
  const ap = resolve(pdf, annot.get(N("AP")));
  if (!(ap instanceof PDFDict)) return null;
  const normal = ap.get(N("N"));
  const value = resolve(pdf, normal);
  if (value instanceof PDFStream) return normal instanceof PDFRef ? normal : pdf.context.register(value);
  if (value instanceof PDFDict) {
    const state = annot.get(N("AS"));
    const picked = state ? value.get(state) : null;
    return resolve(pdf, picked) instanceof PDFStream ? picked : null;
  }
  return null;
}

const numbers = (pdf, value, count) => {
  const array = resolve(pdf, value);
  if (!(array instanceof PDFArray) || array.size() < count) return null;
  const out = array.asArray().map((v) => { const n = resolve(pdf, v); return n instanceof PDFNumber ? n.asNumber() : NaN; });
  return out.some(Number.isNaN) ? null : out;
};

/** Maps a point by a PDF matrix. */
const apply = (m, x, y) => [m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]];

/** The matrix that draws an appearance (its box through its own matrix) into the annotation's
 *  rectangle, as a reader places it; null when either has no area. */
export function placement(rect, bbox, matrix = [1, 0, 0, 1, 0, 0]) {
  const corners = [[bbox[0], bbox[1]], [bbox[2], bbox[1]], [bbox[0], bbox[3]], [bbox[2], bbox[3]]].map(([x, y]) => apply(matrix, x, y));
  const xs = corners.map((c) => c[0]), ys = corners.map((c) => c[1]);
  const [bx0, by0, bx1, by1] = [Math.min(...xs), Math.min(...ys), Math.max(...xs), Math.max(...ys)];
  const [rx0, ry0, rx1, ry1] = [Math.min(rect[0], rect[2]), Math.min(rect[1], rect[3]), Math.max(rect[0], rect[2]), Math.max(rect[1], rect[3])];
  if (bx1 - bx0 <= 0 || by1 - by0 <= 0 || rx1 - rx0 <= 0 || ry1 - ry0 <= 0) return null;
  const sx = (rx1 - rx0) / (bx1 - bx0), sy = (ry1 - ry0) / (by1 - by0);
  return [sx, 0, 0, sy, rx0 - bx0 * sx, ry0 - by0 * sy];
}

/** Which annotations a flatten draws: the markups; links and form fields stay, popups go. */
const markupsOnly = (subtype) => (subtype === "Link" || subtype === "Widget" ? "keep" : subtype === "Popup" ? "drop" : "draw");

/**
 * Draws annotations into their sheets and takes them off: `take(subtype)` says "draw", "drop" or
 * "keep". A hidden one, or one with no appearance, is dropped without drawing. Answers how many
 * were drawn.
 */
export function flattenAnnotations(pdf, take = markupsOnly) {
  let drawn = 0;
  for (const page of pdf.getPages()) {
    const annots = resolve(pdf, page.node.get(N("Annots")));
    if (!(annots instanceof PDFArray)) continue;
    const keep = [], draws = [];
    for (const ref of annots.asArray()) {
      const annot = resolve(pdf, ref);
      if (!(annot instanceof PDFDict)) continue;
      const what = take(nameOf(annot.get(N("Subtype"))));
      if (what === "keep") { keep.push(ref); continue; }
      if (what !== "draw") continue;
      const flags = resolve(pdf, annot.get(N("F")));
      if (flags instanceof PDFNumber && (flags.asNumber() & (2 | 32))) continue;
      const ap = appearanceOf(pdf, annot);
      const form = ap && resolve(pdf, ap);
      const rect = numbers(pdf, annot.get(N("Rect")), 4);
      const bbox = form && numbers(pdf, form.dict.get(N("BBox")), 4);
      const m = rect && bbox && placement(rect, bbox, numbers(pdf, form.dict.get(N("Matrix")), 6) || undefined);
      if (!m) continue;
      form.dict.set(N("Type"), N("XObject"));
      form.dict.set(N("Subtype"), N("Form"));
      draws.push([ap, m]);
    }
    if (draws.length) {
      wrapSheet(pdf, page);
      const ops = draws.map(([ap, m]) => `q ${m.map(fmt).join(" ")} cm ${page.node.newXObject("Flat", ap)} Do Q`);
      addStream(pdf, page, ops.join("\n"));
      drawn += draws.length;
    }
    if (keep.length) page.node.set(N("Annots"), pdf.context.obj(keep));
    else page.node.delete(N("Annots"));
  }
  return drawn;
}

// ---- headers and footers ------------------------------------------------------------------

/** Maps a point of the sheet as seen (from its seen bottom left, y up) into PDF space, for the
 *  shown box [x0, y0, x1, y1] turned by `rotation` (clockwise as seen). */
function seenToPdf([x0, y0, x1, y1], rotation, u, v) {
  switch (((rotation % 360) + 360) % 360) {
    case 90: return [x1 - v, y0 + u];
    case 180: return [x1 - u, y1 - v];
    case 270: return [x0 + v, y1 - u];
    default: return [x0 + u, y0 + v];
  }
}

/**
 * Where each line of six zones' texts goes on a sheet as seen: { text, u, v } (the baseline's
 * start), `width(text)` measuring a line at `size`. Headers hang from the top margin, footers
 * stand on the bottom one.
 */
function layoutZones(zones, [w, h], size, margin, width) {
  const lines = [];
  zones.forEach((text, z) => {
    const rows = String(text || "").split(/\r?\n/).filter((r) => r.trim());
    rows.forEach((row, k) => {
      const v = z < 3 ? h - margin - size * 0.8 - k * size * 1.2 : margin + (rows.length - 1 - k) * size * 1.2;
      const tw = width(row);
      const u = z % 3 === 0 ? margin : z % 3 === 1 ? (w - tw) / 2 : w - margin - tw;
      lines.push({ text: row, u, v, footer: z >= 3 });
    });
  });
  return lines;
}

/**
 * Each zone's text as a box on a sheet, in PDF space: [{ zone, text, rect, align, valign }], its
 * lines measured by `width(line)`; headers hang from the top margin, footers stand on the bottom
 * one, as the sheet (shown box `box`, turned `rotation`) is seen.
 */
export function zoneBoxes(zones, box, rotation, size, margin, width) {
  const [w, h] = seenSize(box, rotation);
  const out = [];
  zones.forEach((text, z) => {
    const rows = String(text || "").split(/\r?\n/).filter((r) => r.trim());
    if (!rows.length) return;
    const bw = Math.max(...rows.map(width)) * 1.1 + 2, bh = rows.length * size * 1.2;
    const u = z % 3 === 0 ? margin : z % 3 === 1 ? (w - bw) / 2 : w - margin - bw;
    const v = z < 3 ? h - margin - bh : margin;
    const [ax, ay] = seenToPdf(box, rotation, u, v), [bx, by] = seenToPdf(box, rotation, u + bw, v + bh);
    const rect = [Math.min(ax, bx), Math.min(ay, by), Math.max(ax, bx), Math.max(ay, by)].map((n) => Math.round(n * 100) / 100);
    out.push({ zone: z, text: rows.join("\n"), rect, align: ["left", "center", "right"][z % 3], valign: z < 3 ? "top" : "bottom" });
  });
  return out;
}

/** Text Helvetica can write: what it has no glyph for becomes "?". */
const writable = (font, text) => {
  const set = new Set(font.getCharacterSet());
  return [...text].map((ch) => (set.has(ch.codePointAt(0)) ? ch : "?")).join("");
};

/** The width of a line of Helvetica at `size` points. */
export const textWidth = (text, size) => StandardFontEmbedder.for(StandardFonts.Helvetica).widthOfTextAtSize(text, size);

/**
 * Draws a sheet's header and footer texts (six zones) into it at `size` points, `margin` points
 * in from the edges of the sheet as seen. `box` is the sheet's shown box, `font` Helvetica
 * embedded in `pdf`.
 */
export function drawHeaders(pdf, page, font, zones, { size, margin, box, rotation }) {
  const lines = layoutZones(zones.map((z) => writable(font, z || "")), seenSize(box, rotation), size, margin,
    (text) => font.widthOfTextAtSize(text, size));
  if (!lines.length) return false;
  wrapSheet(pdf, page);
  const key = page.node.newFontDictionary("HF", font.ref);
  const a = (rotation * Math.PI) / 180, cos = Math.round(Math.cos(a)), sin = Math.round(Math.sin(a));
  const text = (footer) => lines.filter((l) => l.footer === footer).map((l) => {
    const [x, y] = seenToPdf(box, rotation, l.u, l.v);
    return `${[cos, sin, -sin, cos, x, y].map(fmt).join(" ")} Tm ${font.encodeText(l.text)} Tj`;
  });
  const part = (footer) => {
    const shown = text(footer);
    return shown.length ? `/Artifact <</Type /Pagination /Subtype /${footer ? "Footer" : "Header"}>> BDC\nBT ${key} ${fmt(size)} Tf 0 g\n${shown.join("\n")}\nET\nEMC` : "";
  };
  addStream(pdf, page, ["q", part(false), part(true), "Q"].filter(Boolean).join("\n"));
  return true;
}

/** Helvetica, embedded in `pdf`, for headers and footers. */
export const headerFont = (pdf) => pdf.embedFont(StandardFonts.Helvetica);

// ---- what a content stream draws ----------------------------------------------------------

const WHITE = new Set([0, 9, 10, 12, 13, 32]);
const DELIM = new Set([40, 41, 60, 62, 91, 93, 123, 125, 47, 37]);
const latin1 = (bytes, from, to) => String.fromCharCode(...bytes.subarray(from, to));

/** Skips a string, hex string, dictionary or array starting at `i`; answers where it ends. */
function skipValue(bytes, i) {
  const n = bytes.length;
  if (bytes[i] === 40) {
    for (let depth = 0; i < n; i++) {
      if (bytes[i] === 92) { i++; continue; }
      if (bytes[i] === 40) depth++;
      else if (bytes[i] === 41 && --depth === 0) return i + 1;
    }
    return n;
  }
  const dict = bytes[i] === 60 && bytes[i + 1] === 60;
  if (bytes[i] === 60 && !dict) { const end = bytes.indexOf(62, i); return end < 0 ? n : end + 1; }
  for (i += dict ? 2 : 1; i < n;) {
    const c = bytes[i];
    if (dict ? c === 62 && bytes[i + 1] === 62 : c === 93) return i + (dict ? 2 : 1);
    if (c === 40 || c === 60 || c === 91) i = skipValue(bytes, i);
    else i++;
  }
  return n;
}

/** The operators of a content stream in order, each with its number and name operands:
 *  [operator, operands]. Inline images are passed over as one "BI" operator. */
export function* operations(bytes) {
  const n = bytes.length;
  let operands = [];
  for (let i = 0; i < n;) {
    const c = bytes[i];
    if (WHITE.has(c)) { i++; continue; }
    if (c === 37) { while (i < n && bytes[i] !== 10 && bytes[i] !== 13) i++; continue; }
    if (c === 47) {
      let j = i + 1;
      while (j < n && !WHITE.has(bytes[j]) && !DELIM.has(bytes[j])) j++;
      operands.push({ name: latin1(bytes, i + 1, j) });
      i = j;
      continue;
    }
    if (c === 40 || c === 60 || c === 91) { operands.push(null); i = skipValue(bytes, i); continue; }
    if (DELIM.has(c)) { i++; continue; }
    let j = i;
    while (j < n && !WHITE.has(bytes[j]) && !DELIM.has(bytes[j])) j++;
    const word = latin1(bytes, i, j);
    i = j;
    if (/^[+-]?(\d+\.?\d*|\.\d+)$/.test(word)) { operands.push(Number(word)); continue; }
    if (word === "true" || word === "false" || word === "null") { operands.push(word); continue; }
    if (word === "BI") {
      // Its data runs from ID to an EI standing on its own.
      const start = latin1(bytes, i, Math.min(n, i + 4096)).indexOf("ID");
      let k = start < 0 ? n : i + start + 3;
      while (k < n && !(WHITE.has(bytes[k - 1]) && bytes[k] === 69 && bytes[k + 1] === 73 && (k + 2 >= n || WHITE.has(bytes[k + 2])))) k++;
      yield ["BI", [latin1(bytes, i, Math.min(k, i + start + 2))]];
      i = k + 2;
      operands = [];
      continue;
    }
    yield [word, operands];
    operands = [];
  }
}

/** m1 then m2. */
export const multiply = (m1, m2) => [
  m1[0] * m2[0] + m1[1] * m2[2], m1[0] * m2[1] + m1[1] * m2[3],
  m1[2] * m2[0] + m1[3] * m2[2], m1[2] * m2[1] + m1[3] * m2[3],
  m1[4] * m2[0] + m1[5] * m2[2] + m2[4], m1[4] * m2[1] + m1[5] * m2[3] + m2[5],
];

/** The bytes of a sheet's content streams, one after the other. */
export function sheetContents(pdf, page) {
  const contents = resolve(pdf, page.node.get(N("Contents")));
  const streams = contents instanceof PDFArray ? contents.asArray().map((r) => resolve(pdf, r)) : [contents];
  const parts = streams.filter((s) => s instanceof PDFStream).map(contentsOf);
  const out = new Uint8Array(parts.reduce((sum, p) => sum + p.length + 1, 0));
  let at = 0;
  for (const p of parts) { out.set(p, at); out[at + p.length] = 10; at += p.length + 1; }
  return out;
}

/**
 * Walks what a sheet draws, into its form XObjects: `visit(operator, operands, { ctm, resources })`
 * for each operator, and for each image drawn `image(ref, { ctm, resources })`.
 */
export function walkSheet(pdf, page, { visit = () => {}, image = () => {} }) {
  const seen = new Set();
  const walk = (bytes, resources, start) => {
    let ctm = start;
    const stack = [];
    for (const [op, args] of operations(bytes)) {
      if (op === "q") stack.push(ctm);
      else if (op === "Q") ctm = stack.pop() || ctm;
      else if (op === "cm" && args.length >= 6 && args.slice(-6).every((a) => typeof a === "number")) ctm = multiply(args.slice(-6), ctm);
      visit(op, args, { ctm, resources });
      if (op !== "Do" || !args[0] || !args[0].name) continue;
      const xobjects = resolve(pdf, resources?.get(N("XObject")));
      const ref = xobjects instanceof PDFDict ? xobjects.get(N(args[0].name)) : null;
      const xobject = resolve(pdf, ref);
      if (!(xobject instanceof PDFStream)) continue;
      const subtype = nameOf(xobject.dict.get(N("Subtype")));
      if (subtype === "Image" && ref instanceof PDFRef) image(ref, { ctm, resources });
      else if (subtype === "Form" && !seen.has(xobject) && seen.size < 1000) {
        seen.add(xobject);
        const own = resolve(pdf, xobject.dict.get(N("Resources")));
        walk(contentsOf(xobject), own instanceof PDFDict ? own : resources, multiply(numbers(pdf, xobject.dict.get(N("Matrix")), 6) || [1, 0, 0, 1, 0, 0], ctm));
        seen.delete(xobject);
      }
    }
  };
  page.node.normalize();
  walk(sheetContents(pdf, page), resolve(pdf, page.node.get(N("Resources"))), [1, 0, 0, 1, 0, 0]);
}

// ---- smaller files ------------------------------------------------------------------------

/** Every indirect object: [ref, object]. */
const objects = (pdf) => pdf.context.enumerateIndirectObjects();

/** Drops each sheet's thumbnail picture; answers how many. */
export function dropThumbnails(pdf) {
  let count = 0;
  for (const page of pdf.getPages()) if (page.node.has(N("Thumb"))) { page.node.delete(N("Thumb")); count++; }
  return count;
}

/** Drops other programs' private data (/PieceInfo) wherever it is; answers how many. */
export function dropPrivateData(pdf) {
  let count = 0;
  for (const [, object] of objects(pdf)) {
    const dict = object instanceof PDFStream ? object.dict : object;
    if (dict instanceof PDFDict && dict.has(N("PieceInfo"))) { dict.delete(N("PieceInfo")); count++; }
  }
  return count;
}

/** The attached files (the catalog's EmbeddedFiles): [name, file spec] pairs. */
export function attachments(pdf) {
  const names = resolve(pdf, pdf.catalog.get(N("Names")));
  const out = [];
  const walk = (node, depth) => {
    node = resolve(pdf, node);
    if (!(node instanceof PDFDict) || depth > 32) return;
    const pairs = resolve(pdf, node.get(N("Names")));
    if (pairs instanceof PDFArray) {
      for (let i = 0; i + 1 < pairs.size(); i += 2) {
        const key = resolve(pdf, pairs.get(i));
        out.push([key && key.decodeText ? key.decodeText() : "", pairs.get(i + 1)]);
      }
    }
    const kids = resolve(pdf, node.get(N("Kids")));
    if (kids instanceof PDFArray) for (const kid of kids.asArray()) walk(kid, depth + 1);
  };
  if (names instanceof PDFDict) walk(names.get(N("EmbeddedFiles")), 0);
  return out;
}

/** Keeps only the attachments `keep(name)` takes (by default the page's own: the kept markups,
 *  spaces and links, and the markups' photos, all named "allelin-…"); answers how many went. */
export function dropAttachments(pdf, keep = (name) => name.startsWith("allelin-")) {
  const all = attachments(pdf);
  const kept = all.filter(([name]) => keep(name));
  if (kept.length === all.length) return 0;
  const names = resolve(pdf, pdf.catalog.get(N("Names")));
  if (kept.length) names.set(N("EmbeddedFiles"), pdf.context.obj({ Names: kept.flatMap(([name, spec]) => [PDFHexString.fromText(name), spec]) }));
  else names.delete(N("EmbeddedFiles"));
  // The document's associated files name them too.
  const associated = resolve(pdf, pdf.catalog.get(N("AF")));
  if (associated instanceof PDFArray) {
    const specs = new Set(kept.map(([, spec]) => resolve(pdf, spec)));
    const still = associated.asArray().filter((ref) => specs.has(resolve(pdf, ref)));
    if (still.length) pdf.catalog.set(N("AF"), pdf.context.obj(still));
    else pdf.catalog.delete(N("AF"));
  }
  return all.length - kept.length;
}

/** Compresses the streams written plain (but the metadata, kept readable); answers how many
 *  came out smaller. */
export function compressStreams(pdf) {
  let count = 0;
  for (const [ref, object] of objects(pdf)) {
    if (!(object instanceof PDFRawStream) || object.dict.has(N("Filter")) || nameOf(object.dict.get(N("Type"))) === "Metadata") continue;
    const dict = {};
    for (const [key, value] of object.dict.entries()) if (key.decodeText() !== "Length") dict[key.decodeText()] = value;
    const packed = pdf.context.flateStream(object.contents, dict);
    if (packed.contents.length < object.contents.length) { pdf.context.assign(ref, packed); count++; }
  }
  return count;
}

/** A quick fingerprint of bytes (FNV-1a). */
const fingerprint = (bytes) => {
  let h = 0x811c9dc5;
  for (let i = 0; i < bytes.length; i++) h = Math.imul(h ^ bytes[i], 0x01000193);
  return (h >>> 0).toString(16) + ":" + bytes.length;
};

const sameBytes = (a, b) => a.length === b.length && a.every((v, i) => v === b[i]);

/** Points every reference in `object` (and what it holds directly) through `map`. */
function remap(object, map) {
  const swap = (value) => (value instanceof PDFRef && map.has(value) ? map.get(value) : (remap(value, map), value));
  if (object instanceof PDFDict) for (const [key, value] of object.entries()) object.set(key, swap(value));
  else if (object instanceof PDFArray) for (let i = 0; i < object.size(); i++) object.set(i, swap(object.get(i)));
  else if (object instanceof PDFStream) remap(object.dict, map);
}

/** Merges streams that are copies of one another (the same dictionary and bytes) into one;
 *  answers how many copies went. */
export function mergeCopies(pdf) {
  const first = new Map(), map = new Map();
  for (const [ref, object] of objects(pdf)) {
    if (!(object instanceof PDFRawStream)) continue;
    const dict = [...object.dict.entries()].filter(([k]) => k.toString() !== "/Length").map(([k, v]) => k.toString() + " " + v.toString()).sort().join(" ");
    const key = dict + "|" + fingerprint(object.contents);
    const kept = first.get(key);
    if (kept && sameBytes(pdf.context.lookup(kept).contents, object.contents)) map.set(ref, kept);
    else if (!kept) first.set(key, ref);
  }
  if (!map.size) return 0;
  for (const [, object] of objects(pdf)) remap(object, map);
  for (const ref of map.keys()) pdf.context.delete(ref);
  return map.size;
}

/** Deletes the objects nothing in the document reaches; answers how many. */
export function dropUnused(pdf) {
  const { context } = pdf;
  const reached = new Set();
  const stack = [context.trailerInfo.Root, context.trailerInfo.Info, context.trailerInfo.Encrypt];
  while (stack.length) {
    const value = stack.pop();
    if (value instanceof PDFRef) {
      if (reached.has(value)) continue;
      reached.add(value);
      stack.push(context.lookup(value));
    } else if (value instanceof PDFDict) stack.push(...value.values());
    else if (value instanceof PDFArray) stack.push(...value.asArray());
    else if (value instanceof PDFStream) stack.push(value.dict);
  }
  let count = 0;
  for (const [ref] of objects(pdf)) if (!reached.has(ref)) { context.delete(ref); count++; }
  return count;
}

/**
 * The pictures drawn finer than `dpi` at their largest, and the size each would come to:
 * [{ ref, width, height, to: [w, h] }]. Masks, pictures with transparency and one-bit pictures
 * are left as they are.
 */
export function finePictures(pdf, dpi) {
  const largest = new Map();
  for (const page of pdf.getPages()) {
    walkSheet(pdf, page, {
      image(ref, { ctm }) {
        const w = Math.hypot(ctm[0], ctm[1]), h = Math.hypot(ctm[2], ctm[3]);
        const was = largest.get(ref) || [0, 0];
        largest.set(ref, [Math.max(was[0], w), Math.max(was[1], h)]);
      },
    });
  }
  const out = [];
  for (const [ref, [w, h]] of largest) {
    const image = pdf.context.lookup(ref);
    const dict = image.dict;
    const get = (key) => resolve(pdf, dict.get(N(key)));
    const width = get("Width")?.asNumber?.() || 0, height = get("Height")?.asNumber?.() || 0;
    const bits = get("BitsPerComponent")?.asNumber?.() || 8;
    const filters = [get("Filter")].flat().flatMap((f) => (f instanceof PDFArray ? f.asArray() : [f])).map(nameOf);
    if (get("ImageMask")?.asBoolean?.() || get("SMask") || get("Mask") || bits < 8 || filters.some((f) => /CCITT|JBIG2/.test(f))) continue;
    const scale = Math.min(1, Math.max(((w / 72) * dpi) / width, ((h / 72) * dpi) / height));
    if (!(scale < 0.9) || width * height < 4096) continue;
    out.push({ ref, width, height, to: [Math.max(1, Math.round(width * scale)), Math.max(1, Math.round(height * scale))] });
  }
  return out;
}

/** A one-sheet document drawing one picture of `pdf` at its own pixel size (to draw it again). */
export async function pictureAlone(pdf, ref, width, height) {
  const one = await PDFDocument.create();
  const copied = one.context.register(PDFObjectCopier.for(pdf.context, one.context).copy(pdf.context.lookup(ref)));
  const page = one.addPage([width, height]);
  page.node.normalize();
  addStream(one, page, `q ${width} 0 0 ${height} 0 0 cm ${page.node.newXObject("Im", copied)} Do Q`);
  return one.save();
}

/** Puts a JPEG in place of a picture when it is the smaller; answers whether it did. */
export async function replacePicture(pdf, ref, jpeg) {
  const was = pdf.context.lookup(ref);
  if (!(was instanceof PDFRawStream) || jpeg.length >= was.contents.length) return false;
  await (await JpegEmbedder.for(jpeg)).embedIntoContext(pdf.context, ref);
  return true;
}

// ---- rasterize ----------------------------------------------------------------------------

/**
 * Puts a picture (`image`, embedded in `pdf`) in place of a sheet's drawing: over its shown box
 * `box`, or over `region` ({ x, y, width, height }) only, the drawing elsewhere kept. The sheet's
 * annotations stay. A whole sheet keeps its text, invisible under the picture: `texts` as pdf.js
 * reads them ({ str, transform, width }), written in `font` (Helvetica) stretched to their widths.
 */
export function rasterSheet(pdf, page, image, box, region = null, texts = [], font = null) {
  const [x0, y0, x1, y1] = box;
  if (!region) {
    page.node.set(N("Resources"), pdf.context.obj({ XObject: { Im: image.ref }, Font: {}, ExtGState: {} }));
    page.node.set(N("Contents"), pdf.context.obj([pdf.context.register(pdf.context.flateStream(
      `q ${fmt(x1 - x0)} 0 0 ${fmt(y1 - y0)} ${fmt(x0)} ${fmt(y0)} cm /Im Do Q`))]));
    const lines = font ? texts.filter((t) => t.str.trim() && t.transform).map((t) => {
      const text = writable(font, t.str), drawn = font.widthOfTextAtSize(text, 1) * Math.hypot(t.transform[0], t.transform[1]);
      return `${fmt(drawn > 0 && t.width > 0 ? (100 * t.width) / drawn : 100)} Tz ${t.transform.map(fmt).join(" ")} Tm ${font.encodeText(text)} Tj`;
    }) : [];
    if (lines.length) addStream(pdf, page, `BT 3 Tr ${page.node.newFontDictionary("Text", font.ref)} 1 Tf\n${lines.join("\n")}\nET`);
    return;
  }
  const { x, y, width, height } = region;
  page.node.normalize();
  const clip = pdf.context.register(pdf.context.flateStream(
    `q ${fmt(x0)} ${fmt(y0)} ${fmt(x1 - x0)} ${fmt(y1 - y0)} re ${fmt(x)} ${fmt(y)} ${fmt(width)} ${fmt(height)} re W* n\n`));
  page.node.wrapContentStreams(clip, pdf.context.register(pdf.context.flateStream("\nQ\n")));
  addStream(pdf, page, `q ${fmt(width)} 0 0 ${fmt(height)} ${fmt(x)} ${fmt(y)} cm ${page.node.newXObject("Raster", image.ref)} Do Q`);
}
