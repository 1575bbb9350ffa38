// Redaction's removal: what lies under the marks taken out of a page's content, not covered. The
// page's content streams are read operator by operator (graphics and text state followed), and
// rewritten with, under the marks' areas ([x0, y0, x1, y1] in the page's default user space):
// - text: each glyph whose box lies there (by its middle, or by a good share of it) taken out of
//   its string, the space it took kept as a TJ shift, so the glyphs left stay where they were;
// - vector paths: a fill cut to what lies outside the areas, a stroke cut into the pieces outside
//   them, a path wholly inside dropped;
// - images (placed or inline): the pixels under the areas painted black in a new picture put in
//   its place (drawn by the caller's decoder), one wholly inside dropped;
// - forms: their own content the same way, in a copy of the form;
// and the annotations over the areas taken off. The marks are then painted in their places.

import { FILE } from "./annots.js";
import { corners } from "./geometry.js";

const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFArray, PDFDict, PDFName, PDFNumber, PDFRawStream, PDFRef, PDFStream, StandardFontEmbedder, decodePDFRawStream } = lib;

// ---- reading a content stream ----------------------------------------------------------------

/** A name operand (its text, #xx escapes read). */
class Name {
  constructor(name) { this.name = name; }
}
/** A string operand: its bytes. */
class Str {
  constructor(bytes) { this.bytes = bytes; }
}

const WHITE = new Set([0, 9, 10, 12, 13, 32]);
const DELIMS = new Set([...'()<>[]{}/%'].map((c) => c.charCodeAt(0)));
const regular = (c) => c !== undefined && !WHITE.has(c) && !DELIMS.has(c);
/** Bytes as text, a character a byte (in pieces: a long stream is more than a call takes). */
function latin1(bytes, from = 0, to = bytes.length) {
  let text = "";
  for (let k = from; k < to; k += 8192) text += String.fromCharCode(...bytes.subarray(k, Math.min(to, k + 8192)));
  return text;
}
const bytesOf = (text) => Uint8Array.from(text, (ch) => ch.charCodeAt(0));

/** Streams' decoded bytes, one after another, a line's end after each. */
function joined(streams) {
  const parts = streams.map(streamBytes);
  const out = new Uint8Array(parts.reduce((n, p) => n + p.length + 1, 0));
  let at = 0;
  for (const p of parts) { out.set(p, at); out[at + p.length] = 10; at += p.length + 1; }
  return out;
}

function literal(bytes, i) {
  const out = [];
  let depth = 1;
  while (i < bytes.length) {
    const c = bytes[i++];
    if (c === 0x5c) {
      const d = bytes[i++];
      const esc = { 0x6e: 10, 0x72: 13, 0x74: 9, 0x62: 8, 0x66: 12 }[d];
      if (esc !== undefined) out.push(esc);
      else if (d >= 0x30 && d <= 0x37) {
        let n = d - 0x30;
        for (let k = 0; k < 2 && bytes[i] >= 0x30 && bytes[i] <= 0x37; k++) n = n * 8 + bytes[i++] - 0x30;
        out.push(n & 255);
      } else if (d === 13) { if (bytes[i] === 10) i++; }
      else if (d !== 10) out.push(d);
    } else if (c === 0x28) { depth++; out.push(c); }
    else if (c === 0x29) { if (--depth === 0) break; out.push(c); }
    else if (c === 13) { out.push(10); if (bytes[i] === 10) i++; }
    else out.push(c);
  }
  return [new Str(new Uint8Array(out)), i];
}

function hex(bytes, i) {
  let digits = "";
  while (i < bytes.length && bytes[i] !== 0x3e) {
    const c = String.fromCharCode(bytes[i++]);
    if (/[0-9a-f]/i.test(c)) digits += c;
  }
  if (digits.length % 2) digits += "0";
  return [new Str(Uint8Array.from(digits.match(/../g) || [], (h) => parseInt(h, 16))), i + 1];
}

/** Where an inline image's data ends: the first EI standing alone after it. */
function inlineEnd(bytes, i) {
  for (let k = i; k + 1 < bytes.length; k++)
    if (bytes[k] === 0x45 && bytes[k + 1] === 0x49 && WHITE.has(bytes[k - 1]) && (k + 2 >= bytes.length || !regular(bytes[k + 2]))) return k;
  return bytes.length;
}

/** A content stream's operators: [{ op, args, start, end }] (start: its first operand's offset);
 *  an inline image's as { op: "BI", dict, data }. */
