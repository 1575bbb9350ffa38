// Drawing the markups: an SVG laid over the sheet's canvas, the same size as it, drawn from the
// model when tools.js asks. Shapes are drawn in the sheet's PDF space under the shown
// viewport's matrix, so their lines scale with the zoom as they print; a markup's text is laid out
// in CSS pixels (upright on the screen) in a box of its own. Every style key the options row and
// the inspector set is drawn: stroke, color, fill, width, opacity, dash, lineStart/lineEnd, cloud
// (scalloped edges; cloudIntensity for a cloud callout), hatch (+ hatchScale, hatchAngle,
// hatchWidth, hatchColor), font, fontSize, bold, italic, underline, strike, align, valign, margin,
// lineHeight, border, blend and rotation (degrees counter-clockwise, as PDF space turns, about the
// box's centre); for a measure, its value where measure.js places it (labelOffset, labelPlace),
// a length as a dimension (dimension, dimOffset) and a radius's circle. Also here: where a markup
// lies on the sheet and whether a point hits it.

import { corners } from "./geometry.js";
import { MEASURES, circleOf, dimensionLine, labelPoint } from "./measure.js";
import { TITLE_SIZE, stampLines } from "./stamps.js";
import { legendSvg } from "./legendtable.js";

const RED = "#E00000";

/** Markup types whose points close into a shape. */
const CLOSED = new Set(["polygon", "cloud", "revcloud", "measureArea", "measurePerimeter", "measureVolume"]);
/** Markup types that carry text in a box. */
export const TEXT = new Set(["text", "callout"]);

const num = (value, fallback) => (typeof value === "number" && Number.isFinite(value) ? value : fallback);
const fixed = (n) => String(Math.round(n * 1000) / 1000);
const pair = ([x, y]) => fixed(x) + " " + fixed(y);
const escape = (text) => String(text).replace(/[&<>"]/g, (c) => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;" })[c]);
const attrs = (o) => Object.entries(o).filter(([, v]) => v !== undefined && v !== null && v !== "")
  .map(([k, v]) => ` ${k}="${escape(v)}"`).join("");

/** A style colour as SVG paints it ("#RRGGBB" or "#RGB"); "none" for none, empty or not a colour. */
export function paint(value) {
  return typeof value === "string" && /^#([0-9a-f]{3}|[0-9a-f]{6})$/i.test(value.trim()) ? value.trim() : "none";
}

/** How a markup is drawn: "ellipse", "text", "stamp", "count", "ink", "paths" (a stencil's open
 *  lines), "legend" (legendtable.js), "box", "closed" or "line". */
export function shapeOf(m) {
  const g = m.geometry || {};
  if (m.type === "legend") return "legend";
  if (m.type === "ellipse") return "ellipse";
  if (TEXT.has(m.type)) return "text";
  if (m.type === "stamp") return "stamp";
  if (m.type === "measureCount") return "count";
  if (m.type === "pen" || m.type === "highlight") return "ink";
  if (Array.isArray(g.paths)) return "paths";
  if (Array.isArray(g.rect) && !Array.isArray(g.points)) return "box";
  return CLOSED.has(m.type) ? "closed" : "line";
}

/** Whether the markup's geometry is a box (turned by style.rotation) rather than points. */
export const boxed = (m) => Array.isArray((m.geometry || {}).rect);

/** The SVG attributes of a markup's outline: colour, width, dash (points), joins, opacity. */
export function outline(style = {}, fallback = RED) {
  const width = num(style.width, 2);
  const dash = Array.isArray(style.dash) && style.dash.length && style.dash.some((d) => d > 0)
    ? style.dash.map((d) => fixed(num(d, 0))).join(" ") : undefined;
  return {
    stroke: paint(style.stroke === undefined ? fallback : style.stroke),
    "stroke-width": fixed(width),
    "stroke-dasharray": dash,
    "stroke-linejoin": "round",
    "stroke-linecap": dash ? "butt" : "round",
  };
}

/** Points round an ellipse inscribed in a box, counter-clockwise. */
function ellipsePoints([x0, y0, x1, y1], n = 48) {
  const cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = Math.abs(x1 - x0) / 2, ry = Math.abs(y1 - y0) / 2;
  return Array.from({ length: n }, (_, i) => [cx + rx * Math.cos((2 * Math.PI * i) / n), cy + ry * Math.sin((2 * Math.PI * i) / n)]);
}

