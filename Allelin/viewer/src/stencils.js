// Stencils (Stencils.cs): symbols drawn to their real size, which the sheet's scale turns into
// points. The picker (stencils.showPicker) lists the page's library, the program's own (My
// Stencils and imported packs: stencils.setMine) and the recent ones (stencils.setRecent); the
// stencil tool places the chosen one where it is clicked, R turning it 90° (Shift+R 15°), F
// flipping it, [ and ] stepping through its category. A stencil can be drawn as if by hand
// (stencils.setHand for new ones, stencils.setPlacedHand for placed ones), made from the selection
// (stencils.fromSelection) and read from a pack (stencils.readPack). The program hears "stencil"
// (the choice), "stencilNote" (a note for its status band) and "stencilPack" (export or import).
//
// A stencil entry is { type: "stencil", name, set?, style?, preset: { art, size } }: `art` is SVG
// path data (M L H V C Q A Z) in millimetres, y down, in the box `size` [width, height]. A placed
// stencil is a markup of type "stencil" with geometry { paths: [[[x, y], …], …] } (open polylines in
// PDF space, drawn with its style's stroke and width), `stencil` { key, name, art, size, hand } and
// `stencilText`, its real size as read on the sheet.

import { overSheet } from "./guides.js";

/** The set a saved selection is filed under, as Stencils.MySet. */
export const MY_SET = "My Stencils";
/** How many recent stencils the picker keeps, as Stencils.RecentCount. */
export const RECENT = 8;
export const NOT_A_PACK = "That file isn't a stencil pack.";
export const NO_LINES = "That selection has no lines or shapes to make a stencil from.";

const item = (category, name, size, art) => ({ type: "stencil", name, category, preset: { art, size } });
const ring = (cx, cy, rx, ry = rx) => `M${cx - rx} ${cy} A${rx} ${ry} 0 1 1 ${cx + rx} ${cy} A${rx} ${ry} 0 1 1 ${cx - rx} ${cy}`;
const box = (x0, y0, x1, y1) => `M${x0} ${y0} H${x1} V${y1} H${x0} Z`;

