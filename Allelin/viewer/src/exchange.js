// Markups going to another file and coming from one (Markups ▸ Export Markups…, Import Markups…,
// a markups file dropped on the page): Allelin PDF's own markups file (.json: every markup whole,
// with the layers and columns they use) and Bluebeam's (.bax: XML, a <Page> per sheet, an
// <Annotation> per markup whose <Raw> is its PDF annotation dictionary, zlib-compressed, in hex;
// the dictionary also keeps the markup whole under /AllelinMarkup, so one exported and imported
// again is the same markup). The export is written through the document scheme (a PUT with
// ?export, to the file the program named); the program hears "exported". An import adds the
// markups as one undoable step and answers how many; a dropped file's outcome comes as
// "markupsImported" ({ count, name } or { name, error }).

import { annotation, lib } from "./annots.js";
import { newId } from "./marks.js";

// pdf-lib as the page loads it (annots.js: the vendored copy, or npm's in node's tests).
const { PDFArray, PDFContext, PDFDict, PDFHexString, PDFName, PDFNumber, PDFObjectParser, PDFRawStream } = lib;

const FORMAT = "Allelin PDF markups";
/** No pictures embedded: a .bax's dictionary keeps no appearance (a placed picture's included). */
const NO_PICTURES = new Map();
const KEEP = "AllelinMarkup";

/** Markups an export of all of them holds (as the program counts them: SetListing.Listed). */
export const listed = (m) => !!m.type && m.type !== "usage" && !m.unlisted;

/** Allelin PDF's markups file: the markups with the sheets they are on (index, label, size, scale)
 *  and the layers and columns of the document. */
export function toJson(markups, sheets, layers, columns) {
  const used = new Set(markups.map((m) => m.page));
  return JSON.stringify({
    format: FORMAT, version: 1,
    sheets: sheets.filter((s) => used.has(s.index)),
    layers: layers.filter((l) => markups.some((m) => m.layer === l.name || m.layer === l.id)),
    columns, markups,
  }, null, 1);
}