/** Twice the signed area of a closed point list: positive when it runs counter-clockwise (y up). */
function signedArea(points) {
  let sum = 0;
  points.forEach(([x, y], i) => {
    const [u, v] = points[(i + 1) % points.length];
    sum += x * v - u * y;
  });
  return sum;
}

/**
 * The path of a cloud round a closed point list: each edge cut into scallops about `arc` long,
 * each an arc bulging outwards (away from the shape, whichever way the points run).
 */
export function cloudPath(points, arc) {
  if (points.length < 2) return "";
  const sweep = signedArea(points) >= 0 ? 1 : 0;
  let d = "M" + pair(points[0]);
  points.forEach((p, i) => {
    const q = points[(i + 1) % points.length];
    const length = Math.hypot(q[0] - p[0], q[1] - p[1]);
    if (length === 0) return;
    const n = Math.max(1, Math.round(length / arc));
    for (let k = 1; k <= n; k++) {
      const end = [p[0] + ((q[0] - p[0]) * k) / n, p[1] + ((q[1] - p[1]) * k) / n];
      const r = (length / n) * 0.6;
      d += `A${fixed(r)} ${fixed(r)} 0 0 ${sweep} ${pair(end)}`;
    }
  });
  return d + "Z";
}

/** A cloud's scallop length for a markup: from its line width, times a cloud callout's intensity. */
export const scallop = (style = {}) => (8 + 2 * num(style.width, 2)) * Math.max(0.5, num(style.cloudIntensity, 1));

/**
 * A line end at `tip`, the line coming from `from`: { d, filled } in the same space, sized from the
 * line width; null for "none" or a line with no length.
 */
export function lineEnd(kind, tip, from, width) {
  const dx = tip[0] - from[0], dy = tip[1] - from[1], length = Math.hypot(dx, dy);
  if (!kind || kind === "none" || length === 0) return null;
  const ux = dx / length, uy = dy / length;        // along the line, towards the tip
  const size = Math.max(6, 3 * width);
  const at = (along, across) => [tip[0] + ux * along - uy * across, tip[1] + uy * along + ux * across];
  const half = size / 2;
  switch (kind) {
    case "openArrow": return { d: `M${pair(at(-size, half))}L${pair(tip)}L${pair(at(-size, -half))}`, filled: false };
    case "closedArrow": return { d: `M${pair(at(-size, half))}L${pair(tip)}L${pair(at(-size, -half))}Z`, filled: true };
    case "circle": return { d: `M${pair(at(-half, 0))}A${fixed(half / 2)} ${fixed(half / 2)} 0 1 0 ${pair(at(0, 0))}A${fixed(half / 2)} ${fixed(half / 2)} 0 1 0 ${pair(at(-half, 0))}Z`, filled: false };
    case "square": return { d: `M${pair(at(0, half / 2))}L${pair(at(-half, half / 2))}L${pair(at(-half, -half / 2))}L${pair(at(0, -half / 2))}Z`, filled: false };
    case "slash": return { d: `M${pair(at(-half / 2, -half))}L${pair(at(half / 2, half))}`, filled: false };
    case "butt": return { d: `M${pair(at(0, half))}L${pair(at(0, -half))}`, filled: false };
    default: return null;
  }
}

/** A smooth path through ink points (midpoint quadratics); a lone point draws as a dot. */
export function inkPath(points) {
  if (points.length === 0) return "";
  if (points.length === 1) return `M${pair(points[0])}l0 0`;
  let d = "M" + pair(points[0]);
  for (let i = 1; i < points.length - 1; i++) {
    const [x, y] = points[i], [u, v] = points[i + 1];
    d += `Q${pair([x, y])} ${pair([(x + u) / 2, (y + v) / 2])}`;
  }
  return d + "L" + pair(points[points.length - 1]);
}