/** The stencils the page ships, by category, to their real sizes. */
export const LIBRARY = [
  item("Doors & Windows", "Single Door", [900, 900], `${box(0, 0, 40, 900)} M0 0 A900 900 0 0 1 900 900`),
  item("Doors & Windows", "Double Door", [1800, 900],
    `${box(0, 0, 40, 900)} M0 0 A900 900 0 0 1 900 900 ${box(1760, 0, 1800, 900)} M1800 0 A900 900 0 0 0 900 900`),
  item("Doors & Windows", "Sliding Door", [1800, 120], `${box(0, 0, 1000, 50)} ${box(800, 70, 1800, 120)}`),
  item("Doors & Windows", "Window", [1200, 150], `${box(0, 0, 1200, 150)} M0 60 H1200 M0 90 H1200`),
  item("Furniture", "Double Bed", [1400, 2000], `${box(0, 0, 1400, 2000)} ${box(100, 80, 650, 400)} ${box(750, 80, 1300, 400)} M0 550 H1400`),
  item("Furniture", "Single Bed", [900, 2000], `${box(0, 0, 900, 2000)} ${box(150, 80, 750, 400)} M0 550 H900`),
  item("Furniture", "Sofa", [2000, 900], `${box(0, 0, 2000, 900)} M200 220 H1800 M200 220 V900 M1800 220 V900 M1000 220 V900`),
  item("Furniture", "Armchair", [850, 850], `${box(0, 0, 850, 850)} M150 200 H700 M150 200 V850 M700 200 V850`),
  item("Furniture", "Dining Table, 6 Seats", [1800, 1700], [box(0, 400, 1800, 1300),
    ...[75, 675, 1275].flatMap((x) => [box(x, 0, x + 450, 350), box(x, 1350, x + 450, 1700)])].join(" ")),
  item("Furniture", "Round Table, 4 Seats", [1800, 1800], [ring(900, 900, 600), box(675, 0, 1125, 250),
    box(675, 1550, 1125, 1800), box(0, 675, 250, 1125), box(1550, 675, 1800, 1125)].join(" ")),
  item("Furniture", "Desk and Chair", [1600, 1300], `${box(0, 0, 1600, 800)} ${box(575, 850, 1025, 1300)}`),
  item("Furniture", "Chair", [450, 500], `${box(0, 0, 450, 500)} M0 80 H450`),
  item("Bathroom", "WC", [400, 700], `${box(0, 0, 400, 200)} ${ring(200, 450, 180, 250)}`),
  item("Bathroom", "Basin", [600, 450], `${box(0, 0, 600, 450)} ${ring(300, 225, 200, 150)}`),
  item("Bathroom", "Bath", [1700, 750], `${box(0, 0, 1700, 750)} M175 75 H1525 A100 100 0 0 1 1625 175 V575 ` +
    `A100 100 0 0 1 1525 675 H175 A100 100 0 0 1 75 575 V175 A100 100 0 0 1 175 75 Z ${ring(1475, 375, 25)}`),
  item("Bathroom", "Shower", [900, 900], `${box(0, 0, 900, 900)} M0 0 L900 900 M900 0 L0 900 ${ring(450, 450, 30)}`),
  item("Kitchen", "Sink", [1000, 600], `${box(0, 0, 1000, 600)} ${box(60, 60, 470, 540)} ${box(530, 60, 940, 540)}`),
  item("Kitchen", "Fridge", [600, 650], `${box(0, 0, 600, 650)} M0 80 H600`),
  item("Kitchen", "Hob", [600, 600], [box(0, 0, 600, 600), ring(160, 160, 100), ring(440, 160, 80), ring(160, 440, 80), ring(440, 440, 100)].join(" ")),
  item("Landscape", "Tree", [5000, 5000], `${ring(2500, 2500, 2500)} ${ring(2500, 2500, 150)} M2500 2350 V800 M2650 2500 H4200 M2500 2650 V4200 M2350 2500 H800`),
  item("Landscape", "Shrub", [1500, 1500], "M1350 750 " + ["1174 1174", "750 1350", "326 1174", "150 750", "326 326", "750 150", "1174 326", "1350 750"]
    .map((p) => `A280 280 0 0 1 ${p}`).join(" ") + " Z"),
  item("People & Vehicles", "Person", [600, 300], `${ring(300, 150, 300, 125)} ${ring(300, 150, 100)}`),
  item("People & Vehicles", "Car", [4800, 1800], "M300 0 H4500 A300 300 0 0 1 4800 300 V1500 A300 300 0 0 1 4500 1800 H300 " +
    "A300 300 0 0 1 0 1500 V300 A300 300 0 0 1 300 0 Z M1300 150 L1700 350 V1450 L1300 1650 M3600 200 L3300 350 V1450 L3600 1600 M1700 350 H3300 M1700 1450 H3300"),
].map((e) => ({ ...e, key: "lib:" + e.name }));

/** The points of an elliptical arc from (x1, y1) to (x2, y2), as SVG draws it, after the first. */
function arc(x1, y1, rx, ry, turn, large, sweep, x2, y2) {
  rx = Math.abs(rx); ry = Math.abs(ry);
  if (!rx || !ry) return [[x2, y2]];
  const c = Math.cos((turn * Math.PI) / 180), s = Math.sin((turn * Math.PI) / 180);
  const dx = (x1 - x2) / 2, dy = (y1 - y2) / 2, xp = c * dx + s * dy, yp = -s * dx + c * dy;
  const over = (xp * xp) / (rx * rx) + (yp * yp) / (ry * ry);
  if (over > 1) { rx *= Math.sqrt(over); ry *= Math.sqrt(over); }
  const den = rx * rx * yp * yp + ry * ry * xp * xp;
  let k = Math.sqrt(Math.max(0, (rx * rx * ry * ry - den) / den));
  if (!!large === !!sweep) k = -k;
  const cxp = (k * rx * yp) / ry, cyp = (-k * ry * xp) / rx;
  const cx = c * cxp - s * cyp + (x1 + x2) / 2, cy = s * cxp + c * cyp + (y1 + y2) / 2;
  const angle = (ux, uy, vx, vy) => Math.atan2(ux * vy - uy * vx, ux * vx + uy * vy);
  const t1 = angle(1, 0, (xp - cxp) / rx, (yp - cyp) / ry);
  let dt = angle((xp - cxp) / rx, (yp - cyp) / ry, (-xp - cxp) / rx, (-yp - cyp) / ry);
  if (!sweep && dt > 0) dt -= 2 * Math.PI;
  else if (sweep && dt < 0) dt += 2 * Math.PI;
  const n = Math.max(2, Math.ceil(Math.abs(dt) / (Math.PI / 18)));
  return Array.from({ length: n }, (_, i) => {
    const t = t1 + (dt * (i + 1)) / n, u = rx * Math.cos(t), v = ry * Math.sin(t);
    return i === n - 1 ? [x2, y2] : [cx + u * c - v * s, cy + u * s + v * c];
  });
}

