// Markups kept in the PDF. Save writes each markup as a standard annotation with an appearance
// stream of its own (Square, Circle, Line, PolyLine, Polygon, Ink, FreeText, Stamp), so other PDF
// readers show it, and keeps the markups whole, with the layers and custom columns, in one JSON
// file embedded in the PDF. Opening the file reads that file back into the model, and keeps the
// sheet's canvas from drawing those annotations under the markups the page draws itself.
//
// Why an embedded file: pdf.js hands annotations over without their private keys, and reading the
// annotation dictionaries with pdf-lib would need the whole document at each open, where a large
// drawing is read in ranges; pdf.js reads an embedded file (getAttachments) from the few objects
// it sits in. The file names each markup's annotation by pdf.js's id of its object, which the
// canvas leaves out. A later Save takes out the annotations whose /NM is a markup's id, whatever
// their numbers became, and writes the markups again; other programs' annotations stay as they are.

// pdf-lib's low-level classes: the page's vendored copy (the one viewer.js loads); the npm package
// where there is no page (node's tests).
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFArray, PDFDict, PDFHexString, PDFName, PDFRawStream, PDFString, StandardFontEmbedder, StandardFonts } = lib;

/** The embedded file that keeps the markups. */
export const FILE = "allelin-markups.json";

const name = (key) => PDFName.of(key);
const text = (value) => (value ? PDFHexString.fromText(String(value)) : undefined);
const num = (n) => String(Math.round(n * 1000) / 1000);

/** Brings a saved document's markups back into the model as it opens, without history. */
export function api(ctx) {
  ctx.events.on("open", async (doc) => {
    let kept;
    try {
      kept = await readKept(doc);
    } catch (error) {
      ctx.post({ type: "log", text: "kept markups: " + ((error && error.message) || error) });
      return;
    }
    if (kept) load(ctx.model, doc, kept);
  });
  return {};
}

/** The kept file of a pdf.js document, parsed; null when it has none. */
async function readKept(doc) {
  const files = await doc.getAttachments();
  const file = files && files[FILE];
  return file ? JSON.parse(new TextDecoder().decode(file.content)) : null;
}

/** Lays the kept markups, layers and columns into a model just reset for the document, and tells
 *  pdf.js not to draw their annotations (rendered with AnnotationMode.ENABLE_STORAGE). */
function load(model, doc, kept) {
  model.markups = kept.markups.filter((m) => m.page < doc.numPages);
  model.byId = new Map(model.markups.map((m) => [m.id, m]));
  model.layers = kept.layers;
  model.columns = kept.columns;
  for (const id of Object.values(kept.annots)) doc.annotationStorage.setValue(id, { noView: true });
}

/** Writes the model's markups into a document pdf-lib loaded: the annotations an earlier Save
 *  wrote go (those of the kept file's markups, and of the model's, should pages have come without
 *  the file), each markup becomes an annotation again, and the kept file is written anew (none
 *  when the model has nothing to keep). */
export function writeMarkups(pdf, model) {
  const before = takeKept(pdf);
  dropAnnots(pdf, new Set([...Object.keys(before ? before.annots : {}), ...model.markups.map((m) => m.id)]));
  if (!model.markups.length && !model.layers.length && !model.columns.length) return;
  const pages = pdf.getPages();
  const annots = {};
  for (const markup of model.markups) {
    const page = pages[markup.page];
    const ref = pdf.context.register(annotation(pdf.context, markup, page.ref));
    page.node.addAnnot(ref);
    annots[markup.id] = ref.objectNumber + "R";
  }
  keep(pdf, { markups: model.markups, layers: model.layers, columns: model.columns, annots });
}

/** Takes the kept file out of the document's embedded files; answers its JSON, null if none. */
function takeKept(pdf) {
  const names = pdf.catalog.lookupMaybe(name("Names"), PDFDict);
  const tree = names && names.lookupMaybe(name("EmbeddedFiles"), PDFDict);
  return tree ? take(pdf.context, tree) : null;
}