export function parseOps(bytes) {
  const ops = [];
  const stack = [[]];
  let start = -1, i = 0;
  const push = (value, at) => {
    if (stack.length === 1 && start < 0) start = at;
    stack[stack.length - 1].push(value);
  };
  while (i < bytes.length) {
    const c = bytes[i];
    if (WHITE.has(c)) { i++; continue; }
    if (c === 0x25) { while (i < bytes.length && bytes[i] !== 10 && bytes[i] !== 13) i++; continue; }
    const at = i;
    if (c === 0x28) { const [s, next] = literal(bytes, i + 1); push(s, at); i = next; continue; }
    if (c === 0x3c && bytes[i + 1] === 0x3c) { if (stack.length === 1 && start < 0) start = at; stack.push([]); stack[stack.length - 1].dict = true; i += 2; continue; }
    if (c === 0x3e && bytes[i + 1] === 0x3e) {
      const list = stack.length > 1 ? stack.pop() : [];
      const dict = {};
      for (let k = 0; k + 1 < list.length; k += 2) if (list[k] instanceof Name) dict[list[k].name] = list[k + 1];
      stack[stack.length - 1].push(dict);
      i += 2;
      continue;
    }
    if (c === 0x3c) { const [s, next] = hex(bytes, i + 1); push(s, at); i = next; continue; }
    if (c === 0x5b) { if (stack.length === 1 && start < 0) start = at; stack.push([]); i++; continue; }
    if (c === 0x5d) { const list = stack.length > 1 ? stack.pop() : []; stack[stack.length - 1].push(list); i++; continue; }
    if (c === 0x2f) {
      let j = i + 1;
      while (regular(bytes[j])) j++;
      push(new Name(latin1(bytes, i + 1, j).replace(/#([0-9a-f]{2})/gi, (_, h) => String.fromCharCode(parseInt(h, 16)))), at);
      i = j;
      continue;
    }
    if (!regular(c)) { i++; continue; }
    let j = i;
    while (regular(bytes[j])) j++;
    const word = latin1(bytes, i, j);
    i = j;
    if (/^[+-]*(\d+\.?\d*|\.\d+)/.test(word)) { push(parseFloat(word.replace(/^[+-]*/, (s) => (s.includes("-") ? "-" : ""))) || 0, at); continue; }
    if (word === "true" || word === "false" || word === "null") { push(word === "null" ? null : word === "true", at); continue; }
    if (stack.length > 1) continue;
    const args = stack[0];
    stack[0] = [];
    if (word === "ID") {
      const dict = {};
      for (let k = 0; k + 1 < args.length; k += 2) if (args[k] instanceof Name) dict[args[k].name] = args[k + 1];
      const from = i + 1, end = inlineEnd(bytes, from);
      const last = ops[ops.length - 1];
      const begin = last && last.op === "BI" && !last.data ? ops.pop().start : start;
      i = Math.min(bytes.length, end + 2);
      ops.push({ op: "BI", args: [], dict, data: bytes.subarray(from, Math.max(from, end - 1)), start: begin, end: i });
    } else {
      ops.push({ op: word, args, start: start < 0 ? at : start, end: i });
    }
    start = -1;
  }
  return ops;
}

// ---- geometry --------------------------------------------------------------------------------

const IDENTITY = [1, 0, 0, 1, 0, 0];
/** m × n, as PDF's matrices multiply (m applies first). */
const mul = (m, n) => [m[0] * n[0] + m[1] * n[2], m[0] * n[1] + m[1] * n[3], m[2] * n[0] + m[3] * n[2],
  m[2] * n[1] + m[3] * n[3], m[4] * n[0] + m[5] * n[2] + n[4], m[4] * n[1] + m[5] * n[3] + n[5]];
const apply = (m, [x, y]) => [m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]];
function invert(m) {
  const det = m[0] * m[3] - m[1] * m[2];
  if (!det) return null;
  return [m[3] / det, -m[1] / det, -m[2] / det, m[0] / det, (m[2] * m[5] - m[3] * m[4]) / det, (m[1] * m[4] - m[0] * m[5]) / det];
}
const boxOf = (pts) => [Math.min(...pts.map((p) => p[0])), Math.min(...pts.map((p) => p[1])),
  Math.max(...pts.map((p) => p[0])), Math.max(...pts.map((p) => p[1]))];
const grow = (b, d) => [b[0] - d, b[1] - d, b[2] + d, b[3] + d];
const shared = (a, b) => Math.max(0, Math.min(a[2], b[2]) - Math.max(a[0], b[0])) * Math.max(0, Math.min(a[3], b[3]) - Math.max(a[1], b[1]));
const meets = (a, b) => a[0] < b[2] && b[0] < a[2] && a[1] < b[3] && b[1] < a[3];
const inside = (b, r) => b[0] >= r[0] && b[1] >= r[1] && b[2] <= r[2] && b[3] <= r[3];
const within = ([x, y], r) => x >= r[0] && x <= r[2] && y >= r[1] && y <= r[3];

/** Whether a glyph's box is under an area: its middle there, or two fifths of it. */
function glyphCovered(box, areas) {
  const middle = [(box[0] + box[2]) / 2, (box[1] + box[3]) / 2];
  const size = (box[2] - box[0]) * (box[3] - box[1]);
  return areas.some((r) => within(middle, r) || (size > 0 && shared(box, r) >= 0.4 * size));
}

/** A polygon clipped to the half-plane a·p ≤ b (Sutherland–Hodgman). */
function clipHalf(poly, [ax, ay], b) {
  const out = [];
  const side = (p) => ax * p[0] + ay * p[1] - b;
  for (let k = 0; k < poly.length; k++) {
    const p = poly[k], q = poly[(k + 1) % poly.length];
    const sp = side(p), sq = side(q);
    if (sp <= 0) out.push(p);
    if ((sp < 0 && sq > 0) || (sp > 0 && sq < 0)) {
      const t = sp / (sp - sq);
      out.push([p[0] + t * (q[0] - p[0]), p[1] + t * (q[1] - p[1])]);
    }
  }
  return out;
}

const clipped = (poly, planes) => planes.reduce((p, [n, b]) => (p.length ? clipHalf(p, n, b) : p), poly);
const areaOf = (poly) => Math.abs(poly.reduce((s, p, k) => { const q = poly[(k + 1) % poly.length]; return s + p[0] * q[1] - q[0] * p[1]; }, 0)) / 2;

/** A closed polygon less a box: its parts left and right of the box, and below and above it
 *  (each in a convex region of its own, so a fill of them all, by either rule, paints what the
 *  polygon painted outside the box). */
export function subtractBox(poly, [x0, y0, x1, y1]) {
  const regions = [
    [[[1, 0], x0]],
    [[[-1, 0], -x1]],
    [[[-1, 0], -x0], [[1, 0], x1], [[0, 1], y0]],
    [[[-1, 0], -x0], [[1, 0], x1], [[0, -1], -y1]],
  ];
  return regions.map((planes) => clipped(poly, planes)).filter((p) => p.length >= 3 && areaOf(p) > 1e-9);
}

/** How much of a polygon lies in a box. */
const areaIn = (poly, [x0, y0, x1, y1]) => areaOf(clipped(poly, [[[-1, 0], -x0], [[1, 0], x1], [[0, -1], -y0], [[0, 1], y1]]));

/** The pieces of segment p→q outside a box, as [t0, t1] spans of it. */
function outsideSpans(p, q, [x0, y0, x1, y1]) {
  let t0 = 0, t1 = 1;
  const dx = q[0] - p[0], dy = q[1] - p[1];
  for (const [d, n] of [[-dx, p[0] - x0], [dx, x1 - p[0]], [-dy, p[1] - y0], [dy, y1 - p[1]]]) {
    if (d === 0) { if (n < 0) return [[0, 1]]; continue; }
    const t = n / d;
    if (d < 0) t0 = Math.max(t0, t); else t1 = Math.min(t1, t);
  }
  if (t0 >= t1) return [[0, 1]];
  return [[0, t0], [t1, 1]].filter(([a, b]) => b - a > 1e-9);
}

/** A polyline's pieces outside the boxes, as polylines. */
export function cutPolyline(points, boxes) {
  let pieces = [];
  for (let k = 0; k + 1 < points.length; k++) pieces.push([points[k], points[k + 1]]);
  for (const box of boxes) {
    pieces = pieces.flatMap(([p, q]) => outsideSpans(p, q, box).map(([a, b]) => [
      [p[0] + a * (q[0] - p[0]), p[1] + a * (q[1] - p[1])], [p[0] + b * (q[0] - p[0]), p[1] + b * (q[1] - p[1])]]));
  }
  const lines = [];
  for (const [p, q] of pieces) {
    const last = lines[lines.length - 1];
    const end = last && last[last.length - 1];
    if (end && Math.abs(end[0] - p[0]) < 1e-9 && Math.abs(end[1] - p[1]) < 1e-9) last.push(q);
    else lines.push([p, q]);
  }
  return lines;
}

// ---- fonts -----------------------------------------------------------------------------------

const STANDARD = new Set(["Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique", "Helvetica", "Helvetica-Bold",
  "Helvetica-Oblique", "Helvetica-BoldOblique", "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic", "Symbol", "ZapfDingbats"]);
const get = (dict, key) => (dict instanceof PDFDict ? dict.lookup(PDFName.of(key)) : undefined);
const numOf = (o, d) => (o instanceof PDFNumber ? o.asNumber() : d);
const nameOf = (o) => (o instanceof PDFName ? o.decodeText() : "");
const numbers = (a) => (a instanceof PDFArray ? a.asArray().map((_, k) => numOf(a.lookup(k), 0)) : null);

/** The standard font a simple font without widths stands for (its widths then), else null. */
function standardFor(base) {
  const name = base.replace(/^[A-Z]{6}\+/, "");
  if (STANDARD.has(name)) return name;
  const bold = /bold/i.test(name), slant = /italic|oblique/i.test(name);
  if (/arial|helvetica/i.test(name)) return "Helvetica" + (bold || slant ? "-" + (bold ? "Bold" : "") + (slant ? "Oblique" : "") : "");
  if (/times/i.test(name)) return bold && slant ? "Times-BoldItalic" : bold ? "Times-Bold" : slant ? "Times-Italic" : "Times-Roman";
  if (/courier/i.test(name)) return "Courier" + (bold || slant ? "-" + (bold ? "Bold" : "") + (slant ? "Oblique" : "") : "");
  return null;
}

/** What the removal needs of a font: how many bytes a code takes, each code's advance (text
 *  space units at size 1), and the glyphs' height above and below the baseline. */
export function fontInfo(dict) {
  const subtype = nameOf(get(dict, "Subtype"));
  if (subtype === "Type0") {
    const kids = get(dict, "DescendantFonts");
    const cid = kids instanceof PDFArray ? kids.lookup(0) : null;
    const dw = numOf(get(cid, "DW"), 1000);
    const widths = new Map();
    const w = get(cid, "W");
    for (let k = 0; w instanceof PDFArray && k < w.size();) {
      const first = numOf(w.lookup(k), 0), next = w.lookup(k + 1);
      if (next instanceof PDFArray) { numbers(next).forEach((n, j) => widths.set(first + j, n)); k += 2; }
      else { const last = numOf(next, first), n = numOf(w.lookup(k + 2), dw); for (let c = first; c <= last; c++) widths.set(c, n); k += 3; }
    }
    const encoding = get(dict, "Encoding");
    let bytes = 2;
    if (encoding instanceof PDFRawStream) {
      const text = latin1(decodePDFRawStream(encoding).decode(), 0);
      const range = /begincodespacerange\s*<([0-9a-f]+)>/i.exec(text);
      if (range) bytes = Math.max(1, range[1].length / 2);
    }
    return { bytes, advance: (c) => (widths.has(c) ? widths.get(c) : dw) / 1000, ...heights(get(cid, "FontDescriptor")) };
  }
  const first = numOf(get(dict, "FirstChar"), 0);
  const widths = numbers(get(dict, "Widths"));
  const scale = subtype === "Type3" ? (numbers(get(dict, "FontMatrix")) || [0.001])[0] : 0.001;
  const descriptor = get(dict, "FontDescriptor");
  const missing = numOf(get(descriptor, "MissingWidth"), 0);
  let standard = null;
  if (!widths) {
    const name = standardFor(nameOf(get(dict, "BaseFont")));
    standard = name ? StandardFontEmbedder.for(name) : null;
  }
  const advance = (c) => {
    if (widths) return (c >= first && c < first + widths.length ? widths[c - first] : missing) * scale;
    try {
      return standard ? standard.widthOfTextAtSize(String.fromCharCode(c), 1) : 0.5;
    } catch {
      return 0.5;
    }
  };
  return { bytes: 1, advance, ...heights(descriptor) };
}

function heights(descriptor) {
  const ascent = numOf(get(descriptor, "Ascent"), 0) / 1000, descent = numOf(get(descriptor, "Descent"), 0) / 1000;
  return ascent > 0 && descent <= 0 ? { ascent, descent } : { ascent: 0.8, descent: -0.2 };
}

/** A font the content names but the resources lack: one byte a code, each half as wide as high. */
const UNKNOWN = { bytes: 1, advance: () => 0.5, ascent: 0.8, descent: -0.2 };

/** A string's codes in a font. */
const codesOf = (bytes, size) => {
  const codes = [];
  for (let k = 0; k < bytes.length; k += size) {
    let c = 0;
    for (let j = 0; j < size; j++) c = c * 256 + (bytes[k + j] || 0);
    codes.push(c);
  }
  return codes;
};

// ---- writing ---------------------------------------------------------------------------------

const fmt = (n) => { const v = Math.round(n * 10000) / 10000; return Object.is(v, -0) ? "0" : String(v); };
const hexOf = (codes, size) => "<" + codes.map((c) => c.toString(16).padStart(2 * size, "0")).join("") + ">";
const nameText = (n) => "/" + n.replace(/[^!-~]|[#()<>[\]{}/%]/g, (c) => "#" + c.charCodeAt(0).toString(16).padStart(2, "0"));
const pathText = (pts) => pts.map((p, k) => `${fmt(p[0])} ${fmt(p[1])} ${k ? "l" : "m"}`).join("\n");

// ---- the page --------------------------------------------------------------------------------

const PAINT = new Set(["S", "s", "f", "F", "f*", "B", "B*", "b", "b*", "n"]);
const FILLS = new Set(["f", "F", "f*", "B", "B*", "b", "b*"]);
const STROKES = new Set(["S", "s", "B", "B*", "b", "b*"]);
const CLOSING = new Set(["s", "b", "b*"]);
const EVEN_ODD = new Set(["f*", "B*", "b*"]);
const INLINE_KEYS = { BPC: "BitsPerComponent", CS: "ColorSpace", D: "Decode", DP: "DecodeParms", F: "Filter", H: "Height",
  IM: "ImageMask", I: "Interpolate", W: "Width", L: "Length" };
const INLINE_NAMES = { G: "DeviceGray", RGB: "DeviceRGB", CMYK: "DeviceCMYK", I: "Indexed", AHx: "ASCIIHexDecode",
  A85: "ASCII85Decode", LZW: "LZWDecode", Fl: "FlateDecode", RL: "RunLengthDecode", CCF: "CCITTFaxDecode", DCT: "DCTDecode" };

/** A stream's decoded bytes. */
const streamBytes = (s) => (s instanceof PDFRawStream ? decodePDFRawStream(s).decode()
  : typeof s.getUnencodedContents === "function" ? s.getUnencodedContents() : s.getContents());

/** A content operand as a pdf-lib object (an inline image's dictionary values). */
function asObject(context, v, names = {}) {
  if (v instanceof Name) return PDFName.of(names[v.name] || v.name);
  if (Array.isArray(v)) return context.obj(v.map((x) => asObject(context, x, names)));
  if (v instanceof Str) return lib.PDFHexString.of([...v.bytes].map((b) => b.toString(16).padStart(2, "0")).join(""));
  if (v && typeof v === "object") {
    const d = context.obj({});
    for (const [k, x] of Object.entries(v)) d.set(PDFName.of(INLINE_KEYS[k] || k), asObject(context, x, names));
    return d;
  }
  return context.obj(v);
}

/**
 * Takes what lies under the areas out of a page of a document pdf-lib loaded: its content
 * rewritten (text, paths, images, forms) and its annotations over them dropped. Answers what it
 * took out ({ text: text items, images, paths }) and the pictures still to be redrawn with the
 * pixels under the areas blacked out (`jobs`, for finishImages).
 */
export function redactPage(pdf, page, areas) {
  const { context } = pdf;
  const counts = { text: 0, images: 0, paths: 0 };
  const jobs = [];
  const fonts = new Map();
  const contents = page.node.Contents();
  const streams = contents instanceof PDFArray ? contents.asArray().map((r) => context.lookup(r)) : contents ? [contents] : [];
  const resources = ownResources(context, page.node.Resources() || context.obj({}));
  page.node.set(PDFName.of("Resources"), resources);
  const result = rewrite(joined(streams.filter((s) => s instanceof PDFStream)), resources, IDENTITY, 0, true);
  if (result.changed) {
    page.node.set(PDFName.of("Contents"), context.register(context.flateStream(result.bytes)));
    page.node.delete(PDFName.of("Thumb"));
  }
  dropAnnotations(pdf, page, areas);
  return { ...counts, jobs, open: result.open };

  function fontOf(res, name) {
    const dict = get(get(res, "Font"), name);
    if (!(dict instanceof PDFDict)) return null;
    if (!fonts.has(dict)) fonts.set(dict, fontInfo(dict));
    return fonts.get(dict);
  }

  /** Registers a new XObject under a new name of `res` (a copy of its XObject dictionary where it
   *  is shared with others is not needed: a new key leaves the others as they were). */
  function newXObject(res, ref) {
    let list = get(res, "XObject");
    if (!(list instanceof PDFDict)) { list = context.obj({}); res.set(PDFName.of("XObject"), list); }
    const key = list.uniqueKey("Rd");
    list.set(key, ref);
    return key.decodeText();
  }

  /** Rewrites a content stream; `own` when its resources are its own, so that the pictures and
   *  forms it no longer draws leave them (and, drawn nowhere else, the file). */
  function rewrite(bytes, res, base, depth, own) {
    const ops = parseOps(bytes);
    const edits = [];
    const replaced = new Set();
    const saved = [];
    let gs = { ctm: base, lw: 1, font: null, size: 0, tc: 0, tw: 0, th: 1, tl: 0, rise: 0 };
    let tm = IDENTITY, tlm = IDENTITY;
    let path = null;

    const touches = (box) => areas.some((r) => meets(box, r));

    const show = (o, items, prefix) => {
      const font = gs.font || UNKNOWN;
      const out = [];
      let removed = false, gap = 0;
      const flush = () => { if (gap) { out.push(gap); gap = 0; } };
      for (const item of items) {
        if (typeof item === "number") { flush(); out.push(item); tm = mul([1, 0, 0, 1, -item / 1000 * gs.size * gs.th, 0], tm); continue; }
        if (!(item instanceof Str)) continue;
        let kept = [];
        for (const code of codesOf(item.bytes, font.bytes)) {
          const w0 = font.advance(code);
          const space = font.bytes === 1 && code === 32 ? gs.tw : 0;
          const trm = mul([gs.size * gs.th, 0, 0, gs.size, 0, gs.rise], mul(tm, gs.ctm));
          const box = boxOf([[0, font.descent], [w0, font.descent], [0, font.ascent], [w0, font.ascent]].map((p) => apply(trm, p)));
          const advance = (w0 * gs.size + gs.tc + space) * gs.th;
          if (glyphCovered(box, areas)) {
            removed = true;
            if (kept.length) { out.push(hexOf(kept, font.bytes)); kept = []; }
            if (gs.size) gap -= (w0 * gs.size + gs.tc + space) * 1000 / gs.size;
          } else {
            flush();
            kept.push(code);
          }
          tm = mul([1, 0, 0, 1, advance, 0], tm);
        }
        if (kept.length) out.push(hexOf(kept, font.bytes));
      }
      flush();
      if (!removed) return;
      counts.text++;
      edits.push({ start: o.start, end: o.end, text: prefix + "[" + out.map((x) => (typeof x === "number" ? fmt(x) : x)).join(" ") + "] TJ" });
    };

    const nextLine = () => { tlm = mul([1, 0, 0, 1, 0, -gs.tl], tlm); tm = tlm; };

    const paint = (o) => {
      const p = path;
      path = null;
      if (!p || o.op === "n") return;
      const scale = Math.sqrt(Math.abs(gs.ctm[0] * gs.ctm[3] - gs.ctm[1] * gs.ctm[2]));
      const half = STROKES.has(o.op) ? Math.max(gs.lw * scale, 1) / 2 : 0;
      const subs = p.subs.filter((s) => s.pts.length).map((s) => ({ pts: s.pts.map((q) => apply(gs.ctm, q)), closed: s.closed }));
      const all = subs.flatMap((s) => s.pts);
      if (!all.length || !touches(grow(boxOf(all), half))) return;
      const back = invert(gs.ctm);
      if (!back) return;
      const user = (pts) => pts.map((q) => apply(back, q));
      let fill = null, stroke = null;
      if (FILLS.has(o.op)) {
        const polys = subs.filter((s) => s.pts.length >= 3).map((s) => s.pts);
        if (polys.some((poly) => areas.some((r) => areaIn(poly, r) > 1e-9)))
          fill = areas.reduce((list, r) => list.flatMap((poly) => subtractBox(poly, r)), polys);
      }
      if (STROKES.has(o.op)) {
        const lines = subs.map((s) => (s.closed || CLOSING.has(o.op) ? [...s.pts, s.pts[0]] : s.pts));
        const cut = lines.map((l) => cutPolyline(l, areas.map((r) => grow(r, half))));
        if (cut.some((pieces, k) => pieces.length !== 1 || pieces[0].length !== lines[k].length)) stroke = cut.flat();
      }
      if (!fill && !stroke) return;
      counts.paths++;
      const text = [];
      const whole = latin1(bytes, p.start, p.end);
      if (fill) {
        if (fill.length) text.push(fill.map((poly) => pathText(user(poly)) + "\nh").join("\n") + (EVEN_ODD.has(o.op) ? "\nf*" : "\nf"));
      } else if (FILLS.has(o.op)) text.push(whole + (EVEN_ODD.has(o.op) ? "\nf*" : "\nf"));
      if (stroke) {
        if (stroke.length) text.push(stroke.map((l) => pathText(user(l))).join("\n") + "\nS");
      } else if (STROKES.has(o.op)) text.push(whole + (CLOSING.has(o.op) ? "\nh" : "") + "\nS");
      if (p.clip) text.push(whole + "\n" + p.clip + " n");
      edits.push({ start: p.start, end: o.end, text: text.join("\n") });
    };

    /** A picture placed by the current matrix: left, dropped, or redrawn by finishImages. */
    const picture = (o, stream, replace) => {
      const corners = [[0, 0], [1, 0], [0, 1], [1, 1]].map((q) => apply(gs.ctm, q));
      const box = boxOf(corners);
      if (!touches(box)) return;
      counts.images++;
      if (areas.some((r) => corners.every((q) => within(q, r)))) { edits.push({ start: o.start, end: o.end, text: "" }); return; }
      const ref = context.nextRef();
      jobs.push({ ref, stream, ctm: gs.ctm, areas: areas.filter((r) => meets(box, r)) });
      edits.push({ start: o.start, end: o.end, text: nameText(replace(ref)) + " Do" });
    };

    for (const o of ops) {
      const a = o.args;
      switch (o.op) {
        case "q": saved.push({ ...gs }); break;
        case "Q": if (saved.length) gs = saved.pop(); break;
        case "cm": if (a.length === 6) gs.ctm = mul(a, gs.ctm); break;
        case "w": gs.lw = Number(a[0]) || 0; break;
        case "gs": {
          const state = a[0] instanceof Name ? get(get(res, "ExtGState"), a[0].name) : null;
          if (state instanceof PDFDict) {
            gs.lw = numOf(get(state, "LW"), gs.lw);
            const f = get(state, "Font");
            if (f instanceof PDFArray) {
              const dict = f.lookup(0);
              if (dict instanceof PDFDict) { if (!fonts.has(dict)) fonts.set(dict, fontInfo(dict)); gs.font = fonts.get(dict); gs.size = numOf(f.lookup(1), gs.size); }
            }
          }
          break;
        }
        case "BT": tm = tlm = IDENTITY; break;
        case "Tf": gs.font = a[0] instanceof Name ? fontOf(res, a[0].name) : null; gs.size = Number(a[1]) || 0; break;
        case "Tc": gs.tc = Number(a[0]) || 0; break;
        case "Tw": gs.tw = Number(a[0]) || 0; break;
        case "Tz": gs.th = (Number(a[0]) || 0) / 100; break;
        case "TL": gs.tl = Number(a[0]) || 0; break;
        case "Ts": gs.rise = Number(a[0]) || 0; break;
        case "Td": case "TD":
          if (o.op === "TD") gs.tl = -(Number(a[1]) || 0);
          tlm = mul([1, 0, 0, 1, Number(a[0]) || 0, Number(a[1]) || 0], tlm); tm = tlm;
          break;
        case "Tm": if (a.length === 6) tm = tlm = a.map(Number); break;
        case "T*": nextLine(); break;
        case "Tj": show(o, [a[0]], ""); break;
        case "TJ": show(o, Array.isArray(a[0]) ? a[0] : [], ""); break;
        case "'": nextLine(); show(o, [a[0]], "T* "); break;
        case "\"":
          gs.tw = Number(a[0]) || 0; gs.tc = Number(a[1]) || 0; nextLine();
          show(o, [a[2]], `${fmt(gs.tw)} Tw ${fmt(gs.tc)} Tc T* `);
          break;
        case "m": case "l": case "c": case "v": case "y": case "h": case "re": {
          if (!path) path = { start: o.start, end: o.end, subs: [], last: [0, 0], first: [0, 0] };
          path.end = o.end;
          const subs = path.subs;
          const n = a.map(Number);
          if (o.op === "m") { subs.push({ pts: [[n[0], n[1]]], closed: false }); path.last = path.first = [n[0], n[1]]; }
          else if (o.op === "re") {
            const [x, y, w, h] = n;
            subs.push({ pts: [[x, y], [x + w, y], [x + w, y + h], [x, y + h]], closed: true });
            path.last = path.first = [x, y];
          } else if (o.op === "h") {
            if (subs.length) subs[subs.length - 1].closed = true;
            path.last = path.first;
          } else {
            if (!subs.length) subs.push({ pts: [path.last], closed: false });
            const sub = subs[subs.length - 1];
            if (o.op === "l") sub.pts.push([n[0], n[1]]);
            else {
              const p0 = path.last;
              const [p1, p2, p3] = o.op === "c" ? [[n[0], n[1]], [n[2], n[3]], [n[4], n[5]]]
                : o.op === "v" ? [p0, [n[0], n[1]], [n[2], n[3]]] : [[n[0], n[1]], [n[2], n[3]], [n[2], n[3]]];
              for (let k = 1; k <= 16; k++) {
                const t = k / 16, u = 1 - t;
                sub.pts.push([0, 1].map((d) => u * u * u * p0[d] + 3 * u * u * t * p1[d] + 3 * u * t * t * p2[d] + t * t * t * p3[d]));
              }
            }
            path.last = sub.pts[sub.pts.length - 1];
          }
          break;
        }
        case "W": case "W*": if (path) path.clip = o.op; break;
        case "Do": {
          const name = a[0] instanceof Name ? a[0].name : null;
          const list = get(res, "XObject");
          const ref = list instanceof PDFDict ? list.get(PDFName.of(name || "")) : null;
          const x = ref ? context.lookup(ref) : null;
          if (!(x instanceof PDFStream)) break;
          const kind = nameOf(x.dict.lookup(PDFName.of("Subtype")));
          replaced.add(name);
          if (kind === "Image") picture(o, x, (r) => newXObject(res, r));
          else if (kind === "Form" && depth < 12) form(o, x);
          break;
        }
        case "BI": {
          const cs = o.dict.CS || o.dict.ColorSpace;
          const local = cs instanceof Name && !INLINE_NAMES[cs.name] ? get(get(res, "ColorSpace"), cs.name) : null;
          picture(o, null, (r) => {
            const stream = context.stream(o.data, {});
            for (const [k, v] of Object.entries(o.dict)) stream.dict.set(PDFName.of(INLINE_KEYS[k] || k), asObject(context, v, INLINE_NAMES));
            stream.dict.set(PDFName.of("Type"), PDFName.of("XObject"));
            stream.dict.set(PDFName.of("Subtype"), PDFName.of("Image"));
            if (local) stream.dict.set(PDFName.of("ColorSpace"), local);
            jobs[jobs.length - 1].stream = stream;
            return newXObject(res, r);
          });
          break;
        }
        default:
          if (PAINT.has(o.op)) paint(o);
      }
    }

    function form(o, x) {
      const matrix = numbers(x.dict.lookup(PDFName.of("Matrix"))) || IDENTITY;
      const ctm = mul(matrix, gs.ctm);
      const bbox = numbers(x.dict.lookup(PDFName.of("BBox")));
      const corners = bbox ? [[bbox[0], bbox[1]], [bbox[2], bbox[1]], [bbox[0], bbox[3]], [bbox[2], bbox[3]]].map((q) => apply(ctm, q)) : null;
      if (corners && !touches(boxOf(corners))) return;
      const local = x.dict.lookup(PDFName.of("Resources"));
      const inner = rewrite(streamBytes(x), local instanceof PDFDict ? ownResources(context, local) : res, ctm, depth + 1, local instanceof PDFDict);
      if (corners && areas.some((r) => corners.every((q) => within(q, r)))) {
        edits.push({ start: o.start, end: o.end, text: "" });
        return;
      }
      if (!inner.changed) return;
      const copy = context.flateStream(inner.bytes);
      for (const [k, v] of x.dict.entries()) if (!["Filter", "DecodeParms", "Length"].includes(k.decodeText())) copy.dict.set(k, v);
      if (local instanceof PDFDict) copy.dict.set(PDFName.of("Resources"), inner.res);
      edits.push({ start: o.start, end: o.end, text: nameText(newXObject(res, context.register(copy))) + " Do" });
    }

    const out = [];
    let from = 0;
    for (const e of edits.sort((p, q) => p.start - q.start)) {
      if (e.start < from) continue;
      out.push(bytes.subarray(from, e.start), bytesOf(e.text));
      from = e.end;
    }
    out.push(bytes.subarray(from));
    const written = new Uint8Array(out.reduce((n, p) => n + p.length, 0));
    out.reduce((at, p) => { written.set(p, at); return at + p.length; }, 0);
    const list = get(res, "XObject");
    if (own && replaced.size && list instanceof PDFDict) {
      const drawn = new Set(parseOps(written).filter((o) => o.op === "Do" && o.args[0] instanceof Name).map((o) => o.args[0].name));
      for (const name of replaced) if (!drawn.has(name)) list.delete(PDFName.of(name));
    }
    return { changed: edits.length > 0, bytes: written, open: saved.length, res };
  }
}

/** A resources dictionary of one's own: a copy, with a copy of its pictures and forms. */
function ownResources(context, res) {
  const copy = res.clone(context);
  const list = copy.lookup(PDFName.of("XObject"));
  if (list instanceof PDFDict) copy.set(PDFName.of("XObject"), list.clone(context));
  return copy;
}

/** Deletes the objects nothing in the document reaches any more (what the rewrite replaced),
 *  so that the file written holds none of them. */
export function sweep(pdf) {
  const { context } = pdf;
  const seen = new Set();
  const todo = [context.trailerInfo.Root, context.trailerInfo.Info];
  while (todo.length) {
    const o = todo.pop();
    if (o instanceof PDFRef) {
      if (seen.has(o.tag)) continue;
      seen.add(o.tag);
      todo.push(context.lookup(o));
    } else if (o instanceof PDFDict) for (const [, v] of o.entries()) todo.push(v);
    else if (o instanceof PDFArray) todo.push(...o.asArray());
    else if (o instanceof PDFStream) todo.push(o.dict);
  }
  for (const [ref] of context.enumerateIndirectObjects()) if (!seen.has(ref.tag)) context.delete(ref);
}

/** Takes off the page the annotations over the areas (a form field's widget out of the form's
 *  fields too). */
function dropAnnotations(pdf, page, areas) {
  const list = page.node.Annots();
  const { context } = pdf;
  for (let k = list ? list.size() - 1 : -1; k >= 0; k--) {
    const annot = list.lookup(k);
    const rect = annot instanceof PDFDict ? numbers(annot.lookup(PDFName.of("Rect"))) : null;
    if (!rect || rect.length !== 4) continue;
    const box = [Math.min(rect[0], rect[2]), Math.min(rect[1], rect[3]), Math.max(rect[0], rect[2]), Math.max(rect[1], rect[3])];
    if (!areas.some((r) => meets(box, r))) continue;
    const ref = list.get(k);
    list.remove(k);
    if (nameOf(annot.lookup(PDFName.of("Subtype"))) === "Widget" && ref instanceof PDFRef) dropField(context, pdf.catalog, ref);
  }
}

function dropField(context, catalog, ref) {
  const form = catalog.lookup(PDFName.of("AcroForm"));
  const walk = (kids) => {
    for (let k = kids instanceof PDFArray ? kids.size() - 1 : -1; k >= 0; k--) {
      const kid = kids.get(k);
      if (kid === ref || (kid instanceof PDFRef && kid.objectNumber === ref.objectNumber)) { kids.remove(k); continue; }
      walk(context.lookup(kid) instanceof PDFDict ? context.lookup(kid).lookup(PDFName.of("Kids")) : null);
    }
  };
  if (form instanceof PDFDict) walk(form.lookup(PDFName.of("Fields")));
}

/** The picture's pixels under the areas blacked out ({ width, height, data: RGBA }, rows from the
 *  top, placed by `ctm` from its unit square): a stencil's left unpainted there. Answers how many
 *  pixels it took. */
function blackout(image, ctm, areas, stencil = false) {
  const { width, height, data } = image;
  const back = invert(ctm);
  let taken = 0;
  if (!back) return taken;
  for (const r of areas) {
    const corners = [[r[0], r[1]], [r[2], r[1]], [r[0], r[3]], [r[2], r[3]]].map((q) => apply(back, q));
    const [u0, v0, u1, v1] = boxOf(corners);
    const i0 = Math.max(0, Math.floor(u0 * width)), i1 = Math.min(width, Math.ceil(u1 * width));
    const j0 = Math.max(0, Math.floor((1 - v1) * height)), j1 = Math.min(height, Math.ceil((1 - v0) * height));
    for (let j = j0; j < j1; j++)
      for (let i = i0; i < i1; i++) {
        if (!within(apply(ctm, [(i + 0.5) / width, 1 - (j + 0.5) / height]), r)) continue;
        const at = (j * width + i) * 4;
        if (stencil) data[at + 3] = 0;
        else data[at] = data[at + 1] = data[at + 2] = 0;
        taken++;
      }
  }
  return taken;
}

/**
 * Redraws the pictures redactPage left to do: each one's pixels read by `decode(stream)`
 * ({ width, height, data: RGBA }; async), those under its areas blacked out, and written as a new
 * picture (RGB with its transparency as a soft mask; a stencil mask stays one) under the ref the
 * page's content already names.
 */
export async function finishImages(pdf, jobs, decode) {
  const { context } = pdf;
  for (const job of jobs) {
    const stencil = job.stream.dict.lookup(PDFName.of("ImageMask"))?.asBoolean?.() === true;
    const image = await decode(job.stream);
    blackout(image, job.ctm, job.areas, stencil);
    const { width, height, data } = image;
    const dict = { Type: "XObject", Subtype: "Image", Width: width, Height: height };
    if (stencil) {
      const row = Math.ceil(width / 8), bits = new Uint8Array(row * height);
      for (let j = 0; j < height; j++)
        for (let i = 0; i < width; i++)
          if (data[(j * width + i) * 4 + 3] < 128) bits[j * row + (i >> 3)] |= 0x80 >> (i & 7);
      context.assign(job.ref, context.flateStream(bits, { ...dict, ImageMask: true, BitsPerComponent: 1 }));
      continue;
    }
    const rgb = new Uint8Array(width * height * 3), alpha = new Uint8Array(width * height);
    let clear = false;
    for (let k = 0; k < width * height; k++) {
      rgb[3 * k] = data[4 * k]; rgb[3 * k + 1] = data[4 * k + 1]; rgb[3 * k + 2] = data[4 * k + 2];
      alpha[k] = data[4 * k + 3];
      if (alpha[k] < 255) clear = true;
    }
    const extra = clear ? { SMask: context.register(context.flateStream(alpha, { Type: "XObject", Subtype: "Image",
      Width: width, Height: height, ColorSpace: "DeviceGray", BitsPerComponent: 8 })) } : {};
    context.assign(job.ref, context.flateStream(rgb, { ...dict, ColorSpace: "DeviceRGB", BitsPerComponent: 8, ...extra }));
  }
}

/** A colour "#rrggbb" as PDF's r g b (black when it is none). */
const rgbOf = (hex) => {
  const m = /^#?([0-9a-f]{6})$/i.exec(String(hex || ""));
  const n = m ? parseInt(m[1], 16) : 0;
  return [n >> 16, (n >> 8) & 255, n & 255].map((c) => fmt(c / 255)).join(" ");
};

/**
 * The operators that paint the marks on a page, after its own content: each mark's box (turned
 * as the mark is) filled with its colour (black unless it says), and its overlay text in the
 * middle, in its colour (white unless it says), sized to fit; `font` a pdf-lib font of the
 * document and `key` its name in the page's resources.
 */
export function markOps(marks, font, key) {
  const out = [];
  for (const m of marks) {
    const style = m.style || {};
    const turn = Number(style.rotation) || 0;
    const [x0, y0, x1, y1] = m.geometry.rect;
    const cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
    const a = (turn * Math.PI) / 180, cos = Math.cos(a), sin = Math.sin(a);
    out.push("q", rgbOf(style.fill) + " rg", pathText(corners(m.geometry.rect, turn)), "h f");
    const words = String(style.overlayText || "").trim();
    const text = [...words].filter((ch) => { try { font.encodeText(ch); return true; } catch { return false; } }).join("");
    if (text) {
      const w = Math.abs(x1 - x0), h = Math.abs(y1 - y0);
      const size = Math.max(1, Math.min(Number(style.fontSize) || h * 0.6, h * 0.8, (w * 0.9) / Math.max(1e-6, font.widthOfTextAtSize(text, 1))));
      const tw = font.widthOfTextAtSize(text, size);
      const matrix = mul([1, 0, 0, 1, -tw / 2, -size * 0.35], [cos, sin, -sin, cos, cx, cy]);
      out.push(rgbOf(style.color || "#FFFFFF") + " rg", "BT", `${nameText(key)} ${fmt(size)} Tf`, matrix.map(fmt).join(" ") + " Tm",
        font.encodeText(text).toString() + " Tj", "ET");
    }
    out.push("Q");
  }
  return out.join("\n");
}

/** Lays `text` (operators) over a page's content, in the page's own space whatever its content
 *  left the graphics state in. */
export function paintOver(pdf, page, text) {
  const { context } = pdf;
  const contents = page.node.Contents();
  const refs = contents instanceof PDFArray ? contents.asArray() : contents ? [page.node.get(PDFName.of("Contents"))] : [];
  let open = 0;
  for (const o of parseOps(joined(refs.map((r) => context.lookup(r)).filter((s) => s instanceof PDFStream)))) {
    if (o.op === "q") open++;
    else if (o.op === "Q" && open > 0) open--;
  }
  const before = context.register(context.stream("q\n"));
  const after = context.register(context.flateStream("\n" + "Q\n".repeat(open + 1) + text + "\n"));
  page.node.set(PDFName.of("Contents"), context.obj([before, ...refs, after]));
}

/** Names a font (a pdf-lib font's ref) in a page's resources, of its own; answers the name. */
export function pageFont(pdf, page, ref) {
  const { context } = pdf;
  const res = (page.node.Resources() || context.obj({})).clone(context);
  const fonts = res.lookup(PDFName.of("Font"));
  const list = fonts instanceof PDFDict ? fonts.clone(context) : context.obj({});
  res.set(PDFName.of("Font"), list);
  page.node.set(PDFName.of("Resources"), res);
  const key = list.uniqueKey("Rd");
  list.set(key, ref);
  return key.decodeText();
}

const textOf = (o) => (o && typeof o.decodeText === "function" ? o.decodeText() : "");

/** A file specification's file: its name and size. */
function fileOf(context, spec) {
  const dict = context.lookup(spec);
  if (!(dict instanceof PDFDict)) return null;
  const ef = dict.lookup(PDFName.of("EF"));
  const stream = ef instanceof PDFDict ? ef.lookup(PDFName.of("F")) || ef.lookup(PDFName.of("UF")) : null;
  const params = stream instanceof PDFStream ? stream.dict.lookup(PDFName.of("Params")) : null;
  const size = numOf(get(params, "Size"), stream instanceof PDFStream ? stream.getContentsSize() : 0);
  return { name: textOf(dict.lookup(PDFName.of("UF"))) || textOf(dict.lookup(PDFName.of("F"))), size };
}

/** The document's embedded files (the markups' own file left out): { name, size, where }, where
 *  "document" for its list of files, or the sheet (`sheet(i)` names it) a file annotation is on. */
export function attachments(pdf, sheet) {
  const { context } = pdf;
  const list = [];
  const walk = (node) => {
    if (!(node instanceof PDFDict)) return;
    const names = node.lookup(PDFName.of("Names"));
    for (let k = 0; names instanceof PDFArray && k + 1 < names.size(); k += 2) {
      const key = textOf(names.lookup(k));
      const file = key === FILE ? null : fileOf(context, names.get(k + 1));
      if (file) list.push({ name: file.name || key, size: file.size, where: "document" });
    }
    const kids = node.lookup(PDFName.of("Kids"));
    for (let k = 0; kids instanceof PDFArray && k < kids.size(); k++) walk(kids.lookup(k));
  };
  walk(get(pdf.catalog.lookup(PDFName.of("Names")), "EmbeddedFiles"));
  pdf.getPages().forEach((page, i) => {
    const annots = page.node.Annots();
    for (let k = 0; annots && k < annots.size(); k++) {
      const a = annots.lookup(k);
      if (!(a instanceof PDFDict) || nameOf(a.lookup(PDFName.of("Subtype"))) !== "FileAttachment") continue;
      const file = fileOf(context, a.get(PDFName.of("FS")));
      if (file) list.push({ name: file.name, size: file.size, where: sheet(i) });
    }
  });
  return list;
}

/** Takes the embedded files out (the list of files, the document's associated files and the
 *  file annotations); answers how many there were. */
export function removeAttachments(pdf) {
  const count = attachments(pdf, () => "").length;
  const names = pdf.catalog.lookup(PDFName.of("Names"));
  if (names instanceof PDFDict) names.delete(PDFName.of("EmbeddedFiles"));
  pdf.catalog.delete(PDFName.of("AF"));
  for (const page of pdf.getPages()) {
    const annots = page.node.Annots();
    for (let k = annots ? annots.size() - 1 : -1; k >= 0; k--) {
      const a = annots.lookup(k);
      if (a instanceof PDFDict && nameOf(a.lookup(PDFName.of("Subtype"))) === "FileAttachment") annots.remove(k);
    }
  }
  return count;
}

/** The search indexes a document keeps of its words (the catalog's page-piece data of a search
 *  index), by name. */
export function searchIndexes(pdf) {
  const info = pdf.catalog.lookup(PDFName.of("PieceInfo"));
  return info instanceof PDFDict ? info.keys().map((k) => k.decodeText()).filter((k) => /search/i.test(k)) : [];
}

/** Takes the search indexes out. */
export function removeSearchIndexes(pdf) {
  const info = pdf.catalog.lookup(PDFName.of("PieceInfo"));
  for (const name of searchIndexes(pdf)) info.delete(PDFName.of(name));
  if (info instanceof PDFDict && info.keys().length === 0) pdf.catalog.delete(PDFName.of("PieceInfo"));
}

/** Takes out the document's metadata (its information dictionary and XMP); answers whether it had
 *  any. */
export function removeMetadata(pdf) {
  const { context, catalog } = pdf;
  const info = context.lookup(context.trailerInfo.Info);
  const had = (info instanceof PDFDict && info.keys().length > 0) || catalog.has(PDFName.of("Metadata"));
  context.trailerInfo.Info = undefined;
  catalog.delete(PDFName.of("Metadata"));
  return had;
}