/** SVG path data as polylines [[x, y], …], curves and arcs made into short straight pieces. */
export function flatten(art) {
  const tokens = String(art).match(/[MLHVCQAZ]|-?(?:\d+\.?\d*|\.\d+)(?:e[-+]?\d+)?/gi) || [];
  const out = [];
  let line = null, x = 0, y = 0, sx = 0, sy = 0, cmd = "", i = 0;
  const num = () => Number(tokens[i++]);
  const to = (points) => {
    if (!line) out.push(line = [[x, y]]);
    for (const p of points) if (p.every(Number.isFinite)) line.push(p);
    [x, y] = line[line.length - 1];
  };
  while (i < tokens.length) {
    if (/^[a-z]$/i.test(tokens[i])) cmd = tokens[i++];
    else if (!cmd) { i++; continue; }
    const rel = cmd === cmd.toLowerCase(), C = cmd.toUpperCase(), ox = rel ? x : 0, oy = rel ? y : 0;
    if (C === "Z") {
      if (line) to([[sx, sy]]);
      line = null;
      cmd = "";
    } else if (C === "M") {
      x = sx = ox + num(); y = sy = oy + num();
      out.push(line = [[x, y]]);
      cmd = rel ? "l" : "L";
    } else if (C === "L") to([[ox + num(), oy + num()]]);
    else if (C === "H") to([[ox + num(), y]]);
    else if (C === "V") to([[x, oy + num()]]);
    else if (C === "C" || C === "Q") {
      const p = Array.from({ length: C === "C" ? 3 : 2 }, () => [ox + num(), oy + num()]), a = [x, y];
      to(Array.from({ length: 12 }, (_, j) => {
        const t = (j + 1) / 12, u = 1 - t;
        const w = C === "C" ? [u * u * u, 3 * u * u * t, 3 * u * t * t, t * t * t] : [u * u, 2 * u * t, t * t];
        return [0, 1].map((k) => [a, ...p].reduce((sum, q, m) => sum + w[m] * q[k], 0));
      }));
    } else if (C === "A") {
      const [rx, ry, turn, large, sweep] = [num(), num(), num(), num(), num()];
      to(arc(x, y, rx, ry, turn, large, sweep, ox + num(), oy + num()));
    } else i++;
  }
  return out.filter((l) => l.length > 1);
}

/** A stencil's lines broken into pieces no longer than a sixteenth of its size, and the small
 *  even wobble of each point that draws it as if by hand (the same for the same art). */
export function shapes({ art, size }) {
  const step = Math.max(size[0], size[1]) / 16, amp = Math.max(size[0], size[1]) * 0.008;
  const lines = flatten(art).map((l) => l.flatMap((p, i) => {
    if (i === 0) return [p];
    const q = l[i - 1], n = Math.ceil(Math.hypot(p[0] - q[0], p[1] - q[1]) / step) || 1;
    return Array.from({ length: n }, (_, j) => [q[0] + ((p[0] - q[0]) * (j + 1)) / n, q[1] + ((p[1] - q[1]) * (j + 1)) / n]);
  }));
  let seed = 2166136261;
  for (const ch of String(art)) seed = Math.imul(seed ^ ch.charCodeAt(0), 16777619) >>> 0;
  const random = () => ((seed = Math.imul(seed ^ (seed >>> 15), 2246822519) >>> 0) / 4294967296) * 2 * Math.PI;
  const wave = (Math.PI * 2) / (step * 5);
  const wobble = lines.map((l) => {
    const [a, b] = [random(), random()];
    let run = 0;
    return l.map((p, i) => {
      if (i) run += Math.hypot(p[0] - l[i - 1][0], p[1] - l[i - 1][1]);
      return [amp * Math.sin(run * wave + a), amp * Math.sin(run * wave * 1.3 + b)];
    });
  });
  return { lines, wobble };
}

