// Place PDF and Place Drawing (placed.*): a page of another PDF laid on the sheet as a picture
// the user can move, scale, turn and fade (a markup of type "placed" whose `placed` keeps the
// file's name, the page and the picture: a PNG, clear where the page draws nothing, so the sheet
// shows through), and a DXF or SVG drawing laid on it as linework (polylines and polygons
// grouped as one, which snap and measure as any markup), at real size through the sheet's scale
// where both have one. The file comes from the address the program serves it at.

import { lib } from "./annots.js";
import { INCHES, readDxf, svgPath } from "./drawings.js";
import { scaleOf, unitOf, worldPerPoint } from "./exports.js";
import { newId } from "./marks.js";
import { base64, crc32 } from "./xlsx.js";

// pdf-lib as the page loads it (annots.js: the vendored copy, or npm's in node's tests).
const { PDFArray, PDFContext, PDFDict, PDFDocument, PDFName, PDFNumber } = lib;

const METRES = (unit) => INCHES[unit] * 0.0254;

/** An RGBA PNG of pixels (`rgba`: 4 bytes a pixel, as a canvas gives them), its rows unfiltered. */
export function png(width, height, rgba) {
  const raw = new Uint8Array(height * (1 + 4 * width));
  for (let y = 0; y < height; y++) raw.set(rgba.subarray(4 * width * y, 4 * width * (y + 1)), y * (1 + 4 * width) + 1);
  const chunk = (type, data) => {
    const out = new Uint8Array(12 + data.length), view = new DataView(out.buffer);
    view.setUint32(0, data.length);
    out.set(new TextEncoder().encode(type), 4);
    out.set(data, 8);
    view.setUint32(8 + data.length, crc32(out.subarray(4, 8 + data.length)));
    return out;
  };
  const head = new Uint8Array(13), view = new DataView(head.buffer);
  view.setUint32(0, width);
  view.setUint32(4, height);
  head.set([8, 6, 0, 0, 0], 8);
  const parts = [Uint8Array.of(137, 80, 78, 71, 13, 10, 26, 10), chunk("IHDR", head),
    chunk("IDAT", PDFContext.create().flateStream(raw).contents), chunk("IEND", new Uint8Array(0))];
  const out = new Uint8Array(parts.reduce((n, p) => n + p.length, 0));
  let at = 0;
  for (const p of parts) { out.set(p, at); at += p.length; }
  return out;
}

/** A typed length in metres: "12 m", "40'-0\"", "480 in", or a bare number in `unit`; NaN when it
 *  doesn't read. */
