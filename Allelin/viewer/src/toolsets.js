// Tool sets of Revu's Tool Chest (window.allelin.exportToolSet, importToolSet, importRevuProfile;
// ToolSetExport.cs, ToolSetImport.cs, RevuProfile.cs). A .btx is XML: a <Title> and one
// <ToolChestItem> a tool, whose <Raw> is the tool's PDF annotation dictionary, mostly
// zlib-compressed and written as hex (so is the title). Exporting writes each Tool Chest entry
// (ToolPreset: type, style, preset) as such a dictionary (its subtype, colours, width, dash,
// opacity, line ends, cloud, text look and text); importing reads them back into entries of the
// set the file names. A profile (.bpx) is read for the tool sets it holds: a zip of .btx files, or
// XML holding tool sets.

import { unzip } from "./readxlsx.js";
import { base64, unbase64 } from "./report.js";
import { newId } from "./marks.js";
import { TITLES } from "./tools.js";

const PREFIX = "Bluebeam.PDF.Annotations.Annotation";

// ---- PDF objects as text -----------------------------------------------------------------

/** A PDF object read from text: names as { name }, strings as text, numbers, booleans, arrays,
 *  dictionaries as objects; null for what it isn't. */
export function parsePdf(text) {
  let i = 0;
  const s = String(text);
  const space = () => { while (i < s.length && (/\s/.test(s[i]) || s[i] === "%")) { if (s[i] === "%") while (i < s.length && s[i] !== "\n") i++; else i++; } };
  const value = () => {
    space();
    const c = s[i];
    if (c === "<" && s[i + 1] === "<") {
      i += 2;
      const out = {};
      for (space(); i < s.length && !(s[i] === ">" && s[i + 1] === ">"); space()) {
        const key = value();
        out[key && key.name] = value();
      }
      i += 2;
      return out;
    }
    if (c === "[") {
      i++;
      const out = [];
      for (space(); i < s.length && s[i] !== "]"; space()) out.push(value());
      i++;
      return out;
    }
    if (c === "/") {
      let j = ++i;
      while (j < s.length && !/[\s/<>[\]()%{}]/.test(s[j])) j++;
      const name = s.slice(i, j).replace(/#([0-9a-f]{2})/gi, (_, h) => String.fromCharCode(parseInt(h, 16)));
      i = j;
      return { name };
    }
    if (c === "(") {
      let depth = 1, out = "";
      i++;
      while (i < s.length && depth) {
        const ch = s[i++];
        if (ch === "\\") {
          const e = s[i++];
          if (/[0-7]/.test(e)) { let o = e; while (o.length < 3 && /[0-7]/.test(s[i])) o += s[i++]; out += String.fromCharCode(parseInt(o, 8)); }
          else if (e === "\r" || e === "\n") { if (e === "\r" && s[i] === "\n") i++; }
          else out += { n: "\n", r: "\r", t: "\t", b: "\b", f: "\f" }[e] ?? e;
        } else if (ch === "(") { depth++; out += ch; }
        else if (ch === ")") { if (--depth) out += ch; }
        else out += ch;
      }
      return decodeText(out);
    }
    if (c === "<") {
      const end = s.indexOf(">", i);
      const hex = s.slice(i + 1, end).replace(/\s/g, "");
      i = end + 1;
      let bytes = "";
      for (let k = 0; k < hex.length; k += 2) bytes += String.fromCharCode(parseInt(hex.slice(k, k + 2).padEnd(2, "0"), 16));
      return decodeText(bytes);
    }
    const m = /^(-?\d*\.?\d+)(?:\s+(\d+)\s+R)?|^(true|false|null)/.exec(s.slice(i, i + 40));
    if (m) {
      i += m[0].length;
      if (m[3]) return m[3] === "null" ? null : m[3] === "true";
      return m[2] !== undefined ? null : Number(m[1]);
    }
    i++;
    return null;
  };
  return value();
}

/** A PDF string's bytes as text: UTF-16 with its mark, else one byte a character. */
function decodeText(bytes) {
  if (bytes.charCodeAt(0) === 0xfe && bytes.charCodeAt(1) === 0xff) {
    let out = "";
    for (let k = 2; k + 1 < bytes.length; k += 2) out += String.fromCharCode((bytes.charCodeAt(k) << 8) | bytes.charCodeAt(k + 1));
    return out;
  }
  return bytes;
}

/** A value written as PDF text (the opposite of parsePdf): { name } a name, text a string. */
export function writePdf(v) {
  if (v === null || v === undefined) return "null";
  if (typeof v === "number") return String(Math.round(v * 10000) / 10000);
  if (typeof v === "boolean") return String(v);
  if (typeof v === "string") {
    if ([...v].every((c) => c.charCodeAt(0) < 128)) return "(" + v.replace(/[\\()]/g, "\\$&").replace(/\r/g, "\\r").replace(/\n/g, "\\n") + ")";
    return "<FEFF" + [...v].map((c) => c.charCodeAt(0).toString(16).padStart(4, "0")).join("").toUpperCase() + ">";
  }
  if (Array.isArray(v)) return "[" + v.map(writePdf).join(" ") + "]";
  if ("name" in v && Object.keys(v).length === 1) return "/" + v.name;
  return "<<" + Object.entries(v).filter(([, x]) => x !== undefined).map(([k, x]) => "/" + k + writePdf(x).replace(/^(?=[^[(</])/, " ")).join("") + ">>";
}

// ---- entries and annotation dictionaries -------------------------------------------------

const ENDS = ["none", "openArrow", "closedArrow", "circle", "square", "slash", "butt"];
const toEnd = (key) => ({ name: ENDS.includes(key) ? key[0].toUpperCase() + key.slice(1) : "None" });
const fromEnd = (name) => ENDS.find((e) => e.toLowerCase() === String(name || "").toLowerCase()) || "none";

function rgb(hex) {
  let h = String(hex || "").trim().replace(/^#/, "");
  if (h.length === 3) h = [...h].map((c) => c + c).join("");
  return /^[0-9a-f]{6}$/i.test(h) ? [0, 2, 4].map((k) => Math.round((parseInt(h.slice(k, k + 2), 16) / 255) * 1000) / 1000) : undefined;
}

const hexOf = (c) => (Array.isArray(c) && c.length === 3 ? "#" + c.map((v) => Math.round(Math.min(1, Math.max(0, Number(v) || 0)) * 255).toString(16).padStart(2, "0")).join("").toUpperCase()
  : Array.isArray(c) && c.length === 1 ? hexOf([c[0], c[0], c[0]]) : undefined);

/** Each tool's annotation: its subtype and what its dictionary adds; null for a tool no
 *  annotation is. */
const SHAPES = {
  text: { subtype: "FreeText" }, callout: { subtype: "FreeText", IT: "FreeTextCallout" },
  cloudCallout: { subtype: "FreeText", IT: "FreeTextCallout", cloud: true },
  pen: { subtype: "Ink" }, highlight: { subtype: "Ink" }, line: { subtype: "Line" }, arrow: { subtype: "Line", arrow: true },
  polyline: { subtype: "PolyLine" }, rect: { subtype: "Square" }, ellipse: { subtype: "Circle" }, polygon: { subtype: "Polygon" },
  cloud: { subtype: "Polygon", cloud: true }, revcloud: { subtype: "Polygon", cloud: true },
  measureLength: { subtype: "Line", IT: "LineDimension" }, measurePerimeter: { subtype: "PolyLine", IT: "PolyLineDimension" }, measureArea: { subtype: "Polygon", IT: "PolygonDimension" },
};

/** Why a tool can't go into a tool set, or "" when it can. */
export function leftOut(entry) {
  if (!entry || typeof entry !== "object" || !entry.type) return "it names no tool";
  if (entry.signature || (entry.preset && entry.preset.signature)) return "signatures stay in Allelin PDF";
  if (!SHAPES[entry.type]) return `a tool set has no ${TITLES[entry.type] || entry.type} tools`;
  return "";
}

/** A Tool Chest entry as a tool's annotation dictionary. */
export function toDict(entry) {
  const shape = SHAPES[entry.type], st = entry.style || {}, text = shape.subtype === "FreeText";
  const width = Number(st.width);
  const dash = Array.isArray(st.dash) && st.dash.some((d) => d > 0) ? st.dash.map(Number) : null;
  const d = {
    Type: { name: "Annot" }, Subtype: { name: shape.subtype },
    IT: shape.IT ? { name: shape.IT } : undefined,
    Subj: String(entry.subject || entry.name || entry.type),
    C: rgb(st.stroke),
    IC: rgb(st.fill),
    CA: Number.isFinite(Number(st.opacity)) && st.opacity !== undefined ? Number(st.opacity) : undefined,
    BS: Number.isFinite(width) || dash ? { W: Number.isFinite(width) ? width : 1, S: { name: dash ? "D" : "S" }, D: dash || undefined } : undefined,
    BE: shape.cloud || st.cloud ? { S: { name: "C" }, I: Number(st.cloudIntensity) || 1 } : undefined,
    LE: shape.subtype === "Line" || shape.subtype === "PolyLine" ? [toEnd(st.lineStart || "none"), toEnd(st.lineEnd || (shape.arrow ? "openArrow" : "none"))]
      : shape.IT === "FreeTextCallout" ? { name: toEnd(st.lineEnd || "openArrow").name } : undefined,
    DA: text ? `${(rgb(st.color) || [0, 0, 0]).join(" ")} rg /Helv ${Number(st.fontSize) || 12} Tf` : undefined,
    Q: text ? { left: 0, center: 1, right: 2 }[st.align] ?? 0 : undefined,
    Contents: entry.preset && typeof entry.preset.contents === "string" && entry.preset.contents ? entry.preset.contents : undefined,
    Rect: [0, 0, 100, 50],
  };
  return d;
}

/** The tool (Tools.cs name) an annotation dictionary is; null for one with none. */
export function toolOf(d) {
  const sub = d.Subtype && d.Subtype.name, it = d.IT && d.IT.name, cloud = d.BE && d.BE.S && d.BE.S.name === "C";
  const arrow = Array.isArray(d.LE) && d.LE.some((e) => e && /arrow/i.test(e.name));
  switch (sub) {
    case "FreeText": return it === "FreeTextCallout" || Array.isArray(d.CL) ? (cloud ? "cloudCallout" : "callout") : "text";
    case "Ink": return "pen";
    case "Highlight": return "highlight";
    case "Line": return it === "LineDimension" ? "measureLength" : arrow ? "arrow" : "line";
    case "PolyLine": return it === "PolyLineDimension" ? "measurePerimeter" : "polyline";
    case "Square": return cloud ? "cloud" : "rect";
    case "Circle": return "ellipse";
    case "Polygon": return it === "PolygonDimension" ? "measureArea" : cloud ? "cloud" : "polygon";
    default: return null;
  }
}

/** A tool's annotation dictionary as a Tool Chest entry of set `set`. */
export function toEntry(d, set, fallbackName) {
  const type = toolOf(d);
  const style = {};
  const put = (k, v) => { if (v !== undefined && v !== null && !Number.isNaN(v)) style[k] = v; };
  put("stroke", hexOf(d.C));
  put("fill", hexOf(d.IC));
  put("opacity", typeof d.CA === "number" ? d.CA : undefined);
  const bs = d.BS || {};
  put("width", typeof bs.W === "number" ? bs.W : Array.isArray(d.Border) && typeof d.Border[2] === "number" ? d.Border[2] : undefined);
  if (bs.S && bs.S.name === "D") put("dash", Array.isArray(bs.D) && bs.D.length ? bs.D : [3]);
  if (d.BE && d.BE.S && d.BE.S.name === "C") { put("cloud", type === "cloud" ? true : undefined); put("cloudIntensity", typeof d.BE.I === "number" ? d.BE.I : undefined); }
  if (Array.isArray(d.LE)) { put("lineStart", fromEnd(d.LE[0] && d.LE[0].name)); put("lineEnd", fromEnd(d.LE[1] && d.LE[1].name)); }
  else if (d.LE && d.LE.name) put("lineEnd", fromEnd(d.LE.name));
  if (typeof d.DA === "string") {
    const size = /([\d.]+)\s+Tf/.exec(d.DA), colour = /([\d.]+)\s+([\d.]+)\s+([\d.]+)\s+rg/.exec(d.DA);
    put("fontSize", size ? Number(size[1]) : undefined);
    put("color", colour ? hexOf([colour[1], colour[2], colour[3]].map(Number)) : undefined);
  }
  if (typeof d.Q === "number") put("align", ["left", "center", "right"][d.Q]);
  const name = String(d.Subj || fallbackName || type);
  const preset = {};
  if (typeof d.Contents === "string" && d.Contents && ["text", "callout", "cloudCallout"].includes(type)) preset.contents = d.Contents;
  return { name, type, style, preset, set, subject: String(d.Subj || "") };
}

// ---- files ------------------------------------------------------------------------------

async function pipe(bytes, stream) {
  return new Uint8Array(await new Response(new Blob([bytes]).stream().pipeThrough(stream)).arrayBuffer());
}
const hex = (bytes) => Array.from(bytes, (b) => b.toString(16).padStart(2, "0")).join("").toUpperCase();
/** Bytes as text of one character a byte (PDF syntax), and back. */
const chars = (bytes) => Array.from(bytes, (b) => String.fromCharCode(b)).join("");
const bytesOf = (text) => Uint8Array.from(text, (c) => c.charCodeAt(0) & 0xff);

/** A field of a tool set (the title, a tool's Raw) as bytes: hex of zlib-compressed bytes, hex
 *  of bytes, or plain text. */
export async function unpack(field) {
  const text = String(field || "").trim();
  if (!/^([0-9a-f]{2})+$/i.test(text)) return new TextEncoder().encode(text);
  const bytes = Uint8Array.from(text.match(/../g), (h) => parseInt(h, 16));
  if (bytes[0] === 0x78) {
    try { return await pipe(bytes, new DecompressionStream("deflate")); } catch { /* not compressed after all */ }
  }
  return bytes;
}

/** Bytes as a tool set writes them: hex of their zlib-compressed form. */
export const pack = async (bytes) => hex(await pipe(bytes, new CompressionStream("deflate")));

const xmlText = (s) => s.replace(/&(lt|gt|quot|apos|amp);/g, (_, e) => ({ lt: "<", gt: ">", quot: '"', apos: "'", amp: "&" })[e]);
const tag = (xml, name) => { const m = new RegExp(`<${name}\\b[^>]*>([\\s\\S]*?)</${name}>`).exec(xml); return m ? xmlText(m[1]) : ""; };

/** The tools of one tool set's XML: { tools: [entries], skipped: [{ name, reason }] }, each of
 *  set `set` (else the file's title, else `fallback`). */
export async function readToolSet(xml, fallback = "Tool Set", set = null) {
  const title = set || new TextDecoder().decode(await unpack(tag(xml, "Title"))).trim() || fallback;
  const tools = [], skipped = [];
  for (const m of xml.matchAll(/<ToolChestItem\b[^>]*>([\s\S]*?)<\/ToolChestItem>/g)) {
    const item = m[1].replace(/<Child\b[\s\S]*?<\/Child>/g, "");
    const name = tag(item, "Name");
    let d;
    try { d = parsePdf(chars(await unpack(tag(item, "Raw")))); } catch { d = null; }
    if (!d || typeof d !== "object" || Array.isArray(d) || !d.Subtype) { skipped.push({ name: name || "A tool", reason: "its annotation couldn't be read" }); continue; }
    const type = toolOf(d);
    if (!type) { skipped.push({ name: String(d.Subj || name || "A tool"), reason: `Allelin PDF has no tool for ${d.Subtype.name} markups` }); continue; }
    tools.push(toEntry(d, title, name));
  }
  return { tools, skipped };
}

/** A tool set of Tool Chest entries as a .btx: { data (base64), tools, skipped }. */
export async function writeToolSet(entries, title) {
  const skipped = [], items = [];
  for (const entry of entries || []) {
    const why = leftOut(entry);
    if (why) { skipped.push({ name: String((entry && entry.name) || (entry && entry.type) || "A tool"), reason: why }); continue; }
    const d = toDict(entry);
    const raw = await pack(bytesOf(writePdf(d)));
    items.push(`  <ToolChestItem Version="1">\n    <Name>${newId()}</Name>\n    <Type>${PREFIX}${d.Subtype.name}</Type>\n    <Raw>${raw}</Raw>\n    <X>0</X>\n    <Y>0</Y>\n    <Index>${items.length}</Index>\n    <Mode>drawing</Mode>\n  </ToolChestItem>`);
  }
  const xml = `<?xml version="1.0" encoding="utf-8"?>\n<BluebeamRevuToolSet Version="1">\n  <Title>${await pack(new TextEncoder().encode(String(title || "Tool Set")))}</Title>\n${items.join("\n")}\n</BluebeamRevuToolSet>\n`;
  return { data: base64(new TextEncoder().encode(xml)), tools: items.length, skipped };
}

/** Every tool set a text holds (one .btx, or a profile's XML with several): their XML parts. */
export function toolSetsIn(text) {
  const sets = [...text.matchAll(/<(\w*ToolSet|\w*ToolChest)\b[^>]*>([\s\S]*?)<\/\1>/g)].map((m) => m[0]).filter((x) => /<ToolChestItem\b/.test(x));
  return sets.length ? sets : /<ToolChestItem\b/.test(text) ? [text] : [];
}

/** A profile's tool sets ({ toolSets: [entries], stamps: [] }): a zip's .btx files, or the tool
 *  sets its XML holds. */
export async function readProfile(bytes, name) {
  const texts = [];
  if (bytes[0] === 0x50 && bytes[1] === 0x4b) {
    for (const [file, data] of await unzip(bytes)) {
      if (/\.(btx|xml)$/i.test(file)) texts.push([file.replace(/^.*\//, "").replace(/\.\w+$/, ""), new TextDecoder().decode(data)]);
    }
  } else texts.push([String(name || "").replace(/\.\w+$/, ""), new TextDecoder().decode(bytes)]);
  const toolSets = [];
  for (const [fallback, text] of texts) {
    for (const xml of toolSetsIn(text)) toolSets.push(...(await readToolSet(xml, fallback)).tools);
  }
  return { toolSets, stamps: [] };
}

export function api() {
  return {
    /** A Tool Chest set as a .btx ({ title }): { data, tools, skipped }. */
    exportToolSet: (entries, options) => writeToolSet(entries, options && options.title),
    /** A .btx's (or a profile's) text as Tool Chest entries: { tools, skipped }. */
    async importToolSet(text, name) {
      const sets = toolSetsIn(String(text || ""));
      if (!sets.length) throw new Error("It holds no tool set.");
      const out = { tools: [], skipped: [] };
      for (const xml of sets) {
        const read = await readToolSet(xml, String(name || "").replace(/\.\w+$/, "") || "Tool Set");
        out.tools.push(...read.tools);
        out.skipped.push(...read.skipped);
      }
      return out;
    },
    /** A profile's bytes (base64) read for its tool sets: { toolSets, stamps }. */
    importRevuProfile: async (data, name) => readProfile(unbase64(data), name),
  };
}