/** The hatch pattern (SVG <pattern>) a style asks for, under `id`; "" for none. Sizes in points. */
export function hatchPattern(id, style = {}) {
  const kind = typeof style.hatch === "string" ? style.hatch.trim() : "";
  if (!kind || kind === "none") return "";
  const s = 8 * num(style.hatchScale, 1);
  const line = { stroke: paint(style.hatchColor || style.stroke || RED), "stroke-width": fixed(num(style.hatchWidth, 1)), fill: "none" };
  const path = (d) => `<path${attrs({ d, ...line })}/>`;
  const angle = num(style.hatchAngle, 45);
  const shapes = {
    diagonal: [path(`M0 ${s / 2}H${s}`), angle],
    cross: [path(`M0 ${s / 2}H${s}M${s / 2} 0V${s}`), angle],
    horizontal: [path(`M0 ${s / 2}H${s}`), 0],
    vertical: [path(`M${s / 2} 0V${s}`), 0],
    grid: [path(`M0 ${s / 2}H${s}M${s / 2} 0V${s}`), 0],
    dots: [`<circle${attrs({ cx: s / 2, cy: s / 2, r: fixed(s / 8), fill: line.stroke })}/>`, 0],
    brick: [path(`M0 0H${s}M0 ${s / 2}H${s}M${s / 4} 0V${s / 2}M${(3 * s) / 4} ${s / 2}V${s}`), 0],
    insulation: [path(`M0 0Q${s / 2} ${s / 2} 0 ${s}M${s} 0Q${s / 2} ${s / 2} ${s} ${s}`), 0],
  };
  const [body, turn] = shapes[kind] || shapes.diagonal;
  return `<pattern${attrs({ id, patternUnits: "userSpaceOnUse", width: fixed(s), height: fixed(s), patternTransform: turn ? `rotate(${fixed(turn)})` : undefined })}>${body}</pattern>`;
}

/** The CSS font family for a style's font: the PDF standard fonts by their families, an
 *  installed family as itself. */
function fontFamily(font) {
  const families = {
    "Helvetica": "Helvetica, Arial, sans-serif",
    "Times-Roman": "'Times New Roman', Times, serif",
    "Courier": "'Courier New', Courier, monospace",
    "Symbol": "Symbol, serif",
    "ZapfDingbats": "'Zapf Dingbats', ZapfDingbats, sans-serif",
  };
  return families[font] || (font ? `'${String(font).replace(/'/g, "")}', Helvetica, Arial, sans-serif` : families.Helvetica);
}

/** The CSS that lays out a markup's text at a view scale (CSS px per point). */
export function textCss(style = {}, scale = 1) {
  const decoration = [style.underline && "underline", style.strike && "line-through"].filter(Boolean).join(" ");
  const valign = { top: "flex-start", middle: "center", bottom: "flex-end" }[style.valign] || "flex-start";
  return [
    "box-sizing:border-box", "width:100%", "height:100%", "display:flex", "flex-direction:column",
    `justify-content:${valign}`, "overflow:hidden", "white-space:pre-wrap", "overflow-wrap:anywhere",
    `padding:${fixed(num(style.margin, 4) * scale)}px`,
    `font-family:${fontFamily(style.font)}`,
    `font-size:${fixed(num(style.fontSize, 12) * scale)}px`,
    `line-height:${num(style.lineHeight, 0) > 0 ? fixed(style.lineHeight) : "1.2"}`,
    `font-weight:${style.bold ? "bold" : "normal"}`,
    `font-style:${style.italic ? "italic" : "normal"}`,
    `text-decoration:${decoration || "none"}`,
    `text-align:${["left", "center", "right"].includes(style.align) ? style.align : "left"}`,
    `color:${paint(style.color) === "none" ? "#000000" : paint(style.color)}`,
  ].join(";");
}

/** The turn (degrees) a markup's box carries. */
const turn = (m) => (boxed(m) ? num((m.style || {}).rotation, 0) : 0);

/** A view mapping from the viewport's matrix: PDF point → CSS pixels from the sheet's top left. */
export function mapper(transform) {
  const [a, b, c, d, e, f] = transform;
  return ([x, y]) => [a * x + c * y + e, b * x + d * y + f];
}

/** [x0, y0, x1, y1] round a set of points. */
export function around(points) {
  if (points.length === 0) return null;
  const xs = points.map((p) => p[0]), ys = points.map((p) => p[1]);
  return [Math.min(...xs), Math.min(...ys), Math.max(...xs), Math.max(...ys)];
}

