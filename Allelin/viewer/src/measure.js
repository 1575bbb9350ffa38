// The measuring area: drawing scales, and what the measuring tools measure with them. A sheet's
// scale is in the model's sheets (pages[i].scales, its own first, as DocumentModel.ScaleFor reads
// it; pages[i].viewports, regions of the sheet with a scale of their own), a markup may carry its
// own (`scale`, Markup.ScaleOf), and a sheet without one measures in the default scale. A measure
// markup (measureLength, measurePolylength, measureArea…: Measure.IsMeasureType) carries
// its value as text in its contents (Markup.MeasureText) and measureText (the Markups table's
// column), written again whenever it or its scale changes. Also here: Calibrate (the calibrate
// tool's two points, then calibrateFrom), a picture's scale, scale regions, the totals the
// Markups List shows, the selection's measure and the scale ruler (ruler.js).

import { polygonArea } from "./fill.js";
import { scale as scaleGeometry } from "./geometry.js";
import { ruler } from "./ruler.js";

/** Inches in one of each length unit; anything unknown counts as inches (Measure.Inches). */
const INCHES = { ft: 12, yd: 36, m: 1000 / 25.4, cm: 10 / 25.4, mm: 1 / 25.4, pt: 1 / 72 };
const inches = (unit) => INCHES[unit] ?? 1;

/** The markup types that measure (Measure.IsMeasureType). */
export const MEASURES = new Set(["measureLength", "measurePolylength", "measureArea", "measurePerimeter", "measureVolume",
  "measureCount", "measureAngle", "measureRadius"]);

/** The program's default scale until it sends its own (AppSettings.DefaultScaleValue). */
export const DEFAULT_SCALE = { name: "1/4\" = 1'-0\"", paper: 0.25, paperUnit: "in", world: 1, worldUnit: "ft", precision: 16 };

/** A number as .NET writes it with "0.####": up to four decimals, none trailing. */
const upTo4 = (n) => String(Number(n.toFixed(4)));

/** A scale of the user's own, named as Measure.Custom names it ("0.25 in = 10 ft"). */
export const custom = (paper, paperUnit, world, worldUnit, precision) =>
  ({ name: `${upTo4(paper)} ${paperUnit} = ${upTo4(world)} ${worldUnit}`, paper, paperUnit, world, worldUnit, precision });

/** A scale as the program sends it, checked as Scale.FromJson checks it; null without positive
 *  lengths. */
export function readScale(s) {
  if (!s || typeof s !== "object" || !(Number(s.paper) > 0) || !(Number(s.world) > 0)) return null;
  return { name: String(s.name || ""), paper: Number(s.paper), paperUnit: String(s.paperUnit || ""),
    world: Number(s.world), worldUnit: String(s.worldUnit || ""), precision: Number(s.precision) || 0 };
}

/** The basis scale with its world side in `unit`: the same ratio (Measure.ForUnit). */
export const forUnit = (unit, basis) => (basis.worldUnit === unit ? basis
  : custom(basis.paper, basis.paperUnit, (basis.world * inches(basis.worldUnit)) / inches(unit), unit, basis.precision));

/** The scale that makes `points` on paper read as `length` `unit`, the basis's paper side and
 *  precision kept (Measure.Calibrate). */
export const calibrate = (points, length, unit, basis) =>
  custom(basis.paper, basis.paperUnit, (length * basis.paper * inches(basis.paperUnit)) / (points / 72), unit, basis.precision);

/** World units one PDF point stands for. */
export const perPoint = (scale) => scale.world / (scale.paper * inches(scale.paperUnit) * 72);

const IMPERIAL = new Set(["ft", "in"]);
/** Decimals a scale writes: its precision where it counts decimals (0 to 4), else two. */
const decimals = (scale) => (IMPERIAL.has(scale.worldUnit) || !(Number.isInteger(scale.precision) && scale.precision >= 0 && scale.precision <= 4) ? 2 : scale.precision);

const gcd = (a, b) => (b ? gcd(b, a % b) : a);

