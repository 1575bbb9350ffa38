// The markups' exports the program writes to a file: the Markups List as an Excel workbook
// (exportXlsx: its rows as the list shows them, a sheet per group when asked, each with its
// totals, and a Takeoff sheet), the Takeoff Summary (exportTakeoff: a row per subject and
// measure with its unit, a column per space, layer, sheet, status or file, and the totals; as a
// workbook or CSV), the markups as DXF drawings (exportDxf: a file per sheet, in the sheet's model
// units from its scale, origin at its lower-left corner) and as an SVG drawing at the sheet's
// real size (exportSvg), over the drawing as a picture or its linework. Each answers what the
// program writes: a workbook's bytes in base64, the files' text.
// A markup's measures are the measuring area's (window.allelin.totals, and batch.totals for
// another file of a set).

import { INCHES, colourIndex, layerName, writeDxf } from "./drawings.js";
import { corners } from "./geometry.js";
import { markupSvg, words } from "./overlay.js";
import { base64, workbook } from "./xlsx.js";

const CLOSED = new Set(["polygon", "cloud", "revcloud", "measureArea", "measurePerimeter", "measureVolume"]);

/** Length units by the ways a scale may name them. */
export function unitOf(name) {
  const u = String(name || "").trim().toLowerCase().replace(/\.$/, "");
  const names = { '"': "in", inch: "in", inches: "in", "'": "ft", foot: "ft", feet: "ft", metre: "m", metres: "m", meter: "m", meters: "m",
    millimetre: "mm", millimetres: "mm", millimeter: "mm", millimeters: "mm", centimetre: "cm", centimetres: "cm", centimeter: "cm", centimeters: "cm",
    yard: "yd", yards: "yd", yds: "yd", mile: "mi", miles: "mi", kilometre: "km", kilometres: "km", kilometer: "km", kilometers: "km" };
  const unit = names[u] || u;
  return INCHES[unit] ? unit : "";
}

/** What a point of the sheet is in a scale's world units: { factor, unit }; null for no scale
 *  (or one whose units aren't lengths). */
export function worldPerPoint(scale) {
  if (!scale || !(scale.paper > 0) || !(scale.world > 0)) return null;
  const paper = unitOf(scale.paperUnit), world = unitOf(scale.worldUnit);
  if (!paper || !world) return null;
  return { factor: (1 / 72 / INCHES[paper]) * (scale.world / scale.paper), unit: world };
}

/** A sheet's scale, as the measuring area keeps it on the model's sheet (its first). */
export const scaleOf = (model, page) => ((model.pages[page] || {}).scales || [])[0] || null;

