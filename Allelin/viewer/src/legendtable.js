// Legends: a table of the document's markups placed on a sheet as a markup of its own (type
// "legend", its definition in `legend: { title, groupBy, scope, columns, fontSize, live, kind }`
// as Legends.cs reads it, the rows it shows kept beside them in `rows`), and the revision
// schedule as one (kind "revisions"). Here: the rows, worked out from the markups (or from the
// schedule), and the table laid out in the sheet's PDF space from its box's top left corner, which
// the overlay draws (overlay.js) and Save writes as the legend's appearance (annots.js) alike.

import { corners } from "./geometry.js";
import { ordered, sameNumber } from "./revisions.js";

// pdf-lib's standard fonts' measures: the page's vendored copy, the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const FACES = { plain: lib.StandardFontEmbedder.for("Helvetica"), bold: lib.StandardFontEmbedder.for("Helvetica-Bold") };

/** What a row names by the definition's groupBy (Legends.Groups), and its column's heading. */
const GROUPS = {
  subject: ["Subject", (m) => m.subject || "(No subject)"],
  status: ["Status", (m) => m.status || "None"],
  author: ["Author", (m) => m.author || "(No author)"],
  layer: ["Layer", (m) => m.layer || "No layer"],
};
/** The columns a legend may show (Legends.Columns), in their order, and their headings. */
const COLUMNS = [["swatch", ""], ["count", "Count"], ["length", "Length"], ["area", "Area"], ["volume", "Volume"], ["comments", "Comments"]];
/** The columns a definition without any shows (Legends.ColumnsOf). */
const PLAIN = ["swatch", "count"];
const SCHEDULE = [["number", "Rev"], ["date", "Date"], ["description", "Description"]];

const RED = "#E00000";
const sorted = (names) => [...names].sort((a, b) => a.localeCompare(b, undefined, { numeric: true, sensitivity: "base" }));

/** The columns a definition shows, in the legends' order. */
const columnsOf = (def) => {
  const chosen = Array.isArray(def.columns) ? def.columns : PLAIN;
  return COLUMNS.filter(([key]) => chosen.includes(key)).map(([key]) => key);
};

/** The sums of measures ([{ kind, value, unit, text, scale }]) of some kinds as text: lengths in
 *  their scale's way (`lengthText`), areas and volumes to two decimals, one per unit. */
function sums(values, kinds, lengthText) {
  const byUnit = new Map();
  for (const v of values) {
    if (!kinds.includes(v.kind)) continue;
    const sum = byUnit.get(v.unit) || { value: 0, scale: v.scale, kind: v.kind };
    sum.value += v.value;
    byUnit.set(v.unit, sum);
  }
  return [...byUnit].map(([unit, s]) => (s.kind === "area" || s.kind === "volume" ? `${s.value.toFixed(2)} ${unit}` : lengthText(s.value, s.scale))).join(" + ");
}

/**
 * A legend's rows: the markups of its sheet (scope "sheet") or of every sheet, legends left out,
 * grouped by its groupBy, names in order; each { name, look (the first one's colours), count (a
 * count measure counts its points), length (lengths and perimeters), area, volume, comments (the
 * others' words, each once) }, all text. `measure(m)` gives what a markup measures ({ kind, value,
 * unit, scale }, null for none), `lengthText(value, scale)` writes a length.
 */
export function legendRows(markups, def, page, measure, lengthText) {
  const [, nameOf] = GROUPS[def.groupBy] || GROUPS.subject;
  const groups = new Map();
  for (const m of markups) {
    if (m.type === "legend" || (def.scope !== "document" && m.page !== page)) continue;
    const name = String(nameOf(m));
    if (!groups.has(name)) groups.set(name, []);
    groups.get(name).push(m);
  }
  return sorted(groups.keys()).map((name) => {
    const list = groups.get(name), first = list[0], style = first.style || {};
    const values = list.map(measure).filter(Boolean);
    const words = [...new Set(list.filter((m) => !measure(m) && m.contents).map((m) => String(m.contents).replace(/\s+/g, " ").trim()))];
    const count = list.reduce((n, m) => n + (m.type === "measureCount" ? ((m.geometry || {}).points || []).length : 1), 0);
    return {
      name,
      look: { stroke: style.stroke ?? style.color ?? RED, fill: style.fill || "", opacity: style.opacity ?? 1 },
      count: String(count),
      length: sums(values, ["length", "perimeter"], lengthText),
      area: sums(values, ["area"], lengthText),
      volume: sums(values, ["volume"], lengthText),
      comments: words.filter(Boolean).join("; "),
    };
  });
}