const INCHES = { in: 1, ft: 12, yd: 36, m: 1000 / 25.4, cm: 10 / 25.4, mm: 1 / 25.4, pt: 1 / 72 };
const inches = (unit) => INCHES[unit] ?? 1;
/** The scale a sheet without one is read at: the program's default, 1/4" = 1'-0". */
export const DEFAULT_SCALE = { name: "1/4\" = 1'-0\"", paper: 0.25, paperUnit: "in", world: 1, worldUnit: "ft" };

/** A sheet's scale: the first it holds, else the default. */
export function sheetScale(sheet) {
  const s = sheet && Array.isArray(sheet.scales) ? sheet.scales[0] : null;
  return s && s.paper > 0 && s.world > 0 ? s : DEFAULT_SCALE;
}

/** How many points on the sheet a real millimetre takes at a scale. */
export const ptPerMm = (scale) => (((1 / 25.4) / inches(scale.worldUnit)) * (scale.paper / scale.world)) * inches(scale.paperUnit) * 72;

/** A real size [width, height] in millimetres as the sheet's scale reads it: "2.95 × 2.95 ft". */
export function realSize([w, h], scale) {
  const unit = scale.worldUnit || "mm", per = 25.4 * inches(unit);
  const text = (mm) => { const v = mm / per; return String(+v.toFixed(v >= 100 ? 0 : v >= 10 ? 1 : 2)); };
  return `${text(w)} × ${text(h)} ${unit}`;
}

/** The stencil's lines on the sheet: centred on `at`, turned `turn` degrees clockwise, flipped
 *  left to right when asked, `k` points to the millimetre, by hand or not. */
export function placed(preset, at, { turn = 0, flip = false, hand = false, k }) {
  const [w, h] = preset.size, { lines, wobble } = shapes(preset);
  const c = Math.cos((-turn * Math.PI) / 180), s = Math.sin((-turn * Math.PI) / 180);
  return lines.map((l, i) => l.map((p, j) => {
    const ax = p[0] + (hand ? wobble[i][j][0] : 0), ay = p[1] + (hand ? wobble[i][j][1] : 0);
    const u = (ax - w / 2) * (flip ? -1 : 1), v = h / 2 - ay;
    return [at[0] + k * (u * c - v * s), at[1] + k * (u * s + v * c)];
  }));
}

/** The affine map that best takes points `src` to `dst` (least squares); where the points lie on
 *  one line, the best turn, scale and shift. */
export function fit(src, dst) {
  const m = [[0, 0, 0], [0, 0, 0], [0, 0, 0]], bx = [0, 0, 0], by = [0, 0, 0];
  src.forEach(([x, y], i) => {
    const v = [x, y, 1];
    for (let r = 0; r < 3; r++) {
      for (let col = 0; col < 3; col++) m[r][col] += v[r] * v[col];
      bx[r] += v[r] * dst[i][0];
      by[r] += v[r] * dst[i][1];
    }
  });
  const det = (a) => a[0][0] * (a[1][1] * a[2][2] - a[1][2] * a[2][1]) - a[0][1] * (a[1][0] * a[2][2] - a[1][2] * a[2][0])
    + a[0][2] * (a[1][0] * a[2][1] - a[1][1] * a[2][0]);
  const d = det(m);
  if (Math.abs(d) > 1e-10 * Math.abs(m[0][0] * m[1][1] * m[2][2])) {
    const solve = (b) => [0, 1, 2].map((k) => det(m.map((row, r) => row.map((v, col) => (col === k ? b[r] : v)))) / d);
    const [a, b, c] = solve(bx), [e, f, g] = solve(by);
    return ([x, y]) => [a * x + b * y + c, e * x + f * y + g];
  }
  const mean = (list, k) => list.reduce((sum, p) => sum + p[k], 0) / list.length;
  const [sx, sy, tx, ty] = [mean(src, 0), mean(src, 1), mean(dst, 0), mean(dst, 1)];
  let dot = 0, cross = 0, norm = 0;
  src.forEach(([x, y], i) => {
    const [u, v, p, q] = [x - sx, y - sy, dst[i][0] - tx, dst[i][1] - ty];
    dot += u * p + v * q; cross += u * q - v * p; norm += u * u + v * v;
  });
  const a = dot / (norm || 1), b = cross / (norm || 1);
  return ([x, y]) => [tx + a * (x - sx) - b * (y - sy), ty + b * (x - sx) + a * (y - sy)];
}