/** Text as a CSV field. */
const csvField = (v) => (v === null || v === undefined ? "" : /[",\r\n]/.test(String(v)) ? `"${String(v).replace(/"/g, '""')}"` : String(v));
export const csv = (rows) => rows.map((row) => row.map(csvField).join(",")).join("\r\n") + "\r\n";

const title = (kind) => (kind ? kind[0].toUpperCase() + kind.slice(1) : "");

/**
 * The takeoff: a row per subject and measure (its kind and unit), a column per value of the
 * grouping (in the order the rows meet them), then the total. `groupOf(row)` names a row's
 * column; `quantitiesOf(row)` its measures ([{ kind, value, unit }], null when it has none).
 */
export function takeoffTable(rows, byTitle, groupOf, quantitiesOf) {
  const groups = [], lines = new Map();
  for (const row of rows) {
    const list = quantitiesOf(row);
    if (!list || !list.length) continue;
    const group = groupOf(row) || "(none)";
    if (!groups.includes(group)) groups.push(group);
    const subject = (row.cells && row.cells.subject) || row.subject || "(no subject)";
    for (const q of list) {
      if (!Number.isFinite(Number(q.value))) continue;
      const key = [subject, q.kind, q.unit].join("\u0001");
      if (!lines.has(key)) lines.set(key, { subject, kind: q.kind, unit: q.unit || "", sums: new Map() });
      const line = lines.get(key);
      line.sums.set(group, (line.sums.get(group) || 0) + Number(q.value));
    }
  }
  const round = (v) => Math.round(v * 1e4) / 1e4;
  return [
    ["Subject", "Measure", "Unit", ...groups.map((g) => (byTitle ? byTitle + ": " + g : g)), "Total"],
    ...[...lines.values()].map((l) => [l.subject, title(l.kind), l.unit, ...groups.map((g) => (l.sums.has(g) ? round(l.sums.get(g)) : null)),
      round([...l.sums.values()].reduce((a, b) => a + b, 0))]),
  ];
}

/** The totals of rows' measures: [{ kind, value, unit }], one per kind and unit. */
export function totalsOf(rows, quantitiesOf) {
  const sums = new Map();
  for (const row of rows) {
    for (const q of quantitiesOf(row) || []) {
      const key = q.kind + "\u0001" + (q.unit || "");
      sums.set(key, { kind: q.kind, unit: q.unit || "", value: ((sums.get(key) || {}).value || 0) + Number(q.value) });
    }
  }
  return [...sums.values()];
}

/** A cell's text as a number where the column holds numbers and the text reads as one, as a
 *  date in a column of dates. */
function cell(text, type) {
  if (type === "date" && text) return { date: text };
  if ((type === "number" || type === "formula") && /^-?\d+(?:[.,]\d+)?$/.test(String(text ?? "").trim())) return Number(String(text).trim().replace(",", "."));
  return text ?? "";
}

/** A markup as DXF shapes in model units (see drawings.writeDxf): `at` maps a sheet point to the
 *  model, `f` is model units per point. */
export function shapesOf(m, at, f, layer) {
  const g = m.geometry || {}, style = m.style || {};
  const colour = colourIndex(style.stroke || style.color);
  const turn = Number(style.rotation) || 0;
  const line = (points, closed = false, c = colour) => ({ kind: "line", layer, colour: c, points: points.map(at), closed });
  const out = [];
  if (m.type === "measureCount") {
    const r = Number(style.countSize) || Math.max(4, (Number(style.width) || 2) * 2);
    for (const p of g.points || []) out.push({ kind: "circle", layer, colour: colourIndex(style.color || style.stroke), centre: at(p), radius: r * f });
    return out;
  }
  if (Array.isArray(g.points) && g.points.length > 1) out.push(line(g.points, CLOSED.has(m.type)));
  for (const hole of g.holes || []) out.push(line(hole, true));
  for (const leader of g.leaders || []) out.push(line(leader));
  if (Array.isArray(g.cloud) && g.cloud.length > 2) out.push(line(g.cloud, true));
  if (Array.isArray(g.rect) && m.type !== "placed") {
    const [x0, y0, x1, y1] = g.rect, cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
    const outline = m.type === "ellipse"
      ? Array.from({ length: 48 }, (_, i) => [cx + ((x1 - x0) / 2) * Math.cos((i * Math.PI) / 24), cy + ((y1 - y0) / 2) * Math.sin((i * Math.PI) / 24)])
      : [[x0, y0], [x1, y0], [x1, y1], [x0, y1]];
    const a = (turn * Math.PI) / 180, spin = ([x, y]) => [cx + (x - cx) * Math.cos(a) - (y - cy) * Math.sin(a), cy + (x - cx) * Math.sin(a) + (y - cy) * Math.cos(a)];
    const bordered = (m.type !== "text" && m.type !== "callout") || style.border === true || (m.type === "callout" && style.border !== false);
    if (bordered && !(Array.isArray(g.cloud) && g.cloud.length > 2)) out.push(line(m.type === "ellipse" ? outline.map(spin) : corners(g.rect, turn), true));
    const size = Number(style.fontSize) || (m.type === "stamp" ? 14 : 12), margin = Number(style.margin ?? 4);
    words(m).split(/\r?\n/).filter((t) => t.trim()).forEach((t, i) => {
      out.push({ kind: "text", layer, colour: colourIndex(style.color || (m.stamp || {}).colour), at: at(spin([x0 + margin, y1 - margin - size * (1 + 1.2 * i)])), height: size * f, text: t });
    });
  }
  return out;
}

export function api(ctx) {
  const { model, state, pdfjs } = ctx;
  const allelin = () => window.allelin;

  /** The measures of the list's rows: the open file's from the measuring area, another file's
   *  from the set's batch copy; a file neither can read is noted as missing. */
  function measurer(set) {
    const missing = new Set();
    const files = set ? set.files.map((f) => f.path) : [];
    const nameOf = (path) => ((set && set.files.find((f) => f.path === path)) || {}).name || path;
    const open = (row) => !row.file || (set && row.file === set.openKey);
    const quantitiesOf = (row) => {
      const a = allelin();
      if (open(row)) return typeof a.totals === "function" ? a.totals([row.id]) || [] : null;
      if (a.batch && typeof a.batch.totals === "function") return a.batch.totals([row.key], files, set.openKey) || [];
      missing.add(nameOf(row.file));
      return null;
    };
    return { quantitiesOf, missing, nameOf, open };
  }

  /** The value of a row a takeoff goes by: its space, layer, sheet, status or file. */
  function grouping(by, { nameOf, open }) {
    return (row) => {
      const cells = row.cells || {};
      const m = open(row) ? model.get(row.id) : null;
      switch (by) {
        // The list's rows carry an empty Space cell (MarkupRow.Text has no "space"): the markup's own.
        case "space": return cells.space || (m && m.space) || "";
        case "layer": return cells.layer ?? (m && m.layer) ?? "";
        case "status": return cells.status ?? (m && m.status) ?? "";
        case "sheet": return cells.sheet ?? ((model.pages[row.page] || {}).label || String(row.page + 1));
        case "file": return row.file ? nameOf(row.file) : state.name;
        default: return "";
      }
    };
  }
  const BY = { space: "Space", layer: "Layer", sheet: "Sheet", status: "Status", file: "File" };

  /** The list's rows as a sheet: the columns' titles, then each row's cells (a File column first
   *  for a set), then the totals of the rows' measures. */
  function listSheet(name, o, rows, measure) {
    const head = [...(o.set ? ["File"] : []), ...o.columns.map((c) => c.title)];
    const body = rows.map((r) => [...(o.set ? [r.file ? measure.nameOf(r.file) : state.name] : []), ...o.columns.map((c) => cell((r.cells || {})[c.key], c.type))]);
    const totals = totalsOf(rows, measure.quantitiesOf);
    const foot = totals.length ? [[], [{ value: "Totals", bold: true }], ...totals.map((t) => [title(t.kind), Math.round(t.value * 1e4) / 1e4, t.unit])] : [];
    return { name, rows: [head, ...body, ...foot] };
  }

  /** The sheet `index` as a PNG, as the canvas draws it (the markups' own annotations left out). */
  async function sheetPicture(index, scale) {
    const page = await state.doc.getPage(index + 1);
    const viewport = page.getViewport({ scale });
    const canvas = document.createElement("canvas");
    canvas.width = Math.ceil(viewport.width);
    canvas.height = Math.ceil(viewport.height);
    await page.render({ canvasContext: canvas.getContext("2d"), viewport, annotationMode: pdfjs.AnnotationMode.ENABLE_STORAGE }).promise;
    return canvas.toDataURL("image/png");
  }

  /** The sheet's linework as SVG paths in PDF space: what its content strokes and fills (text
   *  and pictures left out). */
  async function sheetLines(page) {
    const { fnArray, argsArray } = await page.getOperatorList({ annotationMode: pdfjs.AnnotationMode.DISABLE });
    const OPS = pdfjs.OPS;
    const paint = { [OPS.stroke]: "s", [OPS.closeStroke]: "s", [OPS.fill]: "f", [OPS.eoFill]: "f", [OPS.fillStroke]: "fs", [OPS.eoFillStroke]: "fs", [OPS.closeFillStroke]: "fs", [OPS.closeEOFillStroke]: "fs" };
    const out = [];
    let gs = { ctm: [1, 0, 0, 1, 0, 0], stroke: "#000000", fill: "#000000", width: 1 };
    const stack = [];
    const times = ([a, b, c, d, e, f], [A, B, C, D, E, F]) => [a * A + b * C, a * B + b * D, c * A + d * C, c * B + d * D, e * A + f * C + E, e * B + f * D + F];
    const map = ([x, y]) => { const [a, b, c, d, e, f] = gs.ctm; return [a * x + c * y + e, b * x + d * y + f]; };
    const fx = (v) => String(Math.round(v * 100) / 100);
    for (let i = 0; i < fnArray.length; i++) {
      const fn = fnArray[i], args = argsArray[i];
      if (fn === OPS.save) stack.push({ ...gs });
      else if (fn === OPS.restore) gs = stack.pop() || gs;
      else if (fn === OPS.transform) gs.ctm = times(args, gs.ctm);
      else if (fn === OPS.paintFormXObjectBegin) { stack.push({ ...gs }); if (args[0]) gs.ctm = times(args[0], gs.ctm); }
      else if (fn === OPS.paintFormXObjectEnd) gs = stack.pop() || gs;
      else if (fn === OPS.setLineWidth) gs.width = args[0];
      else if (fn === OPS.setStrokeRGBColor) gs.stroke = args[0];
      else if (fn === OPS.setFillRGBColor) gs.fill = args[0];
      else if (fn === OPS.constructPath && paint[args[0]]) {
        const data = (args[1] || [])[0] || [];
        let d = "";
        for (let k = 0; k < data.length;) {
          const op = data[k++];
          const take = (n) => { const pts = []; for (let j = 0; j < n; j++) { pts.push(map([data[k], data[k + 1]])); k += 2; } return pts.map((p) => p.map(fx).join(" ")).join(" "); };
          if (op === 0) d += "M" + take(1);
          else if (op === 1) d += "L" + take(1);
          else if (op === 2) d += "C" + take(3);
          else if (op === 3) d += "Q" + take(2);
          else if (op === 4) d += "Z";
        }
        const how = paint[args[0]], scale = Math.sqrt(Math.abs(gs.ctm[0] * gs.ctm[3] - gs.ctm[1] * gs.ctm[2]));
        if (d) out.push(`<path d="${d}" fill="${how.includes("f") ? gs.fill : "none"}"${how.includes("s") ? ` stroke="${gs.stroke}" stroke-width="${fx(Math.max(0.1, gs.width * scale))}"` : ""}/>`);
      }
    }
    return out.join("\n");
  }

  return {
    /** The list as a workbook: { data (base64), missing (set files not read) }. */
    exportXlsx(o) {
      const measure = measurer(o.set);
      const byKey = new Map(o.rows.map((r) => [r.key, r]));
      const sheets = [listSheet(o.sheetPerGroup ? "All Markups" : "Markups", o, o.rows, measure)];
      if (o.sheetPerGroup) for (const g of o.groups || []) sheets.push(listSheet(g.title, o, g.keys.map((k) => byKey.get(k)).filter(Boolean), measure));
      if (o.takeoffBy && o.takeoffBy !== "none") sheets.push({ name: "Takeoff", rows: takeoffTable(o.rows, BY[o.takeoffBy], grouping(o.takeoffBy, measure), measure.quantitiesOf) });
      return { data: base64(workbook(sheets)), missing: [...measure.missing] };
    },
    /** The Takeoff Summary: { data (a workbook, base64), csv, missing }. */
    exportTakeoff(o) {
      const measure = measurer(o.set);
      if (typeof allelin().totals !== "function") throw new Error("The drawing view can't measure markups.");
      const rows = takeoffTable(o.rows, BY[o.groupBy], grouping(o.groupBy, measure), measure.quantitiesOf);
      return { data: base64(workbook([{ name: "Takeoff", rows }])), csv: csv(rows), missing: [...measure.missing] };
    },
    /** The markups as DXF: { files: [{ page, sheet, text, units, note? }] }, one per sheet with
     *  markups (this sheet, or every one). */
    async exportDxf(o) {
      const pages = o.sheets === "all" ? model.pages.map((p) => p.index) : [state.pageIndex];
      const files = [];
      for (const index of pages) {
        const markups = model.onPage(index).filter((m) => m.type && m.type !== "usage" && !m.unlisted);
        if (!markups.length) continue;
        const [x0, y0] = (await state.doc.getPage(index + 1)).view;
        const world = worldPerPoint(scaleOf(model, index));
        const f = world ? world.factor : 1;
        const at = ([x, y]) => [(x - x0) * f, (y - y0) * f];
        const sheet = (o.sheetNames || {})[index] || model.pages[index].label || String(index + 1);
        const shapes = markups.flatMap((m) => shapesOf(m, at, f, layerName(o.layerBy === "subject" ? m.subject : m.layer)));
        files.push({ page: index, sheet, text: writeDxf(shapes, world ? world.unit : ""), units: world ? world.unit : "pt",
          ...(world ? {} : { note: `Sheet ${sheet} has no scale: it is written in points.` }) });
      }
      return { files };
    },
    /** This sheet's markups as SVG at its real size, over the drawing (none, a picture, or its
     *  linework): { text, note? }. */
    async exportSvg(o) {
      if (o.trace) throw new Error("There is no trace paper on this sheet to export.");
      const index = state.pageIndex, page = await state.doc.getPage(index + 1);
      const [x0, y0, x1, y1] = page.view, w = x1 - x0, h = y1 - y0;
      const world = worldPerPoint(scaleOf(model, index));
      const metric = world && ["mm", "cm", "m", "km"].includes(world.unit);
      const size = (pt) => (world ? (metric ? `${(pt * world.factor * INCHES[world.unit] * 25.4).toFixed(3)}mm` : `${(pt * world.factor * INCHES[world.unit]).toFixed(4)}in`) : `${pt}pt`);
      const view = { transform: [1, 0, 0, -1, -x0, y1], scale: 1 };
      const sheet = (o.sheetNames || {})[index] || model.pages[index].label || String(index + 1);
      const parts = [];
      if (o.drawing === "raster") parts.push(`<image x="0" y="0" width="${w}" height="${h}" href="${await sheetPicture(index, Math.min(4, 4000 / Math.max(w, h)))}"/>`);
      if (o.drawing === "vector") parts.push(`<g transform="matrix(1 0 0 -1 ${-x0} ${y1})">\n${await sheetLines(page)}\n</g>`);
      parts.push(`<g id="markups">${model.onPage(index).filter((m) => ctx.visible(m)).map((m) => markupSvg(m, view)).join("\n")}</g>`);
      const text = '<?xml version="1.0" encoding="UTF-8"?>\n'
        + `<svg xmlns="http://www.w3.org/2000/svg" width="${size(w)}" height="${size(h)}" viewBox="0 0 ${w} ${h}">\n<title>${sheet.replace(/[&<>]/g, "")}</title>\n${parts.join("\n")}\n</svg>\n`;
      const notes = [!world && "The sheet has no scale: the drawing is at its paper size.", o.drawing === "vector" && "The drawing's text and pictures are left out: only its lines."].filter(Boolean);
      return notes.length ? { text, note: notes.join(" ") } : { text };
    },
  };
}