/** Every point a markup covers in PDF space: a box's turned corners, a cloud callout's cloud, the
 *  points, the leaders, a stencil's paths. */
export function outlinePoints(m) {
  const g = m.geometry || {};
  const list = [];
  if (Array.isArray(g.rect)) list.push(...corners(g.rect, turn(m)));
  for (const key of ["points", "cloud"]) if (Array.isArray(g[key])) list.push(...g[key]);
  for (const key of ["leaders", "paths"]) if (Array.isArray(g[key])) for (const run of g[key]) list.push(...run);
  return list;
}

/** The distance from p to the segment a–b. */
export function segmentDistance(p, a, b) {
  const dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
  const t = l2 === 0 ? 0 : Math.max(0, Math.min(1, ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / l2));
  return Math.hypot(p[0] - a[0] - t * dx, p[1] - a[1] - t * dy);
}

/** Whether p lies inside a closed point list (even-odd). */
export function inside(p, points) {
  let within = false;
  for (let i = 0, j = points.length - 1; i < points.length; j = i++) {
    const [xi, yi] = points[i], [xj, yj] = points[j];
    if ((yi > p[1]) !== (yj > p[1]) && p[0] < ((xj - xi) * (p[1] - yi)) / (yj - yi) + xi) within = !within;
  }
  return within;
}

const nearPath = (p, points, closed, reach) => points.some((a, i) => {
  const b = points[i + 1] || (closed ? points[0] : null);
  return b ? segmentDistance(p, a, b) <= reach : Math.hypot(p[0] - a[0], p[1] - a[1]) <= reach;
});

/**
 * Whether the PDF point p hits the markup, `tolerance` points of slack: a box, an ellipse, a
 * text box or a closed shape anywhere inside; a line, ink, a leader or a stencil's line near its
 * path.
 */
export function hit(m, p, tolerance = 3) {
  const g = m.geometry || {}, style = m.style || {};
  const reach = tolerance + num(style.width, 2) / 2;
  const shape = shapeOf(m);
  if (Array.isArray(g.leaders) && g.leaders.some((leader) => nearPath(p, leader, false, reach))) return true;
  if (shape === "paths") return g.paths.some((run) => nearPath(p, run, false, reach));
  if (Array.isArray(g.rect)) {
    const [x0, y0, x1, y1] = g.rect;
    const cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
    const [u, v] = p;
    const a = (-turn(m) * Math.PI) / 180;
    const x = cx + (u - cx) * Math.cos(a) - (v - cy) * Math.sin(a), y = cy + (u - cx) * Math.sin(a) + (v - cy) * Math.cos(a);
    if (shape === "ellipse") {
      const rx = Math.abs(x1 - x0) / 2 + reach, ry = Math.abs(y1 - y0) / 2 + reach;
      return ((x - cx) / rx) ** 2 + ((y - cy) / ry) ** 2 <= 1;
    }
    return x >= Math.min(x0, x1) - reach && x <= Math.max(x0, x1) + reach && y >= Math.min(y0, y1) - reach && y <= Math.max(y0, y1) + reach;
  }
  const points = Array.isArray(g.points) ? g.points : [];
  if (shape === "closed" && points.length > 2 && inside(p, points)) return true;
  if (shape === "count") return points.some((q) => Math.hypot(p[0] - q[0], p[1] - q[1]) <= reach + num(style.countSize, 6));
  return nearPath(p, points, shape === "closed", reach);
}

/** The outline of a closed point list, scalloped when the style asks for a cloud. */
const closedPath = (points, style, cloud) => (cloud ? cloudPath(points, scallop(style)) : "M" + points.map(pair).join("L") + "Z");

/** An ellipse in a box as a path (two half turns). */
function ellipsePath([x0, y0, x1, y1]) {
  const rx = Math.abs(x1 - x0) / 2, ry = Math.abs(y1 - y0) / 2, cy = (y0 + y1) / 2, r = `A${fixed(rx)} ${fixed(ry)} 0 1 0 `;
  return `M${pair([x0, cy])}${r}${pair([x1, cy])}${r}${pair([x0, cy])}Z`;
}