/** A placed stencil's lines drawn by hand (or not) where it now stands, however it was moved,
 *  turned or sized since; null when its lines no longer match its art. */
export function handed(markup, on) {
  const st = markup.stencil, { lines, wobble } = shapes(st);
  const now = (markup.geometry.paths || []).flat(), src = [];
  lines.forEach((l, i) => l.forEach((p, j) => src.push(st.hand ? [p[0] + wobble[i][j][0], p[1] + wobble[i][j][1]] : p)));
  if (now.length !== src.length) return null;
  const map = fit(src, now);
  return lines.map((l, i) => l.map((p, j) => map(on ? [p[0] + wobble[i][j][0], p[1] + wobble[i][j][1]] : p)));
}

const CLOSED = new Set(["polygon", "cloud", "revcloud", "measureArea", "measurePerimeter", "measureVolume"]);

/** A markup's lines in PDF space: its drawn points, a rectangle's or ellipse's outline, a placed
 *  stencil's lines; none for text and pictures. */
export function outlines(m) {
  const g = m.geometry || {};
  if (Array.isArray(g.paths)) return g.paths;
  if (Array.isArray(g.points) && g.points.length) {
    const list = Array.isArray(g.points[0][0]) ? g.points : [g.points];
    return list.filter((l) => l.length > 1).map((l) => (CLOSED.has(m.type) ? [...l, l[0]] : l));
  }
  if (Array.isArray(g.rect) && (m.type === "rect" || m.type === "ellipse")) {
    const [x0, y0, x1, y1] = g.rect;
    if (m.type === "rect") return [[[x0, y0], [x1, y0], [x1, y1], [x0, y1], [x0, y0]]];
    const [cx, cy, rx, ry] = [(x0 + x1) / 2, (y0 + y1) / 2, (x1 - x0) / 2, (y1 - y0) / 2];
    return [Array.from({ length: 49 }, (_, i) => [cx + rx * Math.cos((i * Math.PI) / 24), cy + ry * Math.sin((i * Math.PI) / 24)])];
  }
  return [];
}

/** A stencil's art and real size from markups on one sheet, `k` points to the millimetre; null
 *  when they hold no lines. */
export function artFrom(markups, k) {
  const lines = markups.flatMap(outlines).filter((l) => l.length > 1);
  if (!lines.length) return null;
  const all = lines.flat(), xs = all.map((p) => p[0]), ys = all.map((p) => p[1]);
  const [x0, x1, y0, y1] = [Math.min(...xs), Math.max(...xs), Math.min(...ys), Math.max(...ys)];
  const r = (v) => Math.round(v * 10) / 10;
  const art = lines.map((l) => "M" + l.map(([x, y]) => `${r((x - x0) / k)} ${r((y1 - y) / k)}`).join(" L")).join(" ");
  return { art, size: [Math.max(1, r((x1 - x0) / k)), Math.max(1, r((y1 - y0) / k))] };
}

/** Whether an entry is a stencil the page can draw. */
export const isStencil = (e) => !!(e && e.type === "stencil" && e.preset && typeof e.preset.art === "string"
  && Array.isArray(e.preset.size) && e.preset.size.every((n) => n > 0) && flatten(e.preset.art).length);

/** A pack's text as a Tool Chest file holding its stencils, under its name. */
export const packText = (name, entries) => JSON.stringify({ format: "allelin-tools", version: 1, name, tools: entries }, null, 2);

/** A pack file read: its name and its stencils, or why it is no pack. */
export function readPack(text) {
  let root;
  try { root = JSON.parse(String(text)); } catch { return { name: "", entries: [], error: NOT_A_PACK }; }
  const tools = Array.isArray(root) ? root : root && root.format === "allelin-tools" && Array.isArray(root.tools) ? root.tools : [];
  const name = root && typeof root.name === "string" && root.name.trim() ? root.name.trim() : "Stencil Pack";
  const entries = tools.filter(isStencil);
  return entries.length ? { name, entries } : { name, entries, error: NOT_A_PACK };
}