/**
 * A length in the scale's world unit as it is written: feet and inches to the precision's fraction
 * of an inch (12'-6 1/2"), inches alone (6 1/2"), else decimals and the unit (3.25 m), as
 * Measure.ParseLength reads them back.
 */
export function lengthText(value, scale) {
  const unit = scale.worldUnit;
  if (!IMPERIAL.has(unit)) return `${value.toFixed(decimals(scale))} ${unit}`;
  const d = Math.max(1, Math.round(scale.precision) || 1);
  const parts = Math.round(Math.abs(value) * (unit === "ft" ? 12 : 1) * d);
  const whole = Math.floor(parts / d), rest = parts % d, g = gcd(rest, d);
  const fraction = rest ? `${rest / g}/${d / g}` : "";
  const sign = value < 0 && parts ? "-" : "";
  if (unit === "in") return `${sign}${whole || !fraction ? whole : ""}${whole && fraction ? " " : ""}${fraction}"`;
  return `${sign}${Math.floor(whole / 12)}'-${whole % 12}${fraction ? " " + fraction : ""}"`;
}

/** A squared and a cubed unit as the program writes them ("sq ft", "m²"; "cu ft", "m³"). */
const areaUnit = (unit) => ({ ft: "sq ft", in: "sq in", yd: "sq yd" })[unit] || unit + "²";
const volumeUnit = (unit) => ({ ft: "cu ft", in: "cu in", yd: "cu yd" })[unit] || unit + "³";

const dist = (a, b) => Math.hypot(b[0] - a[0], b[1] - a[1]);

/** A run's length: each segment straight, or the arc its bulge gives (tan of a quarter of the
 *  arc's angle, as a polyline's bulges are kept). */
function runLength(points, bulges = [], closed = false) {
  let total = 0;
  const n = closed ? points.length : points.length - 1;
  for (let i = 0; i < n; i++) {
    const c = dist(points[i], points[(i + 1) % points.length]), b = Math.abs(Number(bulges[i]) || 0);
    if (!b || !c) { total += c; continue; }
    const angle = 4 * Math.atan(b);
    total += (c / (2 * Math.sin(angle / 2))) * angle;
  }
  return total;
}

/** The circle a radius measure stands for: its centre and a point on it, or three points on it. */
export function circleOf(m) {
  const p = (m.geometry || {}).points || [];
  if (p.length === 2) return { centre: p[0], r: dist(p[0], p[1]) };
  if (p.length !== 3) return null;
  const [[ax, ay], [bx, by], [cx, cy]] = p;
  const d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
  if (Math.abs(d) < 1e-9) return null;
  const sq = (x, y) => x * x + y * y;
  const ux = (sq(ax, ay) * (by - cy) + sq(bx, by) * (cy - ay) + sq(cx, cy) * (ay - by)) / d;
  const uy = (sq(ax, ay) * (cx - bx) + sq(bx, by) * (ax - cx) + sq(cx, cy) * (bx - ax)) / d;
  return { centre: [ux, uy], r: dist([ux, uy], p[0]) };
}

/** The angle at the middle of three points, in degrees (0 to 180). */
function angleAt([a, v, b]) {
  const turn = Math.abs(Math.atan2(a[1] - v[1], a[0] - v[0]) - Math.atan2(b[1] - v[1], b[0] - v[0])) * 180 / Math.PI;
  return turn > 180 ? 360 - turn : turn;
}

/**
 * What a measure markup measures in a scale: { kind, value, unit, text }, kind being what it sums
 * as (length, perimeter, area, volume, count, angle, radius; a polylength's is length); null for a
 * markup that doesn't measure or can't yet (too few points). A length, polylength or perimeter
 * measures up its slope (slope or rise for the whole run, slopes one a segment) and adds its
 * segments ({ plan, length3d }) and whether it is sloped; its text is the plan length, then the
 * true one. A volume's depth is in its own unit (depth, depthUnit); an area leaves its holes out.
 */