/** The SVG of one markup in PDF space (its shapes) and the text laid out in view space. */
export function markupSvg(m, view, options = {}) {
  const style = m.style || {}, g = m.geometry || {};
  const shape = shapeOf(m);
  const line = outline(style, shape === "text" || shape === "stamp" ? paint(style.color) : RED);
  const width = num(style.width, 2);
  const fill = paint(style.fill === undefined && m.type === "redact" ? "#000000" : style.fill);
  const id = escape(m.id || "draft");
  const cloud = style.cloud === undefined ? m.type === "cloud" || m.type === "revcloud" : !!style.cloud;
  const hatchId = "hatch-" + id;
  const hatch = hatchPattern(hatchId, style);
  const parts = [];
  const draw = (d, filled, lined = true, rule = undefined) => {
    parts.push(`<path${attrs({ d, fill: filled, "fill-rule": rule, ...(lined ? line : { stroke: "none" }) })}/>`);
    if (hatch) parts.push(`<path${attrs({ d, fill: `url(#${hatchId})`, "fill-rule": rule, stroke: "none" })}/>`);
  };
  const ends = (points) => {
    if (points.length < 2) return;
    const start = lineEnd(style.lineStart, points[0], points[1], width);
    const last = points.length - 1;
    const end = lineEnd(style.lineEnd === undefined && m.type === "arrow" ? "openArrow" : style.lineEnd, points[last], points[last - 1], width);
    for (const e of [start, end]) if (e) parts.push(`<path${attrs({ d: e.d, ...line, "stroke-dasharray": undefined, fill: e.filled ? line.stroke : "none" })}/>`);
  };
  const rotation = turn(m);
  let text = "";
  if (shape === "legend") {
    parts.push(legendSvg(m));
  } else if (shape === "ink") {
    parts.push(`<path${attrs({ d: inkPath(g.points || []), fill: "none", ...line, "stroke-linecap": "round" })}/>`);
  } else if (shape === "paths") {
    parts.push(`<path${attrs({ d: g.paths.filter((run) => run.length).map((run) => "M" + run.map(pair).join("L")).join(""), fill: "none", ...line })}/>`);
  } else if (shape === "line") {
    const dimension = dimensionLine(m);
    const points = dimension || g.points || [];
    if (dimension) {
      // Extension lines from the measured points to 3 points past the dimension line.
      const d = g.points.map((p, i) => {
        const q = dimension[i], l = Math.hypot(q[0] - p[0], q[1] - p[1]) || 1;
        return `M${pair(p)}L${pair([q[0] + ((q[0] - p[0]) * 3) / l, q[1] + ((q[1] - p[1]) * 3) / l])}`;
      }).join("");
      parts.push(`<path${attrs({ d, fill: "none", ...line, "stroke-width": fixed(Math.max(0.5, width / 2)) })}/>`);
    }
    parts.push(`<path${attrs({ d: points.length ? "M" + points.map(pair).join("L") : "", fill: "none", ...line })}/>`);
    ends(points);
    const circle = m.type === "measureRadius" && circleOf(m);
    if (circle) parts.push(`<circle${attrs({ cx: fixed(circle.centre[0]), cy: fixed(circle.centre[1]), r: fixed(circle.r), fill: "none", ...line })}/>`);
  } else if (shape === "closed") {
    // An area's cut-outs are holes in it: outlined, left unfilled.
    const holes = (g.holes || []).map((h) => "M" + h.map(pair).join("L") + "Z").join("");
    draw(closedPath(g.points || [], style, cloud) + holes, fill, true, holes ? "evenodd" : undefined);
  } else if (shape === "count") {
    const r = num(style.countSize, Math.max(4, width * 2));
    for (const p of g.points || []) parts.push(`<circle${attrs({ cx: fixed(p[0]), cy: fixed(p[1]), r: fixed(r), fill: paint(style.color || style.stroke), stroke: "none" })}/>`);
  } else if (Array.isArray(g.rect)) {
    const [x0, y0, x1, y1] = g.rect;
    const lined = shape === "text" ? style.border !== false && (m.type === "callout" || style.border === true)
      : shape === "stamp" ? false : m.type !== "redact" || !!style.stroke;
    if (Array.isArray(g.leaders)) {
      for (const leader of g.leaders) {
        parts.push(`<path${attrs({ d: "M" + leader.map(pair).join("L"), fill: "none", ...line })}/>`);
        const e = lineEnd(style.lineEnd || "openArrow", leader[0], leader[1] || leader[0], width);
        if (e) parts.push(`<path${attrs({ d: e.d, ...line, fill: e.filled ? line.stroke : "none" })}/>`);
      }
    }
    const outlineOf = shape === "ellipse" ? ellipsePoints(g.rect) : [[x0, y0], [x1, y0], [x1, y1], [x0, y1]];
    if (Array.isArray(g.cloud) && g.cloud.length > 2) draw(cloudPath(g.cloud, scallop(style)), fill);
    else if (cloud) draw(closedPath(outlineOf, style, true), fill, lined);
    else if (shape === "ellipse") draw(ellipsePath(g.rect), fill, lined);
    else draw(`M${pair([x0, y0])}H${fixed(x1)}V${fixed(y1)}H${fixed(x0)}Z`, fill, lined);
    if (shape === "stamp") parts.push(stampSvg(m, line));
    if (m.type === "placed" && m.placed) parts.push(`<image${attrs({ href: m.placed.picture, x: fixed(x0), y: fixed(y0), width: fixed(x1 - x0), height: fixed(y1 - y0), transform: `matrix(1 0 0 -1 0 ${fixed(y0 + y1)})`, preserveAspectRatio: "none" })}/>`);
    if (options.text !== false) text = textSvg(m, view);
  }
  if (MEASURES.has(m.type) && options.text !== false) text = measureSvg(m, view);
  const [cx, cy] = Array.isArray(g.rect) ? [(g.rect[0] + g.rect[2]) / 2, (g.rect[1] + g.rect[3]) / 2] : [0, 0];
  const body = `<g${attrs({ transform: rotation ? `rotate(${fixed(rotation)} ${fixed(cx)} ${fixed(cy)})` : undefined })}>${parts.join("")}</g>`;
  const blend = style.blend === "multiply" || m.type === "highlight" ? "mix-blend-mode:multiply" : undefined;
  return `<g${attrs({ "data-id": m.id, opacity: fixed(Math.max(0, Math.min(1, num(style.opacity, 1)))), style: blend })}>`
    + (hatch ? `<defs>${hatch}</defs>` : "")
    + `<g transform="matrix(${view.transform.map(fixed).join(" ")})">${body}</g>${text}</g>`;
}

/** A stamp's border in its shape ("box", "rounded", "double", "oval", "none"), or its picture (a
 *  PDF stamp's too), in PDF space. */
function stampSvg(m, line) {
  const [x0, y0, x1, y1] = m.geometry.rect;
  const stamp = m.stamp || {};
  if (m.picture) return `<image${attrs({ href: m.picture, x: fixed(x0), y: fixed(y0), width: fixed(x1 - x0), height: fixed(y1 - y0), transform: `matrix(1 0 0 -1 0 ${fixed(y0 + y1)})`, preserveAspectRatio: "xMidYMid meet" })}/>`;
  const shape = stamp.shape || "rounded";
  if (shape === "none") return "";
  const w = x1 - x0, h = y1 - y0, box = { fill: "none", ...line, "stroke-dasharray": undefined };
  if (shape === "oval") return `<ellipse${attrs({ cx: fixed(x0 + w / 2), cy: fixed(y0 + h / 2), rx: fixed(w / 2), ry: fixed(h / 2), ...box })}/>`;
  const r = shape === "rounded" ? Math.min(w, h) / 6 : 0;
  const rect = (inset) => `<rect${attrs({ x: fixed(x0 + inset), y: fixed(y0 + inset), width: fixed(w - 2 * inset), height: fixed(h - 2 * inset), rx: fixed(r), ...box })}/>`;
  return shape === "double" ? rect(0) + rect(Math.min(w, h) / 12) : rect(0);
}

/** A text stamp's lines as they are drawn: { text, fontSize, bold, lineHeight }, the title bold
 *  at the stamp's size, the subtitle and the fields (filled in) at half of it, 7 points at least. */
export function stampRuns(m) {
  const style = m.style || {}, size = num(style.fontSize, TITLE_SIZE);
  return stampLines(m.stamp || {}).map((text, i) => (i
    ? { text, fontSize: Math.max(7, size / 2), bold: false, lineHeight: 1.25 }
    : { text, fontSize: size, bold: style.bold !== false, lineHeight: 1.2 }));
}

/** The words a markup shows in its box: a text box's or callout's contents, a text stamp's
 *  lines, a redaction's overlay text. */
export function words(m) {
  if (m.type === "stamp") {
    if (m.picture) return "";
    return m.stamp ? stampLines(m.stamp).join("\n") : m.contents || "";
  }
  if (m.type === "redact") return (m.style || {}).overlayText || "";
  return TEXT.has(m.type) ? m.contents || "" : "";
}

/** A markup's box in view space (CSS px from the sheet's top left) and its on-screen turn. */
export function viewBox(m, view) {
  const toView = mapper(view.transform);
  const [x0, y0, x1, y1] = around(corners(m.geometry.rect, 0).map(toView));
  return { x: x0, y: y0, width: x1 - x0, height: y1 - y0, rotation: -turn(m) };
}

/** The text of a boxed markup, laid out in view space; "" when it has none. */
function textSvg(m, view) {
  const text = words(m);
  if (!text) return "";
  const style = m.type === "stamp" ? { bold: true, align: "center", valign: "middle", fontSize: 14, ...m.style, color: (m.style || {}).color || (m.stamp || {}).colour }
    : m.type === "redact" ? { color: "#FFFFFF", align: "center", valign: "middle", ...m.style } : m.style || {};
  const b = viewBox(m, view);
  const cx = b.x + b.width / 2, cy = b.y + b.height / 2;
  const body = m.type === "stamp" && m.stamp ? stampRuns(m).map((r) => `<div${attrs({ style: `font-size:${fixed(r.fontSize * view.scale)}px;`
    + `font-weight:${r.bold ? "bold" : "normal"};line-height:${r.lineHeight}` })}>${escape(r.text)}</div>`).join("") : escape(text);
  return `<foreignObject${attrs({ x: fixed(b.x), y: fixed(b.y), width: fixed(b.width), height: fixed(b.height), transform: b.rotation ? `rotate(${fixed(b.rotation)} ${fixed(cx)} ${fixed(cy)})` : undefined })}>`
    + `<div xmlns="http://www.w3.org/1999/xhtml"${attrs({ style: textCss(style, view.scale) })}>${body}</div></foreignObject>`;
}

/** A measure's value, upright on the screen where labelPoint puts it (above a length's line when
 *  style.labelPlace is "above"), in its colour over a white rim, never smaller than 10 CSS px so
 *  it reads when zoomed out; Select drags it (tools.js). "" without one. */
function measureSvg(m, view) {
  const at = m.contents && labelPoint(m);
  if (!at) return "";
  const style = m.style || {}, size = Math.max(10, num(style.fontSize, 10) * view.scale);
  const [x, y] = mapper(view.transform)(at);
  const colour = paint(style.color) !== "none" ? paint(style.color) : paint(style.stroke === undefined ? RED : style.stroke);
  const above = style.labelPlace === "above" && m.type === "measureLength" ? size * 0.8 : 0;
  return `<text${attrs({ "data-label": m.id, style: "pointer-events:all;cursor:move", x: fixed(x), y: fixed(y - above), "font-size": fixed(size), "font-family": "Helvetica, Arial, sans-serif",
    fill: colour === "none" ? "#000000" : colour, stroke: "#FFFFFF", "stroke-width": fixed(size / 4), "paint-order": "stroke",
    "text-anchor": "middle", "dominant-baseline": "middle" })}>${escape(m.contents)}</text>`;
}

/** Handles round a view box: eight for resizing (named by compass point) and one for turning. */
function handles([x0, y0, x1, y1]) {
  const mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
  return [["nw", x0, y0], ["n", mx, y0], ["ne", x1, y0], ["e", x1, my], ["se", x1, y1], ["s", mx, y1], ["sw", x0, y1], ["w", x0, my], ["turn", mx, y0 - 24]]
    .map(([name, x, y]) => ({ name, x, y }));
}

/**
 * What the overlay draws over the markups, in view space: the drafts (markups being drawn, in PDF
 * space like the others), the selection's outlines and handles, the box being dragged out and any
 * guide line.
 * scene: { markups, drafts, view, selected: Set, editing: id, handles: [x0, y0, x1, y1] | null,
 *          vertices: [[x, y], …] | null, band: [x0, y0, x1, y1] | null, guide: [[x, y], …] | null }
 */
function chromeSvg(scene) {
  const { view } = scene;
  const toView = mapper(view.transform);
  const out = (scene.drafts || []).map((m) => markupSvg(m, view, { text: m.id !== scene.editing }));
  for (const m of scene.markups) {
    if (!scene.selected.has(m.id)) continue;
    const points = outlinePoints(m).map(toView);
    const b = boxed(m) ? corners(m.geometry.rect, turn(m)).map(toView) : null;
    const d = b ? "M" + b.map(pair).join("L") + "Z" : (() => {
      const [x0, y0, x1, y1] = around(points) || [0, 0, 0, 0];
      return `M${pair([x0 - 3, y0 - 3])}H${fixed(x1 + 3)}V${fixed(y1 + 3)}H${fixed(x0 - 3)}Z`;
    })();
    out.push(`<path class="chosen"${attrs({ d })}/>`);
  }
  if (scene.guide && scene.guide.length > 1) out.push(`<path class="guide"${attrs({ d: "M" + scene.guide.map(pair).join("L") })}/>`);
  if (scene.band) {
    const [x0, y0, x1, y1] = scene.band;
    out.push(`<rect class="band"${attrs({ x: fixed(Math.min(x0, x1)), y: fixed(Math.min(y0, y1)), width: fixed(Math.abs(x1 - x0)), height: fixed(Math.abs(y1 - y0)) })}/>`);
  }
  if (scene.handles) {
    const list = handles(scene.handles);
    const top = list.find((h) => h.name === "n"), knob = list.find((h) => h.name === "turn");
    out.push(`<path class="stalk"${attrs({ d: `M${pair([top.x, top.y])}L${pair([knob.x, knob.y])}` })}/>`);
    for (const h of list) {
      out.push(h.name === "turn"
        ? `<circle class="handle"${attrs({ "data-handle": h.name, cx: fixed(h.x), cy: fixed(h.y), r: 5 })}/>`
        : `<rect class="handle"${attrs({ "data-handle": h.name, x: fixed(h.x - 4), y: fixed(h.y - 4), width: 8, height: 8 })}/>`);
    }
  }
  (scene.vertices || []).forEach(([x, y], i) => out.push(`<circle class="handle vertex"${attrs({ "data-handle": "v" + i, cx: fixed(x), cy: fixed(y), r: 4 })}/>`));
  return out.join("");
}

/** The SVG element over the sheet, sized to the viewport: the markups in one group, drawn again
 *  only when one of them, the view or the box being typed into changes, and what goes over
 *  them (chromeSvg) in another, drawn every time. */
export class Overlay {
  constructor(svg) {
    this.svg = svg;
    svg.innerHTML = "<g></g><g></g>";
    [this.base, this.top] = svg.children;
    this.drawn = null;
  }

  /** Takes the shown sheet's viewport: the SVG is the canvas's size. */
  size(viewport) {
    this.svg.setAttribute("width", String(Math.floor(viewport.width)));
    this.svg.setAttribute("height", String(Math.floor(viewport.height)));
  }

  draw(scene) {
    if (!scene) {
      this.base.innerHTML = this.top.innerHTML = "";
      this.drawn = null;
      return;
    }
    const drawn = { markups: scene.markups, transform: scene.view.transform.join(), editing: scene.editing };
    const last = this.drawn;
    if (!last || last.transform !== drawn.transform || last.editing !== drawn.editing
      || last.markups.length !== drawn.markups.length || last.markups.some((m, i) => m !== drawn.markups[i])) {
      this.base.innerHTML = scene.markups.map((m) => markupSvg(m, scene.view, { text: m.id !== scene.editing })).join("");
      this.drawn = drawn;
    }
    this.top.innerHTML = chromeSvg(scene);
  }
}