export function lengthMetres(text, unit) {
  const t = String(text || "").trim().toLowerCase();
  const feet = /^(\d+(?:\.\d+)?)\s*'\s*-?\s*(?:(\d+(?:\.\d+)?)\s*(?:"|in)?)?$/.exec(t);
  if (feet) return ((Number(feet[1]) * 12 + Number(feet[2] || 0)) * 0.0254);
  const m = /^(\d+(?:\.\d+)?|\.\d+)\s*([a-z"']*)$/.exec(t);
  if (!m) return NaN;
  const u = m[2] ? unitOf(m[2]) : unitOf(unit);
  return u ? Number(m[1]) * METRES(u) : NaN;
}

/** A page's scale as its creator wrote it in the PDF (a viewport's measure dictionary, /VP):
 *  { scale (its ratio's text), mpp (metres a point) }; nulls without one. */
function pageScale(page) {
  const ports = page.node.lookup(PDFName.of("VP"));
  let best = null, area = -1;
  for (const port of ports instanceof PDFArray ? ports.asArray() : []) {
    const vp = page.node.context.lookup(port);
    const measure = vp instanceof PDFDict && vp.lookup(PDFName.of("Measure"));
    const x = measure instanceof PDFDict && measure.lookup(PDFName.of("X"));
    const first = x instanceof PDFArray && x.lookup(0);
    if (!(first instanceof PDFDict)) continue;
    const c = first.lookup(PDFName.of("C")), u = first.lookup(PDFName.of("U"));
    const unit = unitOf(u && u.decodeText ? u.decodeText() : "");
    if (!(c instanceof PDFNumber) || !unit) continue;
    const box = vp.lookup(PDFName.of("BBox"));
    const b = box instanceof PDFArray ? box.asArray().map((n) => n.asNumber()) : [0, 0, 0, 0];
    const size = Math.abs((b[2] - b[0]) * (b[3] - b[1]));
    if (size <= area) continue;
    area = size;
    const r = measure.lookup(PDFName.of("R"));
    best = { scale: r && r.decodeText ? r.decodeText() : null, mpp: c.asNumber() * METRES(unit) };
  }
  return best || { scale: null, mpp: null };
}

export function api(ctx) {
  const { model, state, pdfjs } = ctx;

  /** The shown sheet's scale: { name, mpp (metres a point), calibrated }. */
  function sheet() {
    const scale = scaleOf(model, state.pageIndex), world = worldPerPoint(scale);
    return { name: scale ? scale.name || "" : null, mpp: world ? world.factor * METRES(world.unit) : null, calibrated: !!world };
  }

  async function bytesOf(url) {
    const answer = await fetch(url);
    if (!answer.ok) throw new Error("The file couldn't be read.");
    return new Uint8Array(await answer.arrayBuffer());
  }

  /** Where a placed thing goes: the point the program names (client pixels), else the middle of
   *  the part of the sheet in view. */
  function centre(atClient) {
    if (Array.isArray(atClient) && atClient.length === 2) return ctx.toPdf({ clientX: atClient[0], clientY: atClient[1] });
    const v = ctx.view.getBoundingClientRect(), c = ctx.canvas.getBoundingClientRect();
    const x0 = Math.max(v.left, c.left), x1 = Math.min(v.right, c.right), y0 = Math.max(v.top, c.top), y1 = Math.min(v.bottom, c.bottom);
    return ctx.toPdf({ clientX: x1 > x0 ? (x0 + x1) / 2 : (c.left + c.right) / 2, clientY: y1 > y0 ? (y0 + y1) / 2 : (c.top + c.bottom) / 2 });
  }

  /** The markups added as one step, and selected. */
  function add(markups) {
    model.change("place", () => { for (const m of markups) model.put(m, false); });
    model.select(markups.map((m) => m.id));
  }

  /** A drawing file's linework in its own units, y up: { paths, metresPerUnit (null: no real
   *  size), sizeText }. */
  async function drawing(url, name) {
    const text = new TextDecoder().decode(await bytesOf(url));
    let paths, metresPerUnit = null, unit;
    if (/\.svg$/i.test(name || "") || /^\s*(<\?xml[^>]*>\s*)?(<!--[\s\S]*?-->\s*)*(<!DOCTYPE[^>]*>\s*)?<svg/i.test(text)) {
      const parsed = new DOMParser().parseFromString(text, "image/svg+xml").documentElement;
      if (parsed.nodeName !== "svg") throw new Error("The SVG file doesn't read.");
      const host = document.createElement("div");
      host.style.cssText = "position:absolute;left:-100000px;top:0;visibility:hidden";
      host.appendChild(document.importNode(parsed, true));
      document.body.appendChild(host);
      const svg = host.firstChild;
      try {
        const toUser = svg.getScreenCTM().inverse();
        paths = [];
        for (const el of svg.querySelectorAll("path, line, polyline, polygon, rect, circle, ellipse")) {
          const m = toUser.multiply(el.getScreenCTM());
          const style = getComputedStyle(el);
          const colour = [style.stroke, style.fill].map(hexOf).find(Boolean);
          if (!colour) continue;
          for (const p of svgPath(dataOf(el))) paths.push({ ...p, colour, points: p.points.map(([x, y]) => [m.a * x + m.c * y + m.e, -(m.b * x + m.d * y + m.f)]) });
        }
        const box = svg.viewBox.baseVal, width = svg.getAttribute("width") || "";
        const physical = /^\s*([\d.]+)\s*(mm|cm|in|pt|pc)\s*$/.exec(width);
        if (physical) {
          const inches = Number(physical[1]) * { mm: 1 / 25.4, cm: 1 / 2.54, in: 1, pt: 1 / 72, pc: 1 / 6 }[physical[2]];
          metresPerUnit = (inches * 0.0254) / (box && box.width ? box.width : (inches * 96));
        }
        unit = metresPerUnit ? "" : "px";
      } finally {
        host.remove();
      }
    } else {
      const read = readDxf(text);
      if (!read.paths.length && !/SECTION/.test(text)) throw new Error("This isn't a DXF or SVG drawing.");
      paths = read.paths;
      unit = read.units || "units";
      if (read.units) metresPerUnit = METRES(read.units);
    }
    if (!paths.length) throw new Error("The drawing has no lines that can be read.");
    const xs = paths.flatMap((p) => p.points.map((q) => q[0])), ys = paths.flatMap((p) => p.points.map((q) => q[1]));
    const extent = [Math.min(...xs), Math.min(...ys), Math.max(...xs), Math.max(...ys)];
    const fmt = (v) => String(Math.round(v * 100) / 100);
    const w = extent[2] - extent[0], h = extent[3] - extent[1];
    const sizeText = metresPerUnit ? `${fmt(w * metresPerUnit)} × ${fmt(h * metresPerUnit)} m` : `${fmt(w)} × ${fmt(h)} ${unit}`;
    return { paths, metresPerUnit, extent, sizeText };
  }

  return {
    placed: {
      /** A PDF's pages: { pages: [{ w, h, scale, mpp }], sheet }. */
      async probe(url) {
        const bytes = await bytesOf(url);
        const doc = await pdfjs.getDocument({ data: bytes.slice(), ...ctx.pdfOptions }).promise;
        try {
          const written = await PDFDocument.load(bytes, { ignoreEncryption: true, updateMetadata: false }).catch(() => null);
          const pages = [];
          for (let i = 0; i < doc.numPages; i++) {
            const v = (await doc.getPage(i + 1)).getViewport({ scale: 1 });
            pages.push({ w: v.width, h: v.height, ...(written ? pageScale(written.getPage(i)) : { scale: null, mpp: null }) });
          }
          return { pages, sheet: sheet() };
        } finally {
          doc.destroy();
        }
      },
      /** Places page `page` of a PDF on the shown sheet (at its size, or matched to the sheet's
       *  scale), centred where asked; answers { id }. */
      async place(url, { page = 0, matchScale = false, name = "", atClient } = {}) {
        const bytes = await bytesOf(url);
        const doc = await pdfjs.getDocument({ data: bytes.slice(), ...ctx.pdfOptions }).promise;
        try {
          if (!(page >= 0 && page < doc.numPages)) throw new Error("The file has no such page.");
          const source = await doc.getPage(page + 1);
          const base = source.getViewport({ scale: 1 });
          const viewport = source.getViewport({ scale: Math.min(3, 2400 / Math.max(base.width, base.height)) });
          const canvas = document.createElement("canvas");
          canvas.width = Math.ceil(viewport.width);
          canvas.height = Math.ceil(viewport.height);
          const paint = canvas.getContext("2d");
          await source.render({ canvasContext: paint, viewport, background: "rgba(0, 0, 0, 0)" }).promise;
          const picture = png(canvas.width, canvas.height, paint.getImageData(0, 0, canvas.width, canvas.height).data);
          let k = 1;
          if (matchScale) {
            const written = await PDFDocument.load(bytes, { ignoreEncryption: true, updateMetadata: false }).catch(() => null);
            const own = written ? pageScale(written.getPage(page)) : {};
            const here = sheet();
            if (own.mpp > 0 && here.mpp > 0) k = own.mpp / here.mpp;
          }
          const [cx, cy] = centre(atClient), w = base.width * k, h = base.height * k;
          const m = model.make("placed", state.pageIndex, { rect: [cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2] }, { stroke: "none" },
            { subject: name || "Placed PDF", placed: { name, page, picture: "data:image/png;base64," + base64(picture) } });
          add([m]);
          return { id: m.id };
        } finally {
          doc.destroy();
        }
      },
      /** A DXF's or SVG's size and whether it needs one: { needsSize, sizeText, sheet }. */
      async probeDrawing(url, name) {
        const d = await drawing(url, name);
        return { needsSize: !d.metresPerUnit, sizeText: d.sizeText, sheet: sheet() };
      },
      /** Places a DXF or SVG drawing on the shown sheet as grouped linework: at real size through
       *  the sheet's scale (its own units, or the width typed), else fitted to the sheet; answers
       *  { note } when it was fitted or sized without asking. */
      async placeDrawing(url, { name = "", width, atClient } = {}) {
        const d = await drawing(url, name), here = sheet();
        const [x0, y0, x1, y1] = d.extent, dw = x1 - x0 || 1, dh = y1 - y0 || 1;
        let k = null, note;
        const typed = width ? lengthMetres(width, (scaleOf(model, state.pageIndex) || {}).worldUnit) : NaN;
        if (width && !(typed > 0)) throw new Error(`“${width}” isn't a length: type one such as 12 m or 40'-0".`);
        if (here.mpp && typed > 0) k = typed / dw / here.mpp;
        else if (here.mpp && d.metresPerUnit) {
          k = d.metresPerUnit / here.mpp;
          note = `Placed at its real size, ${d.sizeText}, through the sheet's scale${here.name ? " (" + here.name + ")" : ""}.`;
        }
        if (!k) {
          const v = (await state.doc.getPage(state.pageIndex + 1)).view;
          k = 0.8 * Math.min((v[2] - v[0]) / dw, (v[3] - v[1]) / dh);
          note = `Fitted to the sheet: ${here.mpp ? "it was given no real width" : "the sheet has no scale"}, so it is not at real size.`;
        }
        const [cx, cy] = centre(atClient), mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
        const group = newId();
        const markups = d.paths.map((p) => model.make(p.closed ? "polygon" : "polyline", state.pageIndex,
          { points: p.points.map(([x, y]) => [cx + (x - mx) * k, cy + (y - my) * k]) },
          { stroke: p.colour, width: 0.5 }, { subject: name || "Placed drawing", group }));
        add(markups);
        return note ? { note } : {};
      },
    },
  };
}

/** A CSS colour ("rgb(r, g, b)") as "#RRGGBB"; null for none or a see-through one. */
function hexOf(css) {
  const m = /^rgba?\((\d+),\s*(\d+),\s*(\d+)(?:,\s*([\d.]+))?\)$/.exec(String(css || "").trim());
  if (!m || (m[4] !== undefined && Number(m[4]) === 0)) return null;
  return "#" + m.slice(1, 4).map((v) => Number(v).toString(16).padStart(2, "0")).join("").toUpperCase();
}

/** An SVG shape's outline as path data. */
function dataOf(el) {
  const v = (name) => (el[name] && el[name].baseVal ? el[name].baseVal.value : 0);
  switch (el.localName) {
    case "path": return el.getAttribute("d") || "";
    case "line": return `M${v("x1")} ${v("y1")}L${v("x2")} ${v("y2")}`;
    case "polyline": case "polygon": return "M" + (el.getAttribute("points") || "").trim() + (el.localName === "polygon" ? "Z" : "");
    case "rect": return `M${v("x")} ${v("y")}h${v("width")}v${v("height")}h${-v("width")}Z`;
    case "circle": case "ellipse": {
      const rx = el.localName === "circle" ? v("r") : v("rx"), ry = el.localName === "circle" ? v("r") : v("ry"), cx = v("cx"), cy = v("cy");
      return `M${cx - rx} ${cy}A${rx} ${ry} 0 1 0 ${cx + rx} ${cy}A${rx} ${ry} 0 1 0 ${cx - rx} ${cy}Z`;
    }
    default: return "";
  }
}