export function measureOf(m, scale) {
  if (!MEASURES.has(m.type)) return null;
  const g = m.geometry || {}, points = Array.isArray(g.points) ? g.points : [];
  const k = perPoint(scale), unit = scale.worldUnit;
  const holes = Array.isArray(g.holes) ? g.holes : [];
  const area = () => (Math.abs(polygonArea(points)) - holes.reduce((s, h) => s + Math.abs(polygonArea(h)), 0)) * k * k;
  const fixed = (n) => n.toFixed(IMPERIAL.has(unit) ? 2 : decimals(scale));
  switch (m.type) {
    case "measureLength": case "measurePolylength": case "measurePerimeter": {
      const closed = m.type === "measurePerimeter";
      if (points.length < (closed ? 3 : 2)) return null;
      const n = closed ? points.length : points.length - 1;
      const plans = Array.from({ length: n }, (_, i) => runLength([points[i], points[(i + 1) % points.length]], [(g.bulges || [])[i]]) * k);
      const plan = plans.reduce((a, b) => a + b, 0);
      const slopes = Array.isArray(m.slopes) ? m.slopes : null, whole = String(m.slope || m.rise || "");
      const segments = plans.map((l, i) => ({ plan: l, length3d: slopes ? trueLength(slopes[i], l, scale) : trueLength(whole, l, scale, plan) }));
      const value = segments.reduce((a, s) => a + s.length3d, 0);
      const sloped = segments.some((s) => s.length3d !== s.plan);
      const text = lengthText(plan, scale) + (sloped ? ` (3D ${lengthText(value, scale)})` : "");
      return { kind: closed ? "perimeter" : "length", value, unit, text, segments, sloped };
    }
    case "measureArea": {
      if (points.length < 3) return null;
      const value = area();
      return { kind: "area", value, unit: areaUnit(unit), text: `${fixed(value)} ${areaUnit(unit)}` };
    }
    case "measureVolume": {
      if (points.length < 3) return null;
      const depth = (Number(m.depth) || 0) * inches(m.depthUnit || unit) / inches(unit);
      const value = area() * depth;
      return { kind: "volume", value, unit: volumeUnit(unit), text: `${fixed(value)} ${volumeUnit(unit)}` };
    }
    case "measureCount": {
      const value = points.length;
      return { kind: "count", value, unit: "", text: String(value) };
    }
    case "measureAngle": {
      if (points.length < 3) return null;
      const value = angleAt(points);
      return { kind: "angle", value, unit: "°", text: `${upTo1(value)}°` };
    }
    default: {
      const circle = circleOf(m);
      if (!circle) return null;
      const diameter = !!(m.style || {}).diameter;
      const value = circle.r * (diameter ? 2 : 1) * k;
      return { kind: "radius", value, unit, text: `${diameter ? "Ø" : "R"} ${lengthText(value, scale)}` };
    }
  }
}

const upTo1 = (n) => String(Number(n.toFixed(1)));