/** The recent keys with this one first, each once, at most RECENT. */
export const remember = (recent, key) => [key, ...recent.filter((k) => k !== key)].slice(0, RECENT);

const CSS = `
.stencil-picker { position: fixed; width: 440px; display: flex; flex-direction: column; background: #fff; border-radius: 8px; box-shadow: 0 2px 8px rgba(0, 0, 0, 0.5); font: 13px sans-serif; z-index: 10; }
.stencil-picker[hidden] { display: none; }
.stencil-picker header, .stencil-picker footer { display: flex; gap: 8px; align-items: center; padding: 8px 10px; }
.stencil-picker h2 { margin: 0; font-size: 14px; flex: 1; }
.stencil-picker .lists { display: flex; min-height: 0; flex: 1; border-block: 1px solid #ddd; }
.stencil-picker nav { display: flex; flex-direction: column; width: 140px; overflow: auto; padding: 4px; }
.stencil-picker nav button { text-align: left; border: 0; background: none; padding: 4px 6px; border-radius: 4px; }
.stencil-picker nav button.on { background: #e3f2fd; }
.stencil-picker .grid { flex: 1; display: grid; grid-template-columns: repeat(auto-fill, minmax(80px, 1fr)); gap: 4px; overflow: auto; padding: 4px; align-content: start; }
.stencil-picker .grid button { display: flex; flex-direction: column; align-items: center; gap: 2px; border: 1px solid transparent; background: none; padding: 4px; border-radius: 4px; font-size: 11px; }
.stencil-picker .grid button:hover, .stencil-picker .grid button.on { border-color: #90caf9; background: #f5fbff; }
.stencil-picker footer label { flex: 1; }
`;