// One node of the name tree: its own names, then its kids (a kid left empty goes too).
function take(context, node) {
  const names = node.lookupMaybe(name("Names"), PDFArray);
  for (let i = 0; names && i < names.size(); i += 2) {
    if (names.lookup(i).decodeText() !== FILE) continue;
    const spec = names.get(i + 1);
    const stream = context.lookup(spec, PDFDict).lookup(name("EF"), PDFDict).get(name("F"));
    const bytes = lib.decodePDFRawStream(context.lookup(stream, PDFRawStream)).decode();
    names.remove(i + 1);
    names.remove(i);
    context.delete(spec);
    context.delete(stream);
    return JSON.parse(new TextDecoder().decode(bytes));
  }
  const kids = node.lookupMaybe(name("Kids"), PDFArray);
  for (let i = 0; kids && i < kids.size(); i++) {
    const kid = kids.lookup(i, PDFDict);
    const found = take(context, kid);
    if (!found) continue;
    if (!kid.has(name("Kids")) && kid.lookup(name("Names"), PDFArray).size() === 0) {
      context.delete(kids.get(i));
      kids.remove(i);
    }
    return found;
  }
  return null;
}

/** Takes every annotation whose /NM is one of `ids` off its page, with its appearance. */
function dropAnnots(pdf, ids) {
  const { context } = pdf;
  for (const page of pdf.getPages()) {
    const list = page.node.Annots();
    for (let i = list ? list.size() - 1 : -1; i >= 0; i--) {
      const annot = context.lookup(list.get(i));
      const nm = annot instanceof PDFDict && annot.lookup(name("NM"));
      if (!(nm && nm.decodeText && ids.has(nm.decodeText()))) continue;
      const ap = annot.lookupMaybe(name("AP"), PDFDict);
      if (ap) context.delete(ap.get(name("N")));
      context.delete(list.get(i));
      list.remove(i);
    }
  }
}

/** Embeds the kept file, in the root of the embedded files' name tree (a kid of its own when the
 *  root has kids, as readers then look only there). */
function keep(pdf, data) {
  const { context, catalog } = pdf;
  const stream = context.register(context.flateStream(new TextEncoder().encode(JSON.stringify(data)),
    { Type: "EmbeddedFile", Subtype: "application/json" }));
  const spec = context.register(context.obj({
    Type: "Filespec", F: PDFString.of(FILE), UF: text(FILE), EF: { F: stream },
    Desc: text("The markups, kept so that Allelin PDF opens them as markups again"),
  }));
  if (!catalog.has(name("Names"))) catalog.set(name("Names"), context.obj({}));
  const names = catalog.lookup(name("Names"), PDFDict);
  if (!names.has(name("EmbeddedFiles"))) names.set(name("EmbeddedFiles"), context.obj({ Names: [] }));
  const tree = names.lookup(name("EmbeddedFiles"), PDFDict);
  const key = text(FILE);
  if (tree.has(name("Kids"))) {
    tree.lookup(name("Kids"), PDFArray).push(context.register(context.obj({ Names: [key, spec], Limits: [key, key] })));
    return;
  }
  if (!tree.has(name("Names"))) tree.set(name("Names"), context.obj([]));
  const list = tree.lookup(name("Names"), PDFArray);
  let at = 0;
  while (at < list.size() && list.lookup(at).decodeText() < FILE) at += 2;
  list.insert(at, spec);
  list.insert(at, key);
}

// The annotation each tool's markup becomes; a tool not named here by its geometry, as is a boxed
// kind without a box.
const SUBTYPES = {
  rect: "Square", redact: "Square", ellipse: "Circle",
  line: "Line", arrow: "Line", length: "Line", radius: "Line",
  polyline: "PolyLine", perimeter: "PolyLine", angle: "PolyLine",
  polygon: "Polygon", cloud: "Polygon", revcloud: "Polygon", area: "Polygon", volume: "Polygon",
  pen: "Ink", highlight: "Ink", count: "Ink",
  text: "FreeText", callout: "FreeText", cloudCallout: "FreeText",
  stamp: "Stamp", stencil: "Stamp",
};
const INTENTS = { arrow: "LineArrow", length: "LineDimension", perimeter: "PolyLineDimension", area: "PolygonDimension", volume: "PolygonDimension" };
const MEASURES = new Set(["length", "area", "perimeter", "volume", "angle", "radius"]);
const ENDINGS = ["none", "openArrow", "closedArrow", "circle", "square", "slash", "butt"];

