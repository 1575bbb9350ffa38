// Markups kept in the PDF. Save writes each markup as a standard annotation with an appearance
// stream of its own (Square, Circle, Line, PolyLine, Polygon, Ink, FreeText, Stamp; a stamp's
// picture as an image, a PDF stamp's page as a form, so it stays drawn in lines), so other PDF
// readers show it, and keeps the markups whole, with the layers, custom columns and revision
// schedule, in one JSON file embedded in the PDF. Opening the file reads that file back into the
// model, and keeps the sheet's canvas from drawing those annotations under the markups the page
// draws itself.
//
// Why an embedded file: pdf.js hands annotations over without their private keys, and reading the
// annotation dictionaries with pdf-lib would need the whole document at each open, where a large
// drawing is read in ranges; pdf.js reads an embedded file (getAttachments) from the few objects
// it sits in. The file names each markup's annotation by pdf.js's id of its object, which the
// canvas leaves out. A later Save takes out the annotations whose /NM is a markup's id, whatever
// their numbers became, and writes the markups again; other programs' annotations stay as they are.

import { arcCentre, corners } from "./geometry.js";
import { boxed, cloudPath, inkPath, lineEnd, scallop, shapeOf, stampRuns, words } from "./overlay.js";
import { tableOf } from "./legendtable.js";
import { MEASURES as VALUED, circleOf, dimensionLine, labelPoint } from "./measure.js";

// pdf-lib's low-level classes: the page's vendored copy (the one viewer.js loads); the npm package
// where there is no page (node's tests).
export const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFArray, PDFDict, PDFHexString, PDFName, PDFRawStream, PDFRef, PDFStream, PDFString, StandardFontEmbedder } = lib;

/** The embedded file that keeps the markups. */
export const FILE = "allelin-markups.json";

const name = (key) => PDFName.of(key);
const text = (value) => (value ? PDFHexString.fromText(String(value)) : undefined);
const num = (n) => String(Math.round(n * 1000) / 1000);