export function api(ctx) {
  const { model, state } = ctx;
  const ghost = overSheet(ctx, "stencil-ghost");
  let mine = [], recent = [], hand = false, chosen = null, turn = 0, flip = false;
  let pressed = false, pointer = null, picker = null, category = null, filter = "", seen = null;
  const thumbs = new Map();

  const every = () => [...LIBRARY, ...mine];
  const taken = () => !!ctx.tool && ctx.tool.name === "stencil";
  const find = (key) => every().find((e) => e.key === key) || null;
  const note = (text) => ctx.post({ type: "stencilNote", text });

  /** A stencil's picture for the program's button and the picker: its lines on 48 px. */
  function thumb(entry) {
    if (thumbs.has(entry.key)) return thumbs.get(entry.key);
    const canvas = document.createElement("canvas"), g = canvas.getContext("2d");
    canvas.width = canvas.height = 48;
    const [w, h] = entry.preset.size, k = 40 / Math.max(w, h);
    g.translate(24 - (w * k) / 2, 24 - (h * k) / 2);
    g.strokeStyle = "#222";
    g.lineWidth = 1.25;
    for (const l of flatten(entry.preset.art)) {
      g.beginPath();
      l.forEach(([x, y], i) => (i ? g.lineTo(x * k, y * k) : g.moveTo(x * k, y * k)));
      g.stroke();
    }
    const url = canvas.toDataURL("image/png");
    thumbs.set(entry.key, url);
    return url;
  }

  /** Makes a stencil the one to place and tells the program. */
  function choose(entry) {
    chosen = entry;
    recent = remember(recent, entry.key);
    ctx.post({ type: "stencil", key: entry.key, name: entry.name, category: entry.category, thumb: thumb(entry), recent, hand });
    paintGhost();
  }

  const scaleHere = () => sheetScale(model.pages[state.pageIndex]);
  const lines = (at) => placed(chosen.preset, at, { turn, flip, hand, k: ptPerMm(scaleHere()) });

  function paintGhost() {
    ghost.fit();
    if (!taken() || !chosen || !pointer || !state.viewport) return;
    const points = lines(pointer).map((l) => l.map((p) => ctx.toView(p)).join(" "));
    const g = ghost.svg.appendChild(ghost.el("g", { stroke: "#1565C0", "stroke-opacity": 0.7, "stroke-dasharray": "4 3", fill: "none" }));
    for (const p of points) g.appendChild(ghost.el("polyline", { points: p }));
  }

  /** The stencil to place: one the tool was put up with (from the Tool Chest), else the one
   *  chosen last, else the most recent; null when there is none yet. */
  function current() {
    const options = ctx.tool && ctx.tool.options, p = options && options.preset;
    if (options !== seen) {
      seen = options;
      if (p && isStencil({ type: "stencil", preset: p }))
        choose(every().find((e) => e.preset.art === p.art) || { type: "stencil", name: "Stencil", category: MY_SET, preset: p, key: "mine:Stencil" });
    }
    if (!chosen) {
      const last = recent.map(find).find(Boolean);
      if (last) choose(last);
    }
    return chosen;
  }

  function place(at) {
    const page = state.pageIndex, scale = scaleHere();
    const style = { ...ctx.toolLook("stencil"), ...(chosen.style || {}) };
    const { art, size } = chosen.preset;
    model.put(model.make("stencil", page, { paths: lines(at) }, style, {
      subject: chosen.name,
      stencil: { key: chosen.key, name: chosen.name, art, size, hand },
      stencilText: realSize(size, scale),
    }));
  }

  ctx.events.on("shown", paintGhost);
  ctx.paper.addEventListener("pointermove", (e) => {
    pointer = taken() && current() && state.viewport ? ctx.toPdf(e) : null;
    if (pointer || ghost.svg.firstChild) paintGhost();
  });
  ctx.paper.addEventListener("pointerleave", () => { pointer = null; paintGhost(); });

  // While the tool is up, R turns the stencil, F flips it, [ and ] step through its category:
  // taken before the page's other keys see them.
  window.addEventListener("keydown", (e) => {
    if (!taken() || !current() || e.ctrlKey || e.altKey || e.metaKey || (e.target && e.target.closest && e.target.closest("input"))) return;
    const key = e.key.toLowerCase();
    if (key === "r") {
      turn = (turn + (e.shiftKey ? 15 : 90)) % 360;
      note(`${chosen.name} turned to ${turn}°.`);
    } else if (key === "f") {
      flip = !flip;
      note(flip ? `${chosen.name} flipped.` : `${chosen.name} as drawn.`);
    } else if (key === "[" || key === "]") {
      const list = every().filter((s) => s.category === chosen.category);
      const at = list.findIndex((s) => s.key === chosen.key);
      choose(list[(at + (key === "]" ? 1 : -1) + list.length) % list.length]);
    } else return;
    e.preventDefault();
    e.stopPropagation();
    paintGhost();
  }, true);

  ctx.toolHandlers.set("stencil", {
    down() { pressed = !!current(); },
    move(pt) { pointer = pt; paintGhost(); },
    up(pt) {
      if (!pressed) { showPicker(); note("Choose a stencil first."); return; }
      pressed = false;
      if (state.page) place(pt);
    },
    cancel() { pressed = false; },
  });

  const element = (tag, props = {}, ...children) => {
    const el = Object.assign(document.createElement(tag), props);
    el.append(...children);
    return el;
  };

  /** The categories the picker lists: the recent ones, the library's, then each set of the program's. */
  const categories = () => [...(recent.some(find) ? ["Recent"] : []), ...new Set(every().map((e) => e.category))];

  function render() {
    const { nav, grid, handBox, exportButton } = picker;
    if (!categories().includes(category)) category = chosen ? chosen.category : categories()[0];
    nav.replaceChildren(...categories().map((c) => element("button", {
      textContent: c, className: c === category && !filter ? "on" : "", onclick: () => { category = c; filter = ""; picker.search.value = ""; render(); },
    })));
    const needle = filter.trim().toLowerCase();
    const shown = needle ? every().filter((e) => e.name.toLowerCase().includes(needle))
      : category === "Recent" ? recent.map(find).filter(Boolean) : every().filter((e) => e.category === category);
    grid.replaceChildren(...shown.map((e) => {
      const button = element("button", { title: `${e.name} (${e.preset.size[0]} × ${e.preset.size[1]} mm)`, className: chosen && chosen.key === e.key ? "on" : "",
        onclick: () => { choose(e); hidePicker(); } }, element("img", { src: thumb(e), width: 48, height: 48, alt: "" }), e.name);
      button.dataset.key = e.key;
      return button;
    }));
    handBox.checked = hand;
    exportButton.disabled = !mine.some((e) => e.category === category);
  }

  function hidePicker() {
    if (picker) picker.box.hidden = true;
  }

  /** The picker over the sheet, built once. */
  function showPicker() {
    if (!picker) {
      document.head.appendChild(element("style", { textContent: CSS }));
      const search = element("input", { type: "search", placeholder: "Filter", oninput: () => { filter = search.value; render(); } });
      const handBox = element("input", { type: "checkbox", onchange: () => {
        hand = handBox.checked;
        if (chosen) choose(chosen);
      } });
      const exportButton = element("button", { textContent: "Export Pack…", onclick: () => {
        const entries = mine.filter((e) => e.category === category).map(({ key, category: c, ...entry }) => entry);
        ctx.post({ type: "stencilPack", action: "export", name: category, file: `${category}.allelin-tools.json`, count: entries.length, text: packText(category, entries) });
      } });
      const nav = element("nav"), grid = element("div", { className: "grid" });
      const box = element("div", { className: "stencil-picker" },
        element("header", {}, element("h2", { textContent: "Stencils" }), search, element("button", { textContent: "×", title: "Close", onclick: hidePicker })),
        element("div", { className: "lists" }, nav, grid),
        element("footer", {}, element("label", {}, handBox, " Hand-drawn"),
          element("button", { textContent: "Import Pack…", onclick: () => ctx.post({ type: "stencilPack", action: "import" }) }), exportButton));
      box.setAttribute("role", "dialog");
      box.addEventListener("keydown", (e) => { if (e.key === "Escape") hidePicker(); e.stopPropagation(); });
      box.addEventListener("pointerdown", (e) => e.stopPropagation());
      document.body.appendChild(box);
      picker = { box, nav, grid, search, handBox, exportButton };
    }
    const view = ctx.view.getBoundingClientRect();
    Object.assign(picker.box.style, { left: view.left + 16 + "px", top: view.top + 16 + "px", maxHeight: view.height - 32 + "px" });
    picker.box.hidden = false;
    render();
    picker.search.focus();
  }

  return {
    stencils: {
      showPicker,
      /** The recent stencils' keys the program kept. */
      setRecent(keys) {
        recent = (keys || []).filter((k) => typeof k === "string" && k).slice(0, RECENT);
        if (picker && !picker.box.hidden) render();
      },
      /** Whether stencils placed from now on are drawn as if by hand. */
      setHand(on) {
        hand = !!on;
        if (picker) render();
        paintGhost();
      },
      /** The program's own stencils: My Stencils and the packs imported, each under its set. */
      setMine(entries) {
        mine = (entries || []).filter(isStencil).map((e) => {
          const set = String(e.set || MY_SET);
          return { ...e, category: set, key: `mine:${set}/${e.name}` };
        });
        thumbs.clear();
        if (chosen && chosen.key.startsWith("mine:")) chosen = find(chosen.key) || chosen;
        if (picker && !picker.box.hidden) render();
      },
      /** Draws the placed stencils among `ids` by hand (or as drawn), where they stand, as one step. */
      setPlacedHand(on, ids) {
        const list = (ids || []).map((id) => model.get(id)).filter((m) => m && m.type === "stencil" && m.stencil && !m.locked);
        model.change("edit", () => {
          for (const m of list) {
            const paths = handed(m, !!on);
            if (paths) model.update(m.id, (s) => { s.geometry = { ...s.geometry, paths }; s.stencil.hand = !!on; });
          }
        });
      },
      /** The selection as a stencil entry named `name` (JSON text), its real size from the sheet's
       *  scale, or { error }. */
      fromSelection(name) {
        const selected = model.selected();
        if (!selected.length) return JSON.stringify({ error: NO_LINES });
        const page = selected[0].page;
        const made = artFrom(selected.filter((m) => m.page === page), ptPerMm(sheetScale(model.pages[page])));
        if (!made) return JSON.stringify({ error: NO_LINES });
        const drawn = selected.find((m) => m.style && m.style.stroke);
        return JSON.stringify({ type: "stencil", name: String(name || "").trim() || "Stencil", preset: made,
          ...(drawn ? { style: { stroke: drawn.style.stroke, width: drawn.style.width ?? 1 } } : {}) });
      },
      /** A pack file's text read: { name, entries } or { error } (JSON text). */
      readPack: (text) => JSON.stringify(readPack(text)),
    },
  };
}