const isPair = (a) => Array.isArray(a) && a.length === 2 && a.every((n) => typeof n === "number");
/** A shape's corners: its points, else its rect's. */
const outline = (g) => (Array.isArray(g.points) && g.points.length ? g.points
  : g.rect ? [[g.rect[0], g.rect[1]], [g.rect[2], g.rect[1]], [g.rect[2], g.rect[3]], [g.rect[0], g.rect[3]]] : []);
/** A pen's strokes: one list of points, or a list of them. */
const strokes = (points) => (!Array.isArray(points) || !points.length ? [] : isPair(points[0]) ? [points] : points);

/** "#RRGGBB" or "#RGB" as PDF's three components; null for none. */
function colour(value) {
  let hex = String(value || "").trim().replace(/^#/, "");
  if (hex.length === 3) hex = [...hex].map((c) => c + c).join("");
  return /^[0-9a-f]{6}$/i.test(hex) ? [0, 2, 4].map((i) => parseInt(hex.slice(i, i + 2), 16) / 255) : null;
}

function date(iso) {
  const at = new Date(iso);
  return iso && !Number.isNaN(at.getTime()) ? PDFString.fromDate(at) : undefined;
}

/** One markup as an annotation dictionary, its appearance registered. */
function annotation(context, markup, pageRef) {
  const m = { ...markup, geometry: markup.geometry || {}, style: markup.style || {} };
  const g = m.geometry, style = m.style;
  let subtype = SUBTYPES[m.type] || (g.rect ? "Square" : "PolyLine");
  const corners = outline(g);
  if (subtype === "Line" && corners.length !== 2) subtype = "PolyLine";
  if (["Square", "Circle", "FreeText", "Stamp"].includes(subtype) && !g.rect) subtype = "Polygon";
  const width = Number.isFinite(+style.width) ? +style.width : 1;
  const dash = Array.isArray(style.dash) && style.dash.length ? style.dash : undefined;
  const look = {
    stroke: colour(style.stroke || style.color), fill: style.fill === "none" ? null : colour(style.fill),
    width, dash, opacity: Number.isFinite(+style.opacity) ? +style.opacity : 1, multiply: m.type === "highlight",
  };
  const dict = {
    Type: "Annot", Subtype: subtype, P: pageRef, F: m.locked ? 4 | 128 : 4, NM: text(m.id),
    T: text(m.author), Subj: text(m.subject), Contents: text(m.contents),
    M: date(m.modified), CreationDate: date(m.created),
    C: look.stroke || undefined, CA: look.opacity < 1 ? look.opacity : undefined,
    BS: { Type: "Border", W: width, S: dash ? "D" : "S", D: dash },
  };
  const sketch = new Sketch(look);
  DRAW[subtype](sketch, m, corners, dict, look);
  if (MEASURES.has(m.type) && m.contents && corners.length) {
    // The measure's text over a line's middle, else in the middle of its points.
    const [x, y] = [0, 1].map((k) => corners.reduce((s, p) => s + p[k], 0) / corners.length);
    const over = subtype === "Line" ? width + 2 : 0;
    sketch.write(m.contents, [x, y + over, x, y + over], {
      font: "Helvetica", size: +style.fontSize || 10, color: look.stroke, align: "center", valign: over ? "bottom" : "middle", margin: 0,
    });
  }
  const rect = sketch.bounds(width / 2 + 1);
  dict.Rect = rect;
  dict.AP = { N: context.register(sketch.form(context, rect)) };
  return context.obj(dict);
}

// Each subtype's keys and drawing.
const DRAW = {
  Square(sketch, m, corners, dict, look) {
    const g = m.geometry;
    dict.IC = look.fill || undefined;
    if (cloudy(m)) return cloud(sketch, corners, dict, look);
    sketch.rect(g.rect).paint();
  },
  Circle(sketch, m, corners, dict, look) {
    dict.IC = look.fill || undefined;
    sketch.ellipse(m.geometry.rect).paint();
  },
  Line(sketch, m, corners, dict) {
    const [a, b] = corners;
    const [start, end] = ends(m);
    dict.L = [...a, ...b];
    dict.LE = [pdfEnding(start), pdfEnding(end)];
    dict.IT = INTENTS[m.type];
    dict.Cap = MEASURES.has(m.type) || undefined;
    sketch.poly(corners).stroke();
    sketch.ending(start, a, b).ending(end, b, a);
  },
  PolyLine(sketch, m, corners, dict) {
    const [start, end] = ends(m);
    dict.Vertices = corners.flat();
    dict.LE = [pdfEnding(start), pdfEnding(end)];
    dict.IT = INTENTS[m.type];
    sketch.poly(corners).stroke();
    if (corners.length > 1) sketch.ending(start, corners[0], corners[1]).ending(end, corners.at(-1), corners.at(-2));
  },
  Polygon(sketch, m, corners, dict, look) {
    dict.Vertices = corners.flat();
    dict.IC = look.fill || undefined;
    dict.IT = INTENTS[m.type];
    if (cloudy(m)) return cloud(sketch, corners, dict, look);
    sketch.poly(corners, true);
    for (const hole of m.geometry.holes || []) sketch.poly(hole, true);
    sketch.paint(true);
  },
  Ink(sketch, m, corners, dict, look) {
    const lines = m.type === "count" ? (m.geometry.points || []).map((p) => circle(p, look.width + 3)) : strokes(m.geometry.points);
    dict.InkList = lines.map((line) => line.flat());
    if (m.type !== "count") {
      sketch.add("1 J 1 j");
      for (const line of lines) sketch.poly(line);
      return sketch.stroke();
    }
    sketch.add("q", ...sketch.rgb(look.stroke, "rg"));
    for (const line of lines) sketch.poly(line, true);
    return sketch.add("f Q");
  },
  FreeText(sketch, m, corners, dict, look) {
    const g = m.geometry, style = m.style;
    const box = g.rect;
    const callout = m.type === "callout" || m.type === "cloudCallout";
    const font = fontOf(style), size = +style.fontSize || 12, ink = colour(style.color) || [0, 0, 0];
    dict.DA = PDFString.of(`/F1 ${num(size)} Tf ${ink.map(num).join(" ")} rg`);
    dict.Q = Math.max(0, ["left", "center", "right"].indexOf(style.align));
    if (look.fill) sketch.add("q", ...sketch.rgb(look.fill, "rg")).rect(box).add("f Q");
    if (Array.isArray(g.cloud) && g.cloud.length >= 3) cloud(sketch, g.cloud, dict, look);
    else if (callout || style.border) sketch.rect(box).stroke();
    const leader = callout ? strokes(g.points)[0] : null;
    if (leader && leader.length > 1) {
      const tip = style.lineStart || "openArrow";
      dict.IT = "FreeTextCallout";
      dict.CL = leader.slice(0, 3).flat();
      dict.LE = pdfEnding(tip);
      sketch.poly(leader).stroke();
      sketch.ending(tip, leader[0], leader[1]);
    }
    sketch.write(m.contents || "", box, {
      font, size, color: ink, align: style.align, valign: style.valign, margin: Number.isFinite(+style.margin) ? +style.margin : 4, clip: true,
    });
  },
  Stamp(sketch, m, corners, dict, look) {
    const box = m.geometry.rect;
    const words = m.contents || m.subject || "";
    sketch.rect(box).stroke();
    const font = StandardFontEmbedder.for(StandardFonts.HelveticaBold);
    const across = font.widthOfTextAtSize(words, 1) || 1;
    const size = Math.max(1, Math.min((box[3] - box[1]) * 0.6, (box[2] - box[0] - 8) / across));
    sketch.write(words, box, { font: StandardFonts.HelveticaBold, size, color: look.stroke, align: "center", valign: "middle", margin: 0 });
  },
};

const cloudy = (m) => m.type === "cloud" || m.type === "revcloud" || m.style.cloud === true;

function cloud(sketch, corners, dict, look) {
  dict.BE = { S: "C", I: 1 };
  if (dict.Subtype === "Polygon") dict.IT = "PolygonCloud";
  sketch.scallops(corners, 4 + 2 * look.width).paint();
}

/** A markup's line endings by style, an arrow ending in an open arrow where it names none. */
const ends = (m) => [m.style.lineStart || "none", m.style.lineEnd || (m.type === "arrow" ? "openArrow" : "none")];
const pdfEnding = (key) => (ENDINGS.includes(key) ? key[0].toUpperCase() + key.slice(1) : "None");

/** A circle as a closed list of points. */
const circle = ([x, y], r) => Array.from({ length: 12 }, (_, i) => [x + r * Math.cos(i * Math.PI / 6), y + r * Math.sin(i * Math.PI / 6)]);

/** The standard font a text style names; Helvetica for any other, as the program writes it. */
function fontOf(style) {
  const known = Object.values(StandardFonts).filter((f) => f !== "Symbol" && f !== "ZapfDingbats");
  return known.includes(style.font) ? style.font : StandardFonts.Helvetica;
}

/** An appearance stream's content, in the page's space, and the box round all it draws. */
class Sketch {
  constructor(look) {
    this.look = look;
    this.ops = [];
    this.box = [Infinity, Infinity, -Infinity, -Infinity];
    this.resources = {};
  }

  add(...parts) {
    this.ops.push(parts.join(" "));
    return this;
  }

  pt([x, y]) {
    this.box = [Math.min(this.box[0], x), Math.min(this.box[1], y), Math.max(this.box[2], x), Math.max(this.box[3], y)];
    return `${num(x)} ${num(y)}`;
  }

  rgb(c, op) {
    return c ? [...c.map(num), op] : [];
  }

  poly(points, closed = false) {
    points.forEach((p, i) => this.add(this.pt(p), i ? "l" : "m"));
    if (closed && points.length) this.add("h");
    return this;
  }

  rect([x0, y0, x1, y1]) {
    return this.poly([[x0, y0], [x1, y0], [x1, y1], [x0, y1]], true);
  }

  ellipse([x0, y0, x1, y1]) {
    const cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = (x1 - x0) / 2, ry = (y1 - y0) / 2, k = 0.5523;
    const at = (u, v) => this.pt([cx + u * rx, cy + v * ry]);
    return this.add(at(1, 0), "m")
      .add(at(1, k), at(k, 1), at(0, 1), "c").add(at(-k, 1), at(-1, k), at(-1, 0), "c")
      .add(at(-1, -k), at(-k, -1), at(0, -1), "c").add(at(k, -1), at(1, -k), at(1, 0), "c h");
  }

  /** A cloud round a closed outline: arcs of about `r` bulging outward along each side. */
  scallops(corners, r) {
    const area = corners.reduce((s, [x, y], i) => { const [u, v] = corners[(i + 1) % corners.length]; return s + x * v - u * y; }, 0);
    const out = area >= 0 ? 1 : -1;
    this.add(this.pt(corners[0]), "m");
    corners.forEach((a, i) => {
      const b = corners[(i + 1) % corners.length];
      const len = Math.hypot(b[0] - a[0], b[1] - a[1]);
      if (!len) return;
      const n = Math.max(1, Math.round(len / (2 * r)));
      const [ux, uy] = [out * (b[1] - a[1]) / len, -out * (b[0] - a[0]) / len];
      const h = (len / n / 2) * 4 / 3;
      for (let k = 0; k < n; k++) {
        const p = [a[0] + (b[0] - a[0]) * k / n, a[1] + (b[1] - a[1]) * k / n];
        const q = [a[0] + (b[0] - a[0]) * (k + 1) / n, a[1] + (b[1] - a[1]) * (k + 1) / n];
        this.add(this.pt([p[0] + ux * h, p[1] + uy * h]), this.pt([q[0] + ux * h, q[1] + uy * h]), this.pt(q), "c");
      }
    });
    return this.add("h");
  }

  /** Strokes the path (a path with nothing to stroke with is dropped). */
  stroke() {
    return this.add(this.look.stroke ? "S" : "n");
  }

  /** Fills and strokes the path as the look has it, by the even-odd rule when it has `holes`. */
  paint(holes = false) {
    const { fill, stroke } = this.look;
    const op = fill && stroke ? "B" : fill ? "f" : stroke ? "S" : "n";
    return this.add(holes && fill ? op + "*" : op);
  }

  /** A line ending at `tip`, the line coming from `from`. */
  ending(key, tip, from) {
    const s = 3 * this.look.width + 4;
    let dx = tip[0] - from[0], dy = tip[1] - from[1];
    const len = Math.hypot(dx, dy) || 1;
    dx /= len; dy /= len;
    const at = (back, side) => [tip[0] - dx * back - dy * side, tip[1] - dy * back + dx * side];
    const c = Math.cos(Math.PI / 6), sn = Math.sin(Math.PI / 6);
    if (key === "openArrow") this.poly([at(s, s / 2), tip, at(s, -s / 2)]).stroke();
    else if (key === "closedArrow") this.add("q", ...this.rgb(this.look.fill || this.look.stroke, "rg")).poly([at(s, s / 2), tip, at(s, -s / 2)], true).add(this.look.stroke ? "b Q" : "f Q");
    else if (key === "circle") this.poly(circle(tip, s / 2), true).paint();
    else if (key === "square") this.poly([at(-s / 2, -s / 2), at(-s / 2, s / 2), at(s / 2, s / 2), at(s / 2, -s / 2)], true).paint();
    else if (key === "slash") this.poly([at(-sn * s / 2, c * s / 2), at(sn * s / 2, -c * s / 2)]).stroke();
    else if (key === "butt") this.poly([at(0, s / 2), at(0, -s / 2)]).stroke();
    return this;
  }

  /** Text in a standard font, wrapped to the box (less its margin), aligned in it; a box of no
   *  width (a point) leaves the lines as they are. */
  write(words, [x0, y0, x1, y1], { font, size, color, align, valign, margin, clip }) {
    if (!words) return this;
    const face = StandardFontEmbedder.for(font);
    const plain = [...words].map((ch) => (ch === "\n" || face.encoding.canEncodeUnicodeCodePoint(ch.codePointAt(0)) ? ch : "?")).join("");
    const lines = wrap(face, size, plain, x1 > x0 ? x1 - x0 - 2 * margin : Infinity);
    const ascent = face.font.Ascender / 1000 * size, descent = -face.font.Descender / 1000 * size, lead = size * 1.2;
    const first = valign === "bottom" ? y0 + margin + descent + (lines.length - 1) * lead
      : valign === "middle" ? (y0 + y1) / 2 + (lines.length * lead) / 2 - ascent
        : y1 - margin - ascent;
    this.resources.Font = { F1: { Type: "Font", Subtype: "Type1", BaseFont: font, Encoding: "WinAnsiEncoding" } };
    this.add("q");
    if (clip) this.add(`${num(x0)} ${num(y0)} ${num(x1 - x0)} ${num(y1 - y0)} re W n`);
    this.add("BT", `/F1 ${num(size)} Tf`, ...this.rgb(color || [0, 0, 0], "rg"));
    lines.forEach((line, i) => {
      const w = face.widthOfTextAtSize(line, size), y = first - i * lead;
      const x = align === "center" ? (x0 + x1 - w) / 2 : align === "right" ? x1 - margin - w : x0 + margin;
      this.pt([x, y - descent]);
      this.pt([x + w, y + ascent]);
      this.add(`1 0 0 1 ${num(x)} ${num(y)} Tm`, face.encodeText(line).toString(), "Tj");
    });
    return this.add("ET", "Q");
  }

  /** [x0, y0, x1, y1] round all drawn, grown by `pad`. */
  bounds(pad) {
    const [x0, y0, x1, y1] = this.box;
    return Number.isFinite(x0) ? [x0 - pad, y0 - pad, x1 + pad, y1 + pad] : [0, 0, 0, 0];
  }

  /** The appearance stream: a form over `rect` drawn in page space, with the look's line and
   *  opacity. */
  form(context, rect) {
    const { stroke, fill, width, dash, opacity, multiply } = this.look;
    const head = [...this.rgb(stroke, "RG"), ...this.rgb(fill, "rg"), num(width), "w"];
    if (dash) head.push(`[${dash.map(num).join(" ")}] 0 d`);
    if (opacity < 1 || multiply) {
      this.resources.ExtGState = { G: { CA: opacity, ca: opacity, BM: multiply ? "Multiply" : undefined } };
      head.push("/G gs");
    }
    return context.flateStream(["q", head.join(" "), ...this.ops, "Q"].join("\n"), {
      Type: "XObject", Subtype: "Form", BBox: rect, Resources: this.resources,
    });
  }
}

/** Lines of text no wider than `width` where words allow, breaking at spaces and new lines. */
function wrap(face, size, words, width) {
  const lines = [];
  for (const paragraph of words.split(/\r?\n/)) {
    let line = "";
    for (const word of paragraph.split(" ")) {
      const next = line ? line + " " + word : word;
      if (line && face.widthOfTextAtSize(next, size) > width) {
        lines.push(line);
        line = word;
      } else line = next;
    }
    lines.push(line);
  }
  return lines;
}