/** Brings a saved document's markups back into the model as it opens, without history. */
export function api(ctx) {
  ctx.events.on("open", async (doc) => {
    extra.delete(ctx.model);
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

/** What other areas keep in the file beside the markups, by model: an object of JSON values by
 *  name (the set check's ignored findings, the issue record), read back as the file opens. */
export const extra = new WeakMap();

/** The kept file of a pdf.js document, parsed; null when it has none. */
export async function readKept(doc) {
  const files = await doc.getAttachments();
  const file = files && files[FILE];
  return file ? JSON.parse(new TextDecoder().decode(file.content)) : null;
}

/** Lays the kept markups, layers (with their folders) and columns into a model just reset for the
 *  document, and tells pdf.js not to draw their annotations (rendered with
 *  AnnotationMode.ENABLE_STORAGE). */
export function load(model, doc, kept) {
  model.load(kept.markups.filter((m) => m.page < doc.numPages), kept.layers, kept.columns, kept.revisions, kept.folders);
  if (kept.extra) extra.set(model, kept.extra);
  (kept.sheets || []).forEach((sheet, i) => { if (model.pages[i]) Object.assign(model.pages[i], sheet); });
  for (const id of Object.values(kept.annots)) doc.annotationStorage.setValue(id, { noView: true });
}

/** Writes the model's markups into a document pdf-lib loaded: the annotations an earlier Save
 *  wrote go (those of the kept file's markups, and of the model's, should pages have come without
 *  the file), each markup becomes an annotation again, and the kept file is written anew (none
 *  when the model has nothing to keep). */
export async function writeMarkups(pdf, model) {
  stripMarkups(pdf, model);
  // The sheets' scales and scale regions (measure.js), titles (outline.js) and revisions are kept with them,
  // and the revision schedule (review.js) and what the set's work keeps of the document (sets.js).
  const sheets = model.pages.map(({ scales, viewports, title, rev }) => ({ scales, viewports, title, rev }));
  const scaled = sheets.some((s) => s.scales || s.viewports || s.title || s.rev);
  const more = extra.get(model) || {}, extras = Object.keys(more).length > 0;
  if (!model.markups.length && !model.layers.length && !model.folders.list.length && !model.columns.length && !scaled && !model.revisions && !extras) return;
  const pages = pdf.getPages();
  const pictures = await embedPictures(pdf, model.markups);
  const annots = {};
  for (const markup of model.markups) {
    const page = pages[markup.page];
    const ref = pdf.context.register(annotation(pdf.context, markup, page.ref, pictures, page.getRotation().angle));
    // Added to the list as it is: pdf-lib's addAnnot would wrap the sheet's content in one more
    // q … Q at each Save.
    const list = page.node.Annots();
    if (list) list.push(ref);
    else page.node.set(name("Annots"), pdf.context.obj([ref]));
    annots[markup.id] = ref.objectNumber + "R";
  }
  embedJson(pdf, FILE, { markups: model.markups, layers: model.layers, folders: model.folders, columns: model.columns, revisions: model.revisions || undefined,
    annots, ...(scaled ? { sheets } : {}), ...(extras ? { extra: more } : {}) },
    "The markups, kept so that Allelin PDF opens them as markups again");
}

/** Each markup's appearance as Save draws it, registered in a document pdf-lib loaded: [{ markup,
 *  ref (a form in its sheet's space) }], for flattening (flatten.js). */
export async function appearances(pdf, markups) {
  const pages = pdf.getPages(), pictures = await embedPictures(pdf, markups);
  return markups.map((markup) => ({ markup, ref: annotation(pdf.context, markup, pages[markup.page].ref, pictures).lookup(name("AP"), PDFDict).get(name("N")) }));
}

/** Takes out of a document pdf-lib loaded what an earlier Save wrote for the markups: the kept
 *  file, and the annotations of its markups and of the model's. */
export function stripMarkups(pdf, model) {
  const before = takeJson(pdf, FILE);
  dropAnnots(pdf, new Set([...Object.keys(before ? before.annots : {}), ...model.markups.map((m) => m.id)]));
}

/** Takes a file (its name) out of the document's embedded files; answers its JSON, null if none. */
export function takeJson(pdf, file) {
  const names = pdf.catalog.lookupMaybe(name("Names"), PDFDict);
  const tree = names && names.lookupMaybe(name("EmbeddedFiles"), PDFDict);
  return tree ? take(pdf.context, tree, file) : null;
}

// One node of the name tree: its own names, then its kids (a kid left empty goes too).
function take(context, node, file) {
  const names = node.lookupMaybe(name("Names"), PDFArray);
  for (let i = 0; names && i < names.size(); i += 2) {
    if (names.lookup(i).decodeText() !== file) continue;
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
    const found = take(context, kid, file);
    if (!found) continue;
    if (!kid.has(name("Kids")) && kid.lookup(name("Names"), PDFArray).size() === 0) {
      context.delete(kids.get(i));
      kids.remove(i);
    }
    return found;
  }
  return null;
}

/** Takes every annotation whose /NM is one of `ids` off its page, with its appearance and what
 *  the appearance draws (a stamp's picture or page). */
function dropAnnots(pdf, ids) {
  const { context } = pdf;
  for (const page of pdf.getPages()) {
    const list = page.node.Annots();
    for (let i = list ? list.size() - 1 : -1; i >= 0; i--) {
      const annot = context.lookup(list.get(i));
      const nm = annot instanceof PDFDict && annot.lookup(name("NM"));
      if (!(nm && nm.decodeText && ids.has(nm.decodeText()))) continue;
      const ap = annot.lookupMaybe(name("AP"), PDFDict);
      if (ap) dropTree(context, ap.get(name("N")));
      context.delete(list.get(i));
      list.remove(i);
    }
  }
}

/** Deletes an object and every object it leads to: an appearance Save wrote, whose objects were
 *  all written for it alone. */
export function dropTree(context, ref, seen = new Set()) {
  if (!(ref instanceof PDFRef) || seen.has(ref)) return;
  seen.add(ref);
  const walk = (object) => {
    if (object instanceof PDFRef) dropTree(context, object, seen);
    else if (object instanceof PDFStream) walk(object.dict);
    else if (object instanceof PDFDict) for (const value of object.values()) walk(value);
    else if (object instanceof PDFArray) object.asArray().forEach(walk);
  };
  const object = context.lookup(ref);
  context.delete(ref);
  walk(object);
}

/** Each picture and PDF page the stamps show, embedded once: its data → { ref, size, unit }, the
 *  size in its own units (an image's pixels, a page's points), `unit` when it draws in a unit
 *  square (an image). */
async function embedPictures(pdf, markups) {
  const made = new Map();
  for (const m of markups) {
    const page = m.type === "stamp" && m.pdf && m.pdf.data;
    const data = page || (m.type === "stamp" && m.picture) || (m.type === "placed" && m.placed && m.placed.picture);
    if (!data || made.has(data)) continue;
    if (page) made.set(data, await embedPage(pdf, page));
    else {
      const image = await pdf.embedPng(data);
      made.set(data, { ref: image.ref, size: [image.width, image.height], unit: true });
    }
  }
  return made;
}

/** The first page of a PDF (base64) as a form in the document, drawn in its own lines: its content
 *  and a copy of its resources, nothing else of that PDF. */
async function embedPage(pdf, data) {
  const source = await lib.PDFDocument.load(data, { ignoreEncryption: true, updateMetadata: false });
  const page = source.getPage(0);
  const { x, y, width, height } = page.getCropBox();
  const contents = page.node.Contents();
  const parts = (contents instanceof PDFArray ? contents.asArray().map((ref) => source.context.lookup(ref)) : contents ? [contents] : [])
    .map((stream) => lib.decodePDFRawStream(stream).decode());
  const content = new Uint8Array(parts.reduce((n, part) => n + part.length + 1, 0));
  parts.reduce((at, part) => { content.set(part, at); content[at + part.length] = 10; return at + part.length + 1; }, 0);
  const copy = lib.PDFObjectCopier.for(source.context, pdf.context).copy;
  const form = pdf.context.flateStream(content, {
    Type: "XObject", Subtype: "Form", BBox: [x, y, x + width, y + height], Matrix: [1, 0, 0, 1, -x, -y],
    Resources: copy(page.node.Resources() || source.context.obj({})),
  });
  return { ref: pdf.context.register(form), size: [width, height], unit: false };
}

/** Embeds data as a JSON file (its name, and what it holds in words), in the root of the embedded
 *  files' name tree (a kid of its own when the root has kids, as readers then look only there). */
export function embedJson(pdf, file, data, description) {
  const { context, catalog } = pdf;
  const stream = context.register(context.flateStream(new TextEncoder().encode(JSON.stringify(data)),
    { Type: "EmbeddedFile", Subtype: "application/json" }));
  const spec = context.register(context.obj({
    Type: "Filespec", F: PDFString.of(file), UF: text(file), EF: { F: stream }, Desc: text(description),
  }));
  if (!catalog.has(name("Names"))) catalog.set(name("Names"), context.obj({}));
  const names = catalog.lookup(name("Names"), PDFDict);
  if (!names.has(name("EmbeddedFiles"))) names.set(name("EmbeddedFiles"), context.obj({ Names: [] }));
  const tree = names.lookup(name("EmbeddedFiles"), PDFDict);
  const key = text(file);
  if (tree.has(name("Kids"))) {
    tree.lookup(name("Kids"), PDFArray).push(context.register(context.obj({ Names: [key, spec], Limits: [key, key] })));
    return;
  }
  if (!tree.has(name("Names"))) tree.set(name("Names"), context.obj([]));
  const list = tree.lookup(name("Names"), PDFArray);
  let at = 0;
  while (at < list.size() && list.lookup(at).decodeText() < file) at += 2;
  list.insert(at, spec);
  list.insert(at, key);
}

// The annotation each way overlay.js draws a markup becomes (a line of more than two points is a
// PolyLine), the intent a measure's annotation carries, and the kinds that are measures.
const SUBTYPES = { ellipse: "Circle", text: "FreeText", legend: "FreeText", stamp: "Stamp", count: "Ink", ink: "Ink", paths: "Ink", box: "Square", closed: "Polygon", line: "Line" };
const INTENTS = { arrow: "LineArrow", measureLength: "LineDimension", measurePolylength: "PolyLineDimension",
  measurePerimeter: "PolygonDimension", measureArea: "PolygonDimension", measureVolume: "PolygonDimension" };
const MEASURES = new Set(["measureLength", "measurePolylength", "measureArea", "measurePerimeter", "measureVolume", "measureAngle", "measureRadius"]);
const ENDINGS = ["none", "openArrow", "closedArrow", "circle", "square", "slash", "butt"];
const RED = "#E00000";

const number = (value, fallback) => (typeof value === "number" && Number.isFinite(value) ? value : fallback);
const pdfEnding = (key) => (ENDINGS.includes(key) ? key[0].toUpperCase() + key.slice(1) : "None");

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

/** One markup as an annotation dictionary, its appearance (drawn as overlay.js draws it)
 *  registered; `pictures` holds the stamps' pictures embedded (embedPictures); `turned`, the
 *  sheet's turn (its /Rotate), which its words are written upright against. */
export function annotation(context, markup, pageRef, pictures, turned = 0) {
  const m = { ...markup, geometry: markup.geometry || {}, style: markup.style || {} };
  const g = m.geometry, style = m.style, shape = shapeOf(m);
  const points = Array.isArray(g.points) ? g.points : [];
  const subtype = shape === "line" && points.length !== 2 ? "PolyLine" : SUBTYPES[shape];
  const lettered = shape === "text" || shape === "stamp";
  const width = number(style.width, 2);
  const dash = Array.isArray(style.dash) && style.dash.some((d) => d > 0) ? style.dash : undefined;
  const look = {
    stroke: colour(style.stroke === undefined ? (lettered ? style.color : RED) : style.stroke),
    fill: colour(style.fill === undefined && m.type === "redact" ? "#000000" : style.fill),
    width, dash, opacity: Math.max(0, Math.min(1, number(style.opacity, 1))),
    multiply: style.blend === "multiply" || m.type === "highlight",
  };
  const dict = {
    Type: "Annot", Subtype: subtype, P: pageRef, F: m.locked ? 4 | 128 : 4, NM: text(m.id),
    T: text(m.author), Subj: text(m.subject), Contents: text(m.contents),
    M: date(m.modified), CreationDate: date(m.created),
    C: look.stroke || undefined, IC: look.fill || undefined, CA: look.opacity < 1 ? look.opacity : undefined,
    BS: { Type: "Border", W: width, S: dash ? "D" : "S", D: dash }, IT: INTENTS[m.type],
  };
  const sketch = new Sketch(look, turned);
  if (boxed(m)) sketch.turn(number(style.rotation, 0), g.rect);
  DRAW[shape](sketch, m, dict, pictures);
  const at = VALUED.has(m.type) && m.contents && labelPoint(m);
  if (at) {
    // The measure's text where overlay.js puts it (labelPoint: moved where it was dragged), over
    // a line.
    const [x, y] = at;
    const over = subtype === "Line" ? width + 2 : 0;
    sketch.write(m.contents, [x, y + over, x, y + over], {
      align: "center", valign: over ? "bottom" : "middle", margin: 0, fontSize: number(style.fontSize, 10), color: style.stroke,
    });
  }
  const rect = sketch.bounds(width / 2 + 1);
  dict.Rect = rect;
  dict.AP = { N: context.register(sketch.form(context, rect)) };
  return context.obj(dict);
}

const cloudy = (m) => (m.style.cloud === undefined ? m.type === "cloud" || m.type === "revcloud" : !!m.style.cloud);

// Each of overlay.js's shapes: its annotation's own keys, and its drawing.
const DRAW = {
  line(sketch, m, dict) {
    const measured = m.geometry.points || [];
    const [start, end] = [m.style.lineStart, m.style.lineEnd === undefined && m.type === "arrow" ? "openArrow" : m.style.lineEnd];
    if (dict.Subtype === "Line") dict.L = measured.flat();
    else dict.Vertices = measured.flat();
    dict.LE = [pdfEnding(start), pdfEnding(end)];
    dict.Cap = MEASURES.has(m.type) || undefined;
    // As overlay.js draws them: a dimension's line off the measured points with its extension
    // lines, a radius's circle.
    const dimension = dimensionLine(m), points = dimension || measured;
    if (dimension) {
      sketch.add("q", num(Math.max(0.5, sketch.look.width / 2)), "w");
      measured.forEach((p, i) => {
        const q = dimension[i], l = Math.hypot(q[0] - p[0], q[1] - p[1]) || 1;
        sketch.poly([p, [q[0] + ((q[0] - p[0]) * 3) / l, q[1] + ((q[1] - p[1]) * 3) / l]]);
      });
      sketch.stroke().add("Q");
    }
    sketch.poly(points).stroke();
    if (points.length > 1) sketch.ending(start, points[0], points[1]).ending(end, points.at(-1), points.at(-2));
    const circle = m.type === "measureRadius" && circleOf(m);
    if (circle) sketch.ellipse([circle.centre[0] - circle.r, circle.centre[1] - circle.r, circle.centre[0] + circle.r, circle.centre[1] + circle.r]).stroke();
  },
  closed(sketch, m, dict) {
    const points = m.geometry.points || [];
    dict.Vertices = points.flat();
    if (cloudy(m)) return sketch.cloud(points, m.style, dict);
    sketch.poly(points, true);
    for (const hole of m.geometry.holes || []) sketch.poly(hole, true);
    return sketch.paint(true);
  },
  ink(sketch, m, dict) {
    const points = m.geometry.points || [];
    dict.InkList = [points.flat()];
    sketch.svg(inkPath(points)).stroke();
  },
  paths(sketch, m, dict) {
    const paths = m.geometry.paths.filter((run) => run.length);
    dict.InkList = paths.map((run) => run.flat());
    for (const run of paths) sketch.poly(run);
    sketch.stroke();
  },
  count(sketch, m, dict) {
    const r = number(m.style.countSize, Math.max(4, sketch.look.width * 2));
    const dots = (m.geometry.points || []).map(([x, y]) => Array.from({ length: 12 }, (_, i) => [x + r * Math.cos(i * Math.PI / 6), y + r * Math.sin(i * Math.PI / 6)]));
    dict.InkList = dots.map((dot) => dot.flat());
    sketch.add("q", ...sketch.rgb(colour(m.style.color || m.style.stroke), "rg"));
    for (const dot of dots) sketch.poly(dot, true);
    sketch.add("f Q");
  },
  box(sketch, m, dict, pictures) {
    const rect = m.geometry.rect;
    if (m.type === "placed" && m.placed && pictures.get(m.placed.picture)) sketch.place(pictures.get(m.placed.picture), rect);
    if (cloudy(m)) sketch.cloud(corners(rect), m.style, dict);
    else sketch.poly(corners(rect), true).paint(false, m.type !== "redact" || !!m.style.stroke);
    sketch.write(words(m), rect, { color: "#FFFFFF", align: "center", valign: "middle", ...m.style });
  },
  ellipse(sketch, m) {
    sketch.ellipse(m.geometry.rect).paint();
  },
  text(sketch, m, dict) {
    const g = m.geometry, style = m.style, callout = m.type === "callout";
    const ink = colour(style.color) || [0, 0, 0];
    dict.DA = PDFString.of(`/F1 ${num(number(style.fontSize, 12))} Tf ${ink.map(num).join(" ")} rg`);
    dict.Q = Math.max(0, ["left", "center", "right"].indexOf(style.align));
    const leaders = Array.isArray(g.leaders) ? g.leaders : [];
    if (leaders.length) {
      dict.IT = "FreeTextCallout";
      dict.CL = leaders[0].flat();
      dict.LE = pdfEnding(style.lineEnd || "openArrow");
    }
    for (const leader of leaders) sketch.poly(leader).stroke().ending(style.lineEnd || "openArrow", leader[0], leader[1] || leader[0]);
    if (Array.isArray(g.cloud) && g.cloud.length > 2) sketch.cloud(g.cloud, style, dict);
    else if (cloudy(m)) sketch.cloud(corners(g.rect), style, dict);
    else sketch.poly(corners(g.rect), true).paint(false, style.border !== false && (callout || style.border === true));
    sketch.write(words(m), g.rect, style);
  },
  legend(sketch, m, dict) {
    const t = tableOf(m), [x0, , , top] = m.geometry.rect;
    dict.DA = PDFString.of("/Helv 9 Tf 0 g");
    sketch.poly(corners([x0, top - t.height, x0 + t.width, top]), true).paint();
    sketch.add("q", num(sketch.look.width / 2), "w");
    for (const [a, b, c, d] of t.lines) sketch.poly([[a, b], [c, d]]);
    sketch.stroke().add("Q");
    for (const s of t.swatches) {
      const [fill, stroke] = [colour(s.fill), colour(s.stroke)];
      sketch.add("q", num(t.size / 6), "w", ...sketch.rgb(stroke, "RG"), ...sketch.rgb(fill, "rg"));
      sketch.poly(corners(s.rect), true).add(fill && stroke ? "B" : fill ? "f" : stroke ? "S" : "n", "Q");
    }
    sketch.add("BT", ...sketch.rgb(colour(m.style.color) || [0, 0, 0], "rg"));
    for (const c of t.cells) {
      const font = c.bold ? "Helvetica-Bold" : "Helvetica";
      sketch.pt([c.x, c.y]);
      sketch.add(`/${sketch.font(font)} ${num(c.size)} Tf`, `1 0 0 1 ${num(c.x)} ${num(c.y)} Tm`, StandardFontEmbedder.for(font).encodeText(c.text).toString(), "Tj");
    }
    sketch.add("ET");
  },
  stamp(sketch, m, dict, pictures) {
    const picture = pictures.get((m.pdf && m.pdf.data) || m.picture);
    if (picture) return sketch.place(picture, m.geometry.rect);
    const [x0, y0, x1, y1] = m.geometry.rect, stamp = m.stamp || {};
    const shape = stamp.shape || "rounded", w = x1 - x0, h = y1 - y0;
    if (shape === "oval") sketch.ellipse(m.geometry.rect).stroke();
    else if (shape !== "none") {
      const r = shape === "rounded" ? Math.min(w, h) / 6 : 0;
      for (const inset of shape === "double" ? [0, Math.min(w, h) / 12] : [0]) sketch.roundRect([x0 + inset, y0 + inset, x1 - inset, y1 - inset], r).stroke();
    }
    sketch.write(m.stamp ? stampRuns(m) : words(m), m.geometry.rect, { bold: true, align: "center", valign: "middle", fontSize: 14, ...m.style, color: m.style.color || stamp.colour });
  },
};

// The standard fonts by family, plain, bold, italic and both, as the program writes any other
// font: Helvetica.
const FONTS = {
  Helvetica: ["Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique"],
  Times: ["Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic"],
  Courier: ["Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique"],
};

function fontOf(style) {
  const family = Object.values(FONTS).find((faces) => faces.includes(style.font)) || FONTS.Helvetica;
  return family[(style.bold ? 1 : 0) + (style.italic ? 2 : 0)];
}

/** An appearance stream's content, in the page's space, and the box round all it draws. */
class Sketch {
  constructor(look, turned = 0) {
    this.look = look;
    this.turned = ((Math.round(Number(turned) / 90) * 90) % 360 + 360) % 360 || 0;
    this.ops = [];
    this.box = [Infinity, Infinity, -Infinity, -Infinity];
    this.resources = {};
    this.matrix = null;
  }

  /** Turns what is drawn by `degrees` about the box's centre, as overlay.js turns a box. */
  turn(degrees, [x0, y0, x1, y1]) {
    if (!degrees) return;
    const a = (degrees * Math.PI) / 180, c = Math.cos(a), s = Math.sin(a), cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
    this.matrix = [c, s, -s, c, cx - c * cx + s * cy, cy - s * cx - c * cy];
  }

  add(...parts) {
    this.ops.push(parts.join(" "));
    return this;
  }

  pt([x, y]) {
    const [a, b, c, d, e, f] = this.matrix || [1, 0, 0, 1, 0, 0];
    const [u, v] = [a * x + c * y + e, b * x + d * y + f];
    this.box = [Math.min(this.box[0], u), Math.min(this.box[1], v), Math.max(this.box[2], u), Math.max(this.box[3], v)];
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

  ellipse([x0, y0, x1, y1]) {
    const cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = (x1 - x0) / 2, ry = (y1 - y0) / 2, k = 0.5523;
    const at = (u, v) => this.pt([cx + u * rx, cy + v * ry]);
    return this.add(at(1, 0), "m")
      .add(at(1, k), at(k, 1), at(0, 1), "c").add(at(-k, 1), at(-1, k), at(-1, 0), "c")
      .add(at(-1, -k), at(-k, -1), at(0, -1), "c").add(at(k, -1), at(1, -k), at(1, 0), "c h");
  }

  roundRect([x0, y0, x1, y1], r) {
    const arc = (x, y) => `A${r} ${r} 0 0 1 ${x} ${y}`;
    return this.svg(`M${x0 + r} ${y0}L${x1 - r} ${y0}${arc(x1, y0 + r)}L${x1} ${y1 - r}${arc(x1 - r, y1)}`
      + `L${x0 + r} ${y1}${arc(x0, y1 - r)}L${x0} ${y0 + r}${arc(x0 + r, y0)}Z`);
  }

  /** A cloud round a closed outline, as overlay.js scallops it. */
  cloud(points, style, dict) {
    dict.BE = { S: "C", I: number(style.cloudIntensity, 1) };
    if (dict.Subtype === "Polygon") dict.IT = "PolygonCloud";
    return this.svg(cloudPath(points, scallop(style))).paint();
  }

  /** SVG path data as overlay.js writes it (M L H V Q C A Z, and l) as PDF's path operators. */
  svg(d) {
    const tokens = d.match(/[A-Za-z]|-?(?:\d+\.?\d*|\.\d+)(?:e[-+]?\d+)?/g) || [];
    let i = 0, op = "", at = [0, 0], start = at;
    const next = () => Number(tokens[i++]);
    const pair = () => [next(), next()];
    while (i < tokens.length) {
      if (/[A-Za-z]/.test(tokens[i])) op = tokens[i++];
      if (op === "M") { at = start = pair(); this.add(this.pt(at), "m"); op = "L"; }
      else if (op === "L" || op === "l" || op === "H" || op === "V") {
        const to = op === "L" ? pair() : op === "l" ? pair().map((n, k) => n + at[k]) : op === "H" ? [next(), at[1]] : [at[0], next()];
        this.add(this.pt(at = to), "l");
      } else if (op === "Q") {
        const [c, to] = [pair(), pair()];
        this.curve([0, 1].map((k) => at[k] + (2 / 3) * (c[k] - at[k])), [0, 1].map((k) => to[k] + (2 / 3) * (c[k] - to[k])), at = to);
      } else if (op === "C") this.curve(pair(), pair(), at = pair());
      else if (op === "A") {
        const [rx, ry, turn, large, sweep] = [next(), next(), next(), next(), next()], to = pair();
        this.arc(at, to, rx, ry, turn, large, sweep);
        at = to;
      } else if (op === "Z" || op === "z") { this.add("h"); at = start; }
      else i++;
    }
    return this;
  }

  curve(c1, c2, to) {
    return this.add(this.pt(c1), this.pt(c2), this.pt(to), "c");
  }

  /** An SVG elliptical arc from `from` to `to` as cubic curves, a quarter turn at most each. */
  arc(from, to, rx, ry, turn, large, sweep) {
    const c = arcCentre(from, to, rx, ry, turn, large, sweep);
    if (!c) return this.add(this.pt(to), "l");
    const { cx, cy, cos, sin, a0, span } = c;
    rx = c.rx; ry = c.ry;
    const n = Math.ceil(Math.abs(span) / (Math.PI / 2) - 1e-9) || 1, step = span / n, t = (4 / 3) * Math.tan(step / 4);
    const point = (a) => [cx + rx * Math.cos(a) * cos - ry * Math.sin(a) * sin, cy + rx * Math.cos(a) * sin + ry * Math.sin(a) * cos];
    const slope = (a) => [-rx * Math.sin(a) * cos - ry * Math.cos(a) * sin, -rx * Math.sin(a) * sin + ry * Math.cos(a) * cos];
    for (let s = 0; s < n; s++) {
      const a = a0 + s * step, b = a + step, [p, q, u, v] = [point(a), point(b), slope(a), slope(b)];
      this.curve([p[0] + t * u[0], p[1] + t * u[1]], [q[0] - t * v[0], q[1] - t * v[1]], q);
    }
    return this;
  }

  /** Strokes the path (a path with nothing to stroke with is dropped). */
  stroke() {
    return this.add(this.look.stroke ? "S" : "n");
  }

  /** Fills and strokes the path as the look has it (unless not `lined`), by the even-odd rule
   *  when it has `holes`. */
  paint(holes = false, lined = true) {
    const fill = this.look.fill, stroke = lined && this.look.stroke;
    const op = fill && stroke ? "B" : fill ? "f" : stroke ? "S" : "n";
    return this.add(holes && fill ? op + "*" : op);
  }

  /** A line ending at `tip`, the line coming from `from`, as overlay.js draws it: undashed, a
   *  closed one filled with the line's colour. */
  ending(kind, tip, from) {
    const end = lineEnd(kind, tip, from, this.look.width);
    if (!end) return this;
    this.add("q [] 0 d", ...(end.filled ? this.rgb(this.look.stroke, "rg") : [])).svg(end.d);
    return this.add(end.filled && this.look.stroke ? "b Q" : this.look.stroke ? "S Q" : "n Q");
  }

  /** A markup's words in its style's standard font, laid out in a box as overlay.js lays them
   *  (margin, line height, alignment), wrapped at spaces; a box of no width (a point) keeps the
   *  lines as they are. `words` is text, or runs of it each with its own look over the style's
   *  ({ text, fontSize, bold, lineHeight }: a stamp's lines). */
  write(words, rect, style) {
    const runs = typeof words === "string" ? [{ text: words }] : words;
    if (!runs.some((run) => run.text)) return this;
    // On a turned sheet the words read upright as the sheet is shown, as overlay.js lays them out
    // on the screen: in the box as seen, turned with the sheet.
    const cx = (rect[0] + rect[2]) / 2, cy = (rect[1] + rect[3]) / 2, turn = this.turned;
    const [hw, hh] = turn % 180 ? [(rect[3] - rect[1]) / 2, (rect[2] - rect[0]) / 2] : [(rect[2] - rect[0]) / 2, (rect[3] - rect[1]) / 2];
    const [x0, y0, x1, y1] = [cx - hw, cy - hh, cx + hw, cy + hh];
    const a = (turn * Math.PI) / 180, cos = Math.round(Math.cos(a)), sin = Math.round(Math.sin(a));
    const seen = ([x, y]) => [cx + cos * (x - cx) - sin * (y - cy), cy + sin * (x - cx) + cos * (y - cy)];
    const margin = number(style.margin, 4);
    const lines = runs.flatMap((run) => {
      const look = { ...style, ...run }, font = fontOf(look), face = StandardFontEmbedder.for(font), key = this.font(font);
      const size = number(look.fontSize, 12), lead = size * (number(look.lineHeight, 0) > 0 ? look.lineHeight : 1.2);
      const ascent = face.font.Ascender / 1000 * size, descent = -face.font.Descender / 1000 * size;
      const plain = [...run.text].map((ch) => (ch === "\n" || face.encoding.canEncodeUnicodeCodePoint(ch.codePointAt(0)) ? ch : "?")).join("");
      return wrap(face, size, plain, x1 > x0 ? x1 - x0 - 2 * margin : Infinity).map((line) => ({ line, face, key, size, lead, ascent, descent }));
    });
    const height = lines.reduce((sum, l) => sum + l.lead, 0), last = lines.at(-1);
    const top = style.valign === "bottom" ? y0 + margin + last.descent + last.ascent + height - last.lead
      : style.valign === "middle" ? (y0 + y1) / 2 + height / 2
        : y1 - margin;
    this.add("q");
    if (turn) this.add(cos, sin, -sin, cos, num(cx - cos * cx + sin * cy), num(cy - sin * cx - cos * cy), "cm");
    if (x1 > x0) this.add(`${num(x0)} ${num(y0)} ${num(x1 - x0)} ${num(y1 - y0)} re W n`);
    this.add("BT", ...this.rgb(colour(style.color) || [0, 0, 0], "rg"));
    let above = 0;
    for (const { line, face, key, size, lead, ascent, descent } of lines) {
      const w = face.widthOfTextAtSize(line, size), y = top - above - ascent;
      const x = style.align === "center" ? (x0 + x1 - w) / 2 : style.align === "right" ? x1 - margin - w : x0 + margin;
      above += lead;
      this.pt(seen([x, y - descent]));
      this.pt(seen([x + w, y + ascent]));
      this.add(`/${key} ${num(size)} Tf`, `1 0 0 1 ${num(x)} ${num(y)} Tm`, face.encodeText(line).toString(), "Tj");
    }
    return this.add("ET", "Q");
  }

  /** The name a standard font goes by in the appearance's resources, added there the first time. */
  font(base) {
    const fonts = this.resources.Font ??= {};
    const key = Object.keys(fonts).find((k) => fonts[k].BaseFont === base) || "F" + (Object.keys(fonts).length + 1);
    fonts[key] = { Type: "Font", Subtype: "Type1", BaseFont: base, Encoding: "WinAnsiEncoding" };
    return key;
  }

  /** A picture embedded (embedPictures) drawn in a box as overlay.js draws it: its shape kept,
   *  as large as the box takes, in the middle. */
  place({ ref, size: [w, h], unit }, [x0, y0, x1, y1]) {
    const k = Math.min((x1 - x0) / w, (y1 - y0) / h), x = (x0 + x1 - w * k) / 2, y = (y0 + y1 - h * k) / 2;
    const xobjects = this.resources.XObject ??= {};
    const key = "P" + (Object.keys(xobjects).length + 1);
    xobjects[key] = ref;
    for (const corner of corners([x, y, x + w * k, y + h * k])) this.pt(corner);
    return this.add("q", unit ? `${num(w * k)} 0 0 ${num(h * k)}` : `${num(k)} 0 0 ${num(k)}`, num(x), num(y), "cm", `/${key} Do`, "Q");
  }

  /** [x0, y0, x1, y1] round all drawn, grown by `pad`. */
  bounds(pad) {
    const [x0, y0, x1, y1] = this.box;
    return Number.isFinite(x0) ? [x0 - pad, y0 - pad, x1 + pad, y1 + pad] : [0, 0, 0, 0];
  }

  /** The appearance stream: a form over `rect` drawn in page space, with the look's line,
   *  opacity and blend, turned as the markup is. */
  form(context, rect) {
    const { stroke, fill, width, dash, opacity, multiply } = this.look;
    const head = [...this.rgb(stroke, "RG"), ...this.rgb(fill, "rg"), num(width), "w 1 j", dash ? "0 J" : "1 J"];
    if (dash) head.push(`[${dash.map(num).join(" ")}] 0 d`);
    if (this.matrix) head.push(...this.matrix.map(num), "cm");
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