const xml = (s) => String(s ?? "").replace(/[&<>"]/g, (c) => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;" })[c]);
const unxml = (s) => String(s).replace(/&(lt|gt|quot|apos|amp|#\d+|#x[0-9a-f]+);/gi, (_, e) => ({ lt: "<", gt: ">", quot: '"', apos: "'", amp: "&" })[e.toLowerCase()]
  ?? String.fromCodePoint(e[1].toLowerCase() === "x" ? parseInt(e.slice(2), 16) : Number(e.slice(1))));
const hex = (bytes) => Array.from(bytes, (b) => b.toString(16).padStart(2, "0")).join("");
const unhex = (text) => Uint8Array.from(text.replace(/\s+/g, "").match(/../g) || [], (h) => parseInt(h, 16));
/** An ISO time as the file writes it (seven decimals of the second). */
const baxTime = (iso) => (iso ? new Date(iso).toISOString().replace(/\.(\d{3})Z$/, ".$10000Z") : "");

/** The PDF annotation dictionary of a markup as .bax keeps it: without its appearance and page,
 *  with the markup whole under /AllelinMarkup. */
function rawOf(markup) {
  const context = PDFContext.create();
  const dict = annotation(context, markup, null, NO_PICTURES);
  dict.delete(PDFName.of("AP"));
  dict.delete(PDFName.of("P"));
  dict.set(PDFName.of(KEEP), PDFHexString.fromText(JSON.stringify(markup)));
  return context.flateStream(dict.toString()).contents;
}

/** Bluebeam's markups file: a <Page> per sheet with markups (index, label, size in points), an
 *  <Annotation> per markup. */
export function toBax(markups, sheets) {
  const out = ['<?xml version="1.0" encoding="utf-8"?>', '<Document Version="1">'];
  for (const sheet of sheets) {
    const list = markups.filter((m) => m.page === sheet.index);
    if (!list.length) continue;
    out.push(`<Page Index="${sheet.index}">`, `<Label>${xml(sheet.label)}</Label>`, `<Width>${sheet.width}</Width>`, `<Height>${sheet.height}</Height>`);
    list.forEach((m, i) => {
      const context = PDFContext.create();
      const subtype = annotation(context, m, null, NO_PICTURES).get(PDFName.of("Subtype")).decodeText();
      const colour = m.style && (m.style.stroke || m.style.color);
      out.push("<Annotation>", `<Page>${sheet.index + 1}</Page>`, m.contents ? `<Contents>${xml(m.contents)}</Contents>` : "<Contents />",
        `<ModDate>${baxTime(m.modified)}</ModDate>`, colour ? `<Color>${xml(String(colour).toUpperCase())}</Color>` : "",
        `<Type>${subtype}</Type>`, `<ID>${xml(m.id)}</ID>`, `<TypeInternal>Bluebeam.PDF.Annotations.Annotation${subtype}</TypeInternal>`,
        `<Raw>${hex(rawOf(m))}</Raw>`, `<Index>${i}</Index>`, `<Subject>${xml(m.subject)}</Subject>`,
        `<CreationDate>${baxTime(m.created)}</CreationDate>`, `<Author>${xml(m.author)}</Author>`, "</Annotation>");
    });
    out.push("</Page>");
  }
  out.push("</Document>");
  return out.filter(Boolean).join("\n") + "\n";
}

/** A PDF date (D:YYYYMMDDHHmmSS±HH'mm') as ISO text; "" when it isn't one. */
function pdfDate(text) {
  const m = /^D:(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?([Zz+-])?(\d{2})?'?(\d{2})?/.exec(text || "");
  if (!m) return "";
  const [, y, mo = "01", d = "01", h = "00", mi = "00", s = "00", sign, oh = "00", om = "00"] = m;
  const zone = !sign || /z/i.test(sign) ? "Z" : `${sign}${oh}:${om}`;
  const at = new Date(`${y}-${mo}-${d}T${h}:${mi}:${s}${zone}`);
  return Number.isNaN(at.getTime()) ? "" : at.toISOString();
}

/** "#RRGGBB" of a PDF colour array (gray, RGB or CMYK); undefined for none. */
function colourOf(array) {
  const c = array instanceof PDFArray ? array.asArray().map((n) => n.asNumber()) : [];
  const rgb = c.length === 1 ? [c[0], c[0], c[0]] : c.length === 3 ? c : c.length === 4 ? c.slice(0, 3).map((v) => (1 - v) * (1 - c[3])) : null;
  return rgb ? "#" + rgb.map((v) => Math.round(Math.max(0, Math.min(1, v)) * 255).toString(16).padStart(2, "0")).join("").toUpperCase() : undefined;
}

const numbers = (o) => (o instanceof PDFArray ? o.asArray().map((n) => (n instanceof PDFNumber ? n.asNumber() : 0)) : []);
const pairs = (list) => Array.from({ length: Math.floor(list.length / 2) }, (_, i) => [list[2 * i], list[2 * i + 1]]);
const text = (o) => (o && o.decodeText ? o.decodeText() : "");
const ENDS = { OpenArrow: "openArrow", ClosedArrow: "closedArrow", Circle: "circle", Square: "square", Slash: "slash", Butt: "butt" };

/** A markup of this page from another program's annotation dictionary (the kinds a markup can
 *  be: Square, Circle, Line, PolyLine, Polygon, Ink, FreeText, Stamp); null for another kind. */
export function markupOf(dict, page) {
  const get = (key) => dict.lookup(PDFName.of(key));
  const subtype = text(get("Subtype")), intent = text(get("IT"));
  const rect = numbers(get("Rect"));
  const border = get("BS") instanceof PDFDict ? get("BS") : null;
  const width = border && border.lookup(PDFName.of("W")) ? border.lookup(PDFName.of("W")).asNumber() : 1;
  const dash = border ? numbers(border.lookup(PDFName.of("D"))) : [];
  const da = text(get("DA"));
  const [, size, ink] = /(\d*\.?\d+)\s+Tf(?:.*?((?:\d*\.?\d+\s+){3})rg)?/.exec(da) || [];
  const style = { stroke: colourOf(get("C")), fill: colourOf(get("IC")), width };
  if (get("CA")) style.opacity = get("CA").asNumber();
  if (dash.length) style.dash = dash;
  // The box inside the annotation's rectangle: its /RD, else half its line.
  const inset = numbers(get("RD"));
  const [l, b, r, t] = inset.length === 4 ? inset : [width / 2, width / 2, width / 2, width / 2];
  const box = rect.length === 4 ? [Math.min(rect[0], rect[2]) + l, Math.min(rect[1], rect[3]) + b, Math.max(rect[0], rect[2]) - r, Math.max(rect[1], rect[3]) - t] : null;
  const ends = get("LE") instanceof PDFArray ? get("LE").asArray().map((n) => ENDS[text(n)] || "none") : [];
  let type, geometry;
  switch (subtype) {
    case "Square": type = "rect"; geometry = { rect: box }; break;
    case "Circle": type = "ellipse"; geometry = { rect: box }; break;
    case "Line": type = intent === "LineDimension" ? "measureLength" : ends[1] && ends[1] !== "none" ? "arrow" : "line"; geometry = { points: pairs(numbers(get("L"))) }; break;
    case "PolyLine": type = intent === "PolyLineDimension" ? "measurePolylength" : "polyline"; geometry = { points: pairs(numbers(get("Vertices"))) }; break;
    case "Polygon": type = intent === "PolygonCloud" ? "cloud" : intent === "PolygonDimension" ? "measureArea" : "polygon"; geometry = { points: pairs(numbers(get("Vertices"))) }; break;
    case "Ink": type = "pen"; geometry = { points: pairs(numbers((get("InkList") || { asArray: () => [] }).asArray()[0])) }; break;
    case "FreeText": {
      type = intent === "FreeTextCallout" ? "callout" : "text";
      geometry = { rect: box };
      const leader = pairs(numbers(get("CL")));
      if (type === "callout" && leader.length) geometry.leaders = [leader];
      if (ink) style.color = "#" + ink.trim().split(/\s+/).map((v) => Math.round(Number(v) * 255).toString(16).padStart(2, "0")).join("").toUpperCase();
      if (size) style.fontSize = Number(size);
      break;
    }
    case "Stamp": type = "stamp"; geometry = { rect: box }; break;
    default: return null;
  }
  if (ends.length && (type === "line" || type === "arrow" || type === "polyline")) [style.lineStart, style.lineEnd] = ends;
  for (const key of Object.keys(style)) if (style[key] === undefined) delete style[key];
  const modified = pdfDate(text(get("M")));
  return {
    id: text(get("NM")) || newId(), type, page, subject: text(get("Subj")), author: text(get("T")),
    created: pdfDate(text(get("CreationDate"))) || modified, modified, layer: "", group: "",
    locked: ((get("F") && get("F").asNumber()) & 128) !== 0, contents: text(get("Contents")), style, geometry,
    ...(type === "stamp" ? { stamp: { title: text(get("Contents")) || text(get("Name")) } } : {}),
  };
}

/** The markups of a .bax file, each on its sheet (counted from 0). */
export function fromBax(source) {
  const out = [];
  const field = (block, tag) => { const m = new RegExp(`<${tag}>([\\s\\S]*?)</${tag}>`).exec(block); return m ? unxml(m[1]) : ""; };
  for (const [, block] of source.matchAll(/<Annotation>([\s\S]*?)<\/Annotation>/g)) {
    const raw = field(block, "Raw");
    if (!raw) continue;
    const context = PDFContext.create();
    const bytes = lib.decodePDFRawStream(PDFRawStream.of(context.obj({ Filter: "FlateDecode" }), unhex(raw))).decode();
    const dict = PDFObjectParser.forBytes(bytes, context).parseObject();
    if (!(dict instanceof PDFDict)) continue;
    const page = Number(field(block, "Page")) - 1;
    const kept = dict.lookup(PDFName.of(KEEP));
    const markup = kept ? { ...JSON.parse(kept.decodeText()), page } : markupOf(dict, page);
    if (!markup) continue;
    const author = field(block, "Author"), subject = field(block, "Subject");
    if (!kept && author) markup.author = author;
    if (!kept && subject) markup.subject = subject;
    out.push(markup);
  }
  return out;
}

/** A markups file's markups, layers and columns: Allelin PDF's .json or a .bax. Throws on another. */
export function readMarkups(source) {
  const body = String(source || "").replace(/^\uFEFF/, "").trim();
  if (body.startsWith("{")) {
    let data;
    try { data = JSON.parse(body); } catch (error) { throw new Error("The markups file doesn't read: " + error.message); }
    if (data.format !== FORMAT || !Array.isArray(data.markups)) throw new Error("This JSON file isn't markups exported from Allelin PDF.");
    return { markups: data.markups, layers: data.layers || [], columns: data.columns || [], sheets: data.sheets || [] };
  }
  if (/^<\?xml|^<Document/.test(body) && /<Annotation>/.test(body)) return { markups: fromBax(body), layers: [], columns: [] };
  if (/^<\?xml|^<Document/.test(body)) return { markups: [], layers: [], columns: [] };
  throw new Error("This isn't a markups file: a .bax or an Allelin PDF .json was expected.");
}

export function api(ctx) {
  const { model, post, state } = ctx;

  /** The document's sheets: index, label, size in points, its own scale (measure.js). */
  async function sheets() {
    const out = [];
    for (let i = 0; i < state.pageCount; i++) {
      const [x0, y0, x1, y1] = (await state.doc.getPage(i + 1)).view;
      out.push({ index: i, label: model.pages[i].label || String(i + 1), width: x1 - x0, height: y1 - y0, scale: (model.pages[i].scales || [])[0] });
    }
    return out;
  }

  /** Adds a file's markups to the sheets this document has (as one step), with the layers and
   *  columns they use that it lacks and their sheets' scales where a sheet has none; a markup
   *  whose id is taken gets a new one. Answers how many. */
  function take({ markups, layers, columns, sheets = [] }) {
    const fitting = markups.filter((m) => m && m.type && Number.isInteger(m.page) && m.page >= 0 && m.page < state.pageCount);
    if (!fitting.length) return 0;
    const extra = columns.filter((c) => c && c.key && !model.columns.some((o) => o.key === c.key));
    if (extra.length) model.columns = [...model.columns, ...extra];
    model.change("import", () => {
      for (const l of layers) if (l && l.name && !model.layers.some((o) => o.name === l.name)) model.layers.push({ ...l });
      for (const s of sheets) if (!((model.pages[s.index] || {}).scales || []).length) window.allelin.setScale(s.index, s.scale);
      for (const m of fitting) model.put({ ...m, id: m.id && !model.get(m.id) ? m.id : newId() }, false);
    });
    return fitting.length;
  }

  // A markups file dropped on the page is imported as the Import command imports one.
  ctx.view.addEventListener("dragover", (e) => {
    if (state.doc && [...(e.dataTransfer.items || [])].some((i) => i.kind === "file")) e.preventDefault();
  });
  ctx.view.addEventListener("drop", async (e) => {
    const files = [...(e.dataTransfer.files || [])].filter((f) => /\.(bax|xml|json)$/i.test(f.name));
    if (!state.doc || !files.length) return;
    e.preventDefault();
    for (const file of files) {
      try {
        post({ type: "markupsImported", count: take(readMarkups(await file.text())), name: file.name });
      } catch (error) {
        post({ type: "markupsImported", name: file.name, error: error.message });
      }
    }
  });

  return {
    /** Writes the markups (`ids`, or every listed one) as a .bax or .json file where the program
     *  set the export to go; answers how many. */
    async exportMarkups(ids, { format } = {}) {
      const wanted = ids ? new Set(ids) : null;
      const markups = model.markups.filter((m) => (wanted ? wanted.has(m.id) : listed(m)));
      if (!markups.length) throw new Error("There are no markups to export.");
      const list = await sheets();
      const body = format === "bax" ? toBax(markups, list) : toJson(markups, list, model.layers, model.columns);
      const bytes = new TextEncoder().encode(body);
      const answer = await fetch(state.url + "?export", { method: "PUT", headers: { "Content-Type": format === "bax" ? "application/xml" : "application/json" }, body: bytes });
      if (!answer.ok) throw new Error((await answer.text()) || "The markups file couldn't be written.");
      post({ type: "exported", bytes: bytes.length });
      return markups.length;
    },
    /** Adds the markups of a .bax or .json file's text; answers how many were added. */
    importMarkups(text) {
      return take(readMarkups(text));
    },
  };
}