/** A revision schedule's rows ({ list, current }, revisions.js) as a sheet named `sheet` lists
 *  them: each revision whose sheets are unknown or include it, in order; { number, date,
 *  description }. */
export function scheduleRows(schedule, sheet) {
  const list = ((schedule && schedule.list) || []).filter((r) => !(r.sheets && r.sheets.length) || r.sheets.some((s) => sameNumber(s, sheet)));
  return ordered(list).map((r) => ({ number: String(r.number), date: r.date || "", description: r.description || "" }));
}

/** Text as the standard fonts write it: what they can't, as "?". */
const plain = (text) => [...String(text ?? "")].map((ch) => (FACES.plain.encoding.canEncodeUnicodeCodePoint(ch.codePointAt(0)) ? ch : "?")).join("");
const widthOf = (text, size, bold) => (bold ? FACES.bold : FACES.plain).widthOfTextAtSize(text, size);

/** Text cut with "…" to fit `width`. */
function cut(text, size, width) {
  if (widthOf(text, size) <= width) return text;
  let n = text.length;
  while (n > 0 && widthOf(text.slice(0, n) + "…", size) > width) n--;
  return text.slice(0, n) + "…";
}

/**
 * A legend markup's table, in PDF space with its box's top left corner (rect[0], rect[3]) as its
 * own: { width, height, size, lines: [[x0, y0, x1, y1]], cells: [{ text, x, y (baseline), size,
 * bold, width }], swatches: [{ rect, stroke, fill, opacity }] }: the title over a row of headings and a
 * row a group (a revision), or a row saying there are none, lines round and between them.
 */
export function tableOf(m) {
  const def = m.legend || {}, rect = (m.geometry && m.geometry.rect) || [0, 0, 0, 0];
  const size = Number(def.fontSize) > 0 ? Number(def.fontSize) : 9;
  const pad = size * 0.5, rowH = size * 1.6, titleSize = size * 1.3, titleH = def.title ? titleSize * 1.7 : 0;
  const revisions = def.kind === "revisions";
  const rows = Array.isArray(def.rows) ? def.rows : [];
  const shown = columnsOf(def);
  const keys = revisions ? SCHEDULE.map(([key]) => key)
    : [...shown.filter((k) => k === "swatch"), "name", ...shown.filter((k) => k !== "swatch")];
  const heads = Object.fromEntries([...SCHEDULE, ...COLUMNS, ["name", (GROUPS[def.groupBy] || GROUPS.subject)[0]]]);
  const texts = rows.map((row) => keys.map((k) => (k === "swatch" ? "" : plain(row[k]))));
  const cols = keys.map((key, i) => {
    if (key === "swatch") return { key, width: size * 1.6 + 2 * pad };
    const cap = key === "comments" || key === "description" ? size * 30 : Infinity;
    const wide = Math.max(widthOf(heads[key], size, true), ...texts.map((t) => Math.min(cap, widthOf(t[i], size))));
    return { key, width: wide + 2 * pad, cap };
  });
  const title = plain(def.title || "");
  const tableW = cols.reduce((s, c) => s + c.width, 0), titleW = widthOf(title, titleSize, true) + 2 * pad;
  if (titleW > tableW) cols[cols.length - 1].width += titleW - tableW;
  const width = Math.max(tableW, titleW), height = titleH + rowH * (1 + Math.max(1, rows.length));
  const x0 = rect[0], top = rect[3];
  const baseline = (rowTop, h, s) => rowTop - (h + s * 0.7) / 2;
  const cells = [], lines = [], swatches = [];
  if (title) cells.push({ text: title, x: x0 + pad, y: baseline(top, titleH, titleSize), size: titleSize, bold: true });
  const lefts = cols.map((_, i) => x0 + cols.slice(0, i).reduce((s, c) => s + c.width, 0));
  const bodyTop = top - titleH;
  cols.forEach((c, i) => { if (c.key !== "swatch") cells.push({ text: heads[c.key], x: lefts[i] + pad, y: baseline(bodyTop, rowH, size), size, bold: true }); });
  rows.forEach((row, r) => {
    const rowTop = bodyTop - rowH * (r + 1);
    cols.forEach((c, i) => {
      if (c.key === "swatch") {
        const s = size * 1.1, sx = lefts[i] + (c.width - s * 1.4) / 2, sy = rowTop - (rowH + s) / 2;
        swatches.push({ rect: [sx, sy, sx + s * 1.4, sy + s], stroke: row.look.stroke, fill: row.look.fill, opacity: row.look.opacity });
        return;
      }
      const text = cut(texts[r][i], size, c.cap);
      if (text) cells.push({ text, x: lefts[i] + pad, y: baseline(rowTop, rowH, size), size, bold: false });
    });
  });
  if (!rows.length) cells.push({ text: revisions ? "No revisions" : "No markups", x: x0 + pad, y: baseline(bodyTop - rowH, rowH, size), size, bold: false });
  if (title) lines.push([x0, bodyTop, x0 + width, bodyTop]);
  for (let r = 1; r <= Math.max(1, rows.length); r++) lines.push([x0, bodyTop - rowH * r, x0 + width, bodyTop - rowH * r]);
  lefts.slice(1).forEach((x) => lines.push([x, bodyTop, x, top - height]));
  for (const c of cells) c.width = widthOf(c.text, c.size, c.bold);
  return { width, height, size, lines, cells, swatches };
}