const FEET_INCHES = /^\s*(?:(\d+(?:\.\d+)?)\s*')?\s*-?\s*(?:(\d+(?:\.\d+)?(?:\s+\d+\/\d+)?|\d+\/\d+)\s*")?\s*$/;
const NUMBER_UNIT = /^\s*(\d+(?:\.\d+)?(?:\s+\d+\/\d+)?|\d+\/\d+|\.\d+)\s*([a-zA-Z]+)?\s*$/;
const fraction = (t) => t.trim().split(/\s+/).reduce((sum, part) => {
  const [top, bottom] = part.split("/").map(Number);
  return sum + (bottom === undefined ? top : top / bottom);
}, 0);

/** A typed length as Measure.ParseLength reads it ("12.5", "3 m", "6\"", "12'-6 1/2\"", feet and
 *  inches as feet): { value, unit }, the unit `unit` unless one is typed; null when it doesn't read. */
export function parseLength(text, unit) {
  const t = String(text).trim().replace(/’/g, "'").replace(/”/g, '"').replace(/''/g, '"');
  if (!t) return null;
  const feet = FEET_INCHES.exec(t);
  if (feet && (feet[1] || feet[2])) {
    const inch = feet[2] ? fraction(feet[2]) : 0;
    return feet[1] ? { value: Number(feet[1]) + inch / 12, unit: "ft" } : { value: inch, unit: "in" };
  }
  const plain = NUMBER_UNIT.exec(t);
  if (!plain) return null;
  const typed = (plain[2] || "").toLowerCase();
  return { value: fraction(plain[1]), unit: typed ? ({ feet: "ft", foot: "ft", inch: "in", inches: "in", yard: "yd", yards: "yd" })[typed] || typed : unit };
}

/**
 * A plan length's true length (world units) up the slope typed for it (MeasureSlope): a ratio
 * ("1:12"), a grade ("8 %"), an angle ("4.5°") or a rise ("3'-6\"", "1.2 m"; a rise typed for a
 * whole run of `run` is shared along it). Flat when blank or unreadable.
 */
export function trueLength(text, plan, scale, run = plan) {
  const t = String(text || "").trim();
  const ratio = /^(\d+(?:\.\d+)?)\s*:\s*(\d+(?:\.\d+)?)$/.exec(t), grade = /^(-?\d+(?:\.\d+)?)\s*%$/.exec(t), angle = /^(-?\d+(?:\.\d+)?)\s*°$/.exec(t);
  const r = ratio ? Number(ratio[1]) / Number(ratio[2]) : grade ? Number(grade[1]) / 100 : angle ? Math.tan((Number(angle[1]) * Math.PI) / 180) : null;
  if (r !== null) return Number.isFinite(r) ? plan * Math.sqrt(1 + r * r) : plan;
  const rise = parseLength(t.replace(/^-/, ""), scale.worldUnit);
  if (!rise || !(run > 0)) return plan;
  return Math.hypot(plan, ((rise.value * inches(rise.unit)) / inches(scale.worldUnit)) * (plan / run));
}

/** A two-point length drawn as a dimension (style.dimension): its line stood off the measured
 *  points by style.dimOffset (points, negative: the other side); null otherwise. */
export function dimensionLine(m) {
  const style = m.style || {}, p = (m.geometry || {}).points || [];
  if (m.type !== "measureLength" || style.dimension !== true || p.length !== 2) return null;
  const l = dist(p[0], p[1]), off = Number(style.dimOffset) || 0;
  if (!l) return null;
  const n = [-(p[1][1] - p[0][1]) / l * off, (p[1][0] - p[0][0]) / l * off];
  return p.map(([x, y]) => [x + n[0], y + n[1]]);
}

/** Where a measure's value sits (PDF space): the middle of a run (of a dimension's line), the
 *  middle of a shape, an angle's corner, a radius's middle, above a count's first point; moved
 *  by style.labelOffset where it was dragged. Null without points. */
export function labelPoint(m) {
  const g = m.geometry || {}, points = dimensionLine(m) || g.points || [];
  if (!points.length) return null;
  let at;
  if (m.type === "measureAngle" && points.length > 1) at = points[1];
  else if (m.type === "measureCount") {
    const style = m.style || {}, r = Number(style.countSize) || Math.max(4, 2 * (Number(style.width) || 2));
    at = [points[0][0], points[0][1] + r + 8];
  }
  else if (m.type === "measureRadius" && points.length === 3) at = (circleOf(m) || { centre: points[0] }).centre;
  else if (["measureArea", "measurePerimeter", "measureVolume"].includes(m.type) && points.length > 2) at = middleOf(points);
  else at = halfway(points);
  const off = (m.style || {}).labelOffset;
  return Array.isArray(off) && off.length === 2 ? [at[0] + Number(off[0] || 0), at[1] + Number(off[1] || 0)] : at;
}

/** The point halfway along a run. */
function halfway(points) {
  let left = runLength(points) / 2;
  for (let i = 0; i < points.length - 1; i++) {
    const a = points[i], b = points[i + 1], l = dist(a, b);
    if (left <= l && l > 0) return [a[0] + ((b[0] - a[0]) * left) / l, a[1] + ((b[1] - a[1]) * left) / l];
    left -= l;
  }
  return points[0];
}

/** A closed shape's centroid (its points' mean when it has no area). */
function middleOf(points) {
  let a = 0, x = 0, y = 0;
  points.forEach(([x0, y0], i) => {
    const [x1, y1] = points[(i + 1) % points.length], c = x0 * y1 - x1 * y0;
    a += c; x += (x0 + x1) * c; y += (y0 + y1) * c;
  });
  if (Math.abs(a) < 1e-9) return [0, 1].map((k) => points.reduce((s, p) => s + p[k], 0) / points.length);
  return [x / (3 * a), y / (3 * a)];
}

/** Sums measures: one { kind, value, unit } per kind and unit, lengths first (what
 *  window.allelin.totals answers, MeasureTotals.ParseBatch reads). Angles aren't summed. */
export function totalsOf(measures) {
  const order = ["length", "perimeter", "area", "volume", "count", "radius"];
  const sums = new Map();
  for (const t of measures) {
    if (!t || !order.includes(t.kind)) continue;
    const key = t.kind + "\u0001" + t.unit;
    if (!sums.has(key)) sums.set(key, { kind: t.kind, value: 0, unit: t.unit });
    sums.get(key).value += t.value;
  }
  return [...sums.values()].sort((a, b) => order.indexOf(a.kind) - order.indexOf(b.kind));
}

/** The sheets of the same paper as sheet `page`, either way round, within a point; itself
 *  included, in order. `sizes`: [width, height] per sheet (unknown ones left out). */
export function sameSize(sizes, page) {
  const [w, h] = sizes[page] || [0, 0];
  const near = (a, b) => a > 0 && Math.abs(a - b) <= 1;
  return sizes.map((s, i) => (i === page || (s && ((near(s[0], w) && near(s[1], h)) || (near(s[0], h) && near(s[1], w)))) ? i : -1))
    .filter((i) => i >= 0);
}

const within = ([x, y], [rx, ry, rw, rh]) => x >= Math.min(rx, rx + rw) && x <= Math.max(rx, rx + rw) && y >= Math.min(ry, ry + rh) && y <= Math.max(ry, ry + rh);
const startOf = (m) => ((m.geometry || {}).points || [])[0];
const same = (a, b) => JSON.stringify(a) === JSON.stringify(b);
const SVG = "http://www.w3.org/2000/svg";

export function api(ctx) {
  const { model, post, state } = ctx;
  /** The scale sheets without their own measure in: the program's (ctx.defaultScale, which the
   *  typed lengths read too, once setDefaultScale gave it), else its usual one. */
  const defaultScale = () => ctx.defaultScale || DEFAULT_SCALE;
  let depth = { depth: 0, unit: "ft" };
  let sizes = { doc: null, list: [] };
  let picture = null;       // a picture being scaled: { id, page, points }
  let picked = null;        // the calibrate, region or picture tool's drag: { from, to, box, tool, clicked }

  /** The sheet's own scale, or null. */
  const sheetScale = (page) => readScale(((model.pages[page] || {}).scales || [])[0]);
  /** The scale region a point of a sheet lies in (the latest drawn first), or null. */
  const regionAt = (page, p) => (p && [...((model.pages[page] || {}).viewports || [])].reverse().find((v) => within(p, v.rect))) || null;
  /** The scale a markup measures in: its own, its sheet's, else the default. */
  const scaleOf = (m) => readScale(m.scale) || sheetScale(m.page) || defaultScale();

  /** A measure markup with its value written in: a region's scale when it starts in one, a new
   *  volume's default depth, its text in contents and measureText. Other markups as they are. */
  function measured(m) {
    if (!MEASURES.has(m.type)) return m;
    const region = regionAt(m.page, startOf(m));
    if (region) m.scale = { ...region.scale };
    if (m.type === "measureVolume" && m.depth === undefined && depth.depth > 0) Object.assign(m, { depth: depth.depth, depthUnit: depth.unit });
    const scale = scaleOf(m), value = measureOf(m, scale);
    m.contents = m.measureText = value ? value.text : "";
    // A run's segments and its true length up its slope (MeasureSlope reads them).
    if (value && value.segments) {
      m.slopeSegments = value.segments.map((s) => ({ plan: lengthText(s.plan, scale), length3d: lengthText(s.length3d, scale) }));
      m.length3dText = value.sloped ? lengthText(value.value, scale) : "";
    }
    return m;
  }
  ctx.measured = measured;
  // Every write of a markup goes through the model's put: a measure is written with its value.
  model.derive = measured;

  /** Writes again, as one step, the measures (of these sheets, or all) whose value moved. */
  function remeasure(reason, pages = null) {
    model.change(reason, () => {
      for (const m of model.markups) {
        if (!MEASURES.has(m.type) || (pages && !pages.has(m.page))) continue;
        const next = measured({ ...m });
        if (next.contents !== m.contents || next.measureText !== m.measureText || !same(next.scale, m.scale)) model.put(next, false);
      }
    });
  }

  /** The sheets' scales change through `write()`: with their measures measured again, one undo
   *  step (whose deltas carry the sheets); the program hears of the measures. */
  function sheetsChanged(reason, pages, write) {
    model.change(reason, () => {
      write();
      remeasure(reason, pages);
    });
    post({ type: "measure" });
  }

  function setScales(pages, scale, reason = "scale") {
    const list = pages.filter((i) => model.pages[i]);
    if (!scale || list.every((i) => same(sheetScale(i), scale))) return;
    sheetsChanged(reason, new Set(list), () => { for (const i of list) model.pages[i].scales = [{ ...scale }]; });
  }

  /** Each sheet's paper size, read once a document (or its new sheets) come; sameSizeSheets
   *  answers from what is read so far. */
  async function readSizes(doc) {
    sizes = { doc, list: [] };
    for (let i = 0; i < doc.numPages; i++) {
      const page = await doc.getPage(i + 1).catch(() => null);
      if (sizes.doc !== doc || !page) return;
      const v = page.getViewport({ scale: 1 });
      sizes.list[i] = [v.width, v.height];
    }
  }

  const sameSizeSheets = (page) => {
    const i = Number(page);
    return Number.isInteger(i) && i >= 0 && i < state.pageCount ? sameSize(sizes.list, i) : [];
  };

  ctx.events.on("open", (doc) => {
    // The kept measures are written again in this program's scales, as the document is read.
    model.load(model.markups.map((m) => measured({ ...m })), model.layers, model.columns, model.revisions);
    picture = picked = null;
    readSizes(doc);
  });

  // ---- the tools that pick points rather than draw a markup ---------------------------------

  const layer = document.createElementNS(SVG, "svg");
  layer.style.cssText = "position:absolute;overflow:visible;pointer-events:none;touch-action:none";
  ctx.paper.appendChild(layer);
  const guide = document.createElementNS(SVG, "path");
  guide.setAttribute("style", "fill:rgba(26,115,232,0.08);stroke:#1a73e8;stroke-width:1.5;stroke-dasharray:5 3");
  layer.appendChild(guide);

  function showGuide() {
    if (!picked || !state.viewport) { guide.setAttribute("d", ""); return; }
    const [a, b] = [picked.from, picked.to].map(ctx.toView);
    guide.setAttribute("d", picked.box ? `M${a[0]} ${a[1]}H${b[0]}V${b[1]}H${a[0]}Z` : `M${a[0]} ${a[1]}L${b[0]} ${b[1]}`);
  }

  ctx.events.on("shown", ({ viewport }) => {
    layer.style.left = ctx.canvas.offsetLeft + "px";
    layer.style.top = ctx.canvas.offsetTop + "px";
    layer.setAttribute("width", String(Math.floor(viewport.width)));
    layer.setAttribute("height", String(Math.floor(viewport.height)));
    if (sizes.doc !== state.doc) readSizes(state.doc);
    showGuide();
  });

  /** A tool worked by dragging (or clicking twice) from one point to another; `done(from, to)`. */
  const dragTool = (box, done) => ({
    down(p) {
      if (picked && picked.clicked && picked.tool === ctx.tool.name) { picked.to = p; return; }
      picked = { from: p, to: p, box, tool: ctx.tool.name };
      showGuide();
    },
    move(p) { if (picked) { picked.to = p; showGuide(); } },
    up(p) {
      if (!picked) return;
      picked.to = p;
      const { from, to } = picked;
      if (dist(from, to) * state.viewport.scale < 4 && !picked.clicked) { picked.clicked = true; return; }
      picked = null;
      showGuide();
      done(from, to);
    },
    cancel() { picked = null; showGuide(); },
  });

  // Calibrate: two points whose real distance the program then asks for.
  ctx.toolHandlers.set("calibrate", dragTool(false, (from, to) => {
    post({ type: "calibrate", page: state.pageIndex, points: [from, to], length: dist(from, to) });
  }));
  // A scale region: a box the program then asks the scale of.
  ctx.toolHandlers.set("viewport", dragTool(true, (from, to) => {
    const [x0, y0] = [Math.min(from[0], to[0]), Math.min(from[1], to[1])];
    post({ type: "viewport", page: state.pageIndex, rect: [x0, y0, Math.abs(to[0] - from[0]), Math.abs(to[1] - from[1])] });
    window.allelin.setTool("select");
  }));
  // A picture's two points: the program asks their real distance as it does for Calibrate, and
  // calibrateFrom then scales the picture.
  ctx.toolHandlers.set("pictureScale", dragTool(false, (from, to) => {
    if (!picture) return;
    picture.points = [from, to];
    post({ type: "calibrate", page: picture.page, points: [from, to], length: dist(from, to) });
    window.allelin.setTool("select");
  }));

  /** Scales the picture waiting for its distance so that its two points lie `length` `unit`
   *  apart in its sheet's scale, about the first. */
  function scalePicture(length, unit) {
    const { id, points } = picture;
    picture = null;
    const m = model.get(id);
    if (!m) return;
    const scale = sheetScale(m.page) || defaultScale();
    const wanted = (length * inches(unit)) / inches(scale.worldUnit) / perPoint(scale);
    const by = wanted / dist(points[0], points[1]);
    model.update(id, (c) => { c.geometry = scaleGeometry(c.geometry, by, by, points[0][0], points[0][1]); });
  }

  // ---- the selection's measure, the totals ----------------------------------------------------

  ctx.addSummary(() => {
    const list = model.selected();
    if (!list.length || !list.every((m) => MEASURES.has(m.type))) return {};
    if (list.length === 1) return { measure: list[0].measureText || "" };
    const values = list.map((m) => measureOf(m, scaleOf(m)));
    const [sum] = totalsOf(values);
    if (!sum || totalsOf(values).length > 1 || values.some((v) => !v)) return {};
    const scale = scaleOf(list[0]);
    const text = ["length", "perimeter", "radius"].includes(sum.kind) ? lengthText(sum.value, scale)
      : sum.kind === "count" ? String(sum.value) : `${sum.value.toFixed(2)} ${sum.unit}`;
    return { measure: text };
  });

  // The right-click over selected measures says how many values could be moved and how many have
  // been (MeasureLabels.ParseContext): Reset Label Position puts the moved ones back.
  const movable = (list) => list.filter((m) => MEASURES.has(m.type) && !m.locked);
  ctx.labelContext = (list) => {
    const own = movable(list);
    return own.length ? { movable: own.length, moved: own.filter((m) => Array.isArray((m.style || {}).labelOffset)).length } : null;
  };

  const rulerApi = ruler(ctx, { scale: () => sheetScale(state.pageIndex) || defaultScale(), text: lengthText, perPoint });
  const setDepth = (value, unit) => { depth = { depth: Math.max(0, Number(value) || 0), unit: String(unit || "ft") }; };

  return {
    /** Puts the selected measures' moved values back in their usual place, as one step. */
    resetLabelPosition: () => {
      const moved = movable(model.selected()).filter((m) => Array.isArray((m.style || {}).labelOffset));
      model.change("edit", () => moved.forEach((m) => model.update(m.id, (c) => { delete c.style.labelOffset; })));
    },
    /** Puts a scale on a sheet (its own, first of its scales); its measures measure again. */
    setScale: (page, scale) => setScales([Number(page)], readScale(scale)),
    /** The scale sheets without their own measure in (the program's default). */
    setDefaultScale: (scale) => {
      const next = readScale(scale), was = defaultScale();
      if (!next) return;
      ctx.defaultScale = next;
      if (same(next, was)) return;
      remeasure("scale");
      post({ type: "measure" });
    },
    /** The depth new volumes take: (depth, unit). */
    setDefaultDepth: setDepth,
    setVolumeDepth: setDepth,
    /** The sheets whose paper is this sheet's size either way round, itself included. */
    sameSizeSheets,
    /**
     * Calibrates from two points of a sheet `length` `unit` apart in reality, over the sheets of
     * `scope` ("sheet", "sameSize", "all"): the sheet's scale when it is in that unit, else the
     * default, gives the paper side and precision (as the Windows program's own path does). When
     * the points are a picture's (beginPictureScale), the picture is scaled instead.
     */
    calibrateFrom: (page, points, length, unit, scope) => {
      const i = Number(page), l = Number(length);
      if (!Array.isArray(points) || points.length < 2 || !(l > 0) || !model.pages[i]) return;
      if (picture && same(picture.points, points.slice(0, 2))) { scalePicture(l, String(unit)); return; }
      const current = sheetScale(i) || defaultScale();
      const basis = forUnit(String(unit), current.worldUnit === unit ? current : defaultScale());
      const scale = calibrate(dist(points[0], points[1]), l, String(unit), basis);
      const pages = scope === "all" ? model.pages.map((_, k) => k) : scope === "sameSize" ? sameSizeSheets(i) : [i];
      setScales(pages, scale, "calibrate");
    },
    /** Gives a region of a sheet ([x, y, width, height], PDF space) a scale of its own:
     *  measures that start inside it measure in it. */
    addViewport: (page, rect, scale) => {
      const sheet = model.pages[Number(page)], s = readScale(scale);
      if (!sheet || !s || !Array.isArray(rect) || rect.length !== 4 || !rect.every(Number.isFinite)) return;
      sheetsChanged("scale", new Set([Number(page)]), () => { sheet.viewports = [...(sheet.viewports || []), { rect: rect.map(Number), scale: s }]; });
    },
    /** Takes a sheet's regions off: its measures that started in one go back to its scale. */
    removeViewports: (page) => {
      const i = Number(page), sheet = model.pages[i];
      if (!sheet || !(sheet.viewports || []).length) return;
      const gone = sheet.viewports;
      model.change("scale", () => {
        delete sheet.viewports;
        for (const m of model.onPage(i)) {
          if (MEASURES.has(m.type) && gone.some((v) => within(startOf(m) || [NaN, NaN], v.rect) && same(readScale(m.scale), v.scale))) {
            const { scale, ...rest } = m;
            model.put(rest, false);
          }
        }
      });
      post({ type: "measure" });
    },
    /** Starts giving a placed picture (the one given, else the one selected) a scale: two points
     *  picked on it, then their real distance (the program's calibrate prompt). */
    beginPictureScale: (id) => {
      const m = model.get(id ?? model.selection[0]);
      if (!m || m.locked || !(m.type === "placed" || (m.type === "snapshot" && !m.signature))) return false;
      if (m.page !== state.pageIndex) ctx.goTo(m.page);
      picture = { id: m.id, page: m.page, points: null };
      window.allelin.setTool("pictureScale");
      return true;
    },
    /** Waits until the measures' values are written in the sheets' current scales (one step
     *  when any had to change), so that what is exported is what the list shows. */
    ensureLabels: async () => { if (state.doc) remeasure("measure"); },
    /** The sums of the measures among these markups (ids, or "file|id" keys of the open file):
     *  [{ kind, value, unit }]. */
    totals: (ids) => totalsOf([].concat(ids || []).map((id) => model.get(String(id).split("|").pop()))
      .filter(Boolean).map((m) => measureOf(m, scaleOf(m)))),
    ruler: rulerApi,
  };
}