/** The box a legend's table takes, its corner that shows top left (turned with the box by
 *  style.rotation) staying where it is. */
export function fitted(m) {
  const rect = m.geometry.rect, turn = Number((m.style || {}).rotation) || 0;
  const { width, height } = tableOf(m);
  const [, , , corner] = corners(rect, turn);
  const a = (turn * Math.PI) / 180, c = Math.cos(a), s = Math.sin(a);
  // The new box's centre: the corner less the turned half diagonal to it.
  const cx = corner[0] - (c * -width / 2 - s * height / 2), cy = corner[1] - (s * -width / 2 + c * height / 2);
  return [cx - width / 2, cy - height / 2, cx + width / 2, cy + height / 2].map((n) => Math.round(n * 1000) / 1000);
}

const fixed = (n) => String(Math.round(n * 1000) / 1000);
const escape = (text) => String(text).replace(/[&<>"]/g, (ch) => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;" })[ch]);
const colour = (value, fallback) => (typeof value === "string" && /^#([0-9a-f]{3}|[0-9a-f]{6})$/i.test(value.trim()) ? value.trim() : fallback);

/** A legend's SVG in PDF space (under the view's matrix, as overlay.js draws markups): its box
 *  in the style's fill and line (white and black unless set), the lines, swatches and words, each
 *  as wide as the standard font makes it whatever font and zoom the screen draws it in. */
export function legendSvg(m) {
  const t = tableOf(m), style = m.style || {}, [x0, , , top] = m.geometry.rect;
  const stroke = colour(style.stroke, "#000000"), width = Number(style.width) >= 0 ? Number(style.width) : 0.75;
  const box = `<path d="M${fixed(x0)} ${fixed(top)}h${fixed(t.width)}v${fixed(-t.height)}h${fixed(-t.width)}Z" fill="${colour(style.fill, "none")}" stroke="${stroke}" stroke-width="${fixed(width)}"/>`;
  const lines = `<path d="${t.lines.map(([a, b, c, d]) => `M${fixed(a)} ${fixed(b)}L${fixed(c)} ${fixed(d)}`).join("")}" fill="none" stroke="${stroke}" stroke-width="${fixed(width / 2)}"/>`;
  const swatches = t.swatches.map(({ rect: [a, b, c, d], stroke: line, fill, opacity }) =>
    `<rect x="${fixed(a)}" y="${fixed(b)}" width="${fixed(c - a)}" height="${fixed(d - b)}" fill="${colour(fill, "none")}" stroke="${colour(line, "none")}" stroke-width="${fixed(t.size / 6)}" opacity="${fixed(opacity)}"/>`).join("");
  const ink = colour(style.color, "#000000");
  const cells = t.cells.map((c) => `<text transform="matrix(1 0 0 -1 ${fixed(c.x)} ${fixed(c.y)})" font-size="${fixed(c.size)}" font-family="Helvetica, Arial, sans-serif"`
    + ` font-weight="${c.bold ? "bold" : "normal"}" fill="${ink}" textLength="${fixed(c.width)}" lengthAdjust="spacingAndGlyphs" xml:space="preserve">${escape(c.text)}</text>`).join("");
  // Its words are no page text to pick.
  return `<g style="-webkit-user-select:none;user-select:none">${box + lines + swatches + cells}</g>`;
}
