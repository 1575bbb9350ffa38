// A markup's geometry, in the sheet's PDF space (see marks.js): its points, its bounds, and the
// same markup with every point moved by a function (moving, resizing, rotating, flipping).

const isPair = (a) => Array.isArray(a) && a.length === 2 && a.every((n) => typeof n === "number");
const isRect = (a) => Array.isArray(a) && a.length === 4 && a.every((n) => typeof n === "number");

/** Every [x, y] of a geometry (a rect gives its two corners), the `bulges` left out. */
export function points(geometry) {
  const out = [];
  const walk = (node, key) => {
    if (key === "bulges" || node == null) return;
    if (isPair(node)) out.push(node);
    else if (key === "rect" && isRect(node)) out.push([node[0], node[1]], [node[2], node[3]]);
    else if (Array.isArray(node)) node.forEach((n) => walk(n));
    else if (typeof node === "object") for (const k of Object.keys(node)) walk(node[k], k);
  };
  walk(geometry || {});
  return out;
}

/** The box's four corners [x, y], turned by `degrees` (counter-clockwise) about its centre. */
export function corners(rect, degrees = 0) {
  const [x0, y0, x1, y1] = rect;
  const cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
  const a = (degrees * Math.PI) / 180, c = Math.cos(a), s = Math.sin(a);
  return [[x0, y0], [x1, y0], [x1, y1], [x0, y1]]
    .map(([x, y]) => [cx + (x - cx) * c - (y - cy) * s, cy + (x - cx) * s + (y - cy) * c]);
}

/** [x0, y0, x1, y1] round a markup's geometry (a turned box by its turned corners; grown by half
 *  its line), null when it has none. */
export function bounds(markup) {
  const g = markup.geometry || {};
  const turn = Number(markup.style && markup.style.rotation) || 0;
  const list = turn && isRect(g.rect) ? [...corners(g.rect, turn), ...points({ ...g, rect: undefined })] : points(g);
  if (list.length === 0) return null;
  const half = (Number(markup.style && markup.style.width) || 0) / 2;
  let x0 = Infinity, y0 = Infinity, x1 = -Infinity, y1 = -Infinity;
  for (const [x, y] of list) {
    x0 = Math.min(x0, x); y0 = Math.min(y0, y); x1 = Math.max(x1, x); y1 = Math.max(y1, y);
  }
  return [x0 - half, y0 - half, x1 + half, y1 + half];
}

/** The box round several bounds; null for none. */
export function union(boxes) {
  const list = boxes.filter(Boolean);
  if (list.length === 0) return null;
  return [Math.min(...list.map((b) => b[0])), Math.min(...list.map((b) => b[1])),
    Math.max(...list.map((b) => b[2])), Math.max(...list.map((b) => b[3]))];
}

/** A copy of the geometry with every point through fn([x, y]) → [x, y]; a rect stays ordered. */
export function mapGeometry(geometry, fn) {
  const walk = (node, key) => {
    if (key === "bulges" || node == null) return node;
    if (isPair(node)) return fn(node);
    if (key === "rect" && isRect(node)) {
      const [a, b] = [fn([node[0], node[1]]), fn([node[2], node[3]])];
      return [Math.min(a[0], b[0]), Math.min(a[1], b[1]), Math.max(a[0], b[0]), Math.max(a[1], b[1])];
    }
    if (Array.isArray(node)) return node.map((n) => walk(n));
    if (typeof node === "object") return Object.fromEntries(Object.keys(node).map((k) => [k, walk(node[k], k)]));
    return node;
  };
  return walk(geometry || {});
}

/** Moves a geometry by (dx, dy). */
export const translate = (geometry, dx, dy) => mapGeometry(geometry, ([x, y]) => [x + dx, y + dy]);

/** Scales a geometry about (ox, oy). */
export const scale = (geometry, sx, sy, ox, oy) => mapGeometry(geometry, ([x, y]) => [ox + (x - ox) * sx, oy + (y - oy) * sy]);

/** Turns a geometry by `degrees` (counter-clockwise, as PDF space turns) about (ox, oy). */
export function rotate(geometry, degrees, ox, oy) {
  const a = (degrees * Math.PI) / 180, c = Math.cos(a), s = Math.sin(a);
  return mapGeometry(geometry, ([x, y]) => [ox + (x - ox) * c - (y - oy) * s, oy + (x - ox) * s + (y - oy) * c]);
}

/** An SVG elliptical arc from `from` to `to` (radii, x-axis turn in degrees, large-arc and sweep
 *  flags) in centre form, as the SVG specification's appendix on arcs finds it: the centre, the
 *  radii grown to reach, the turn's cos and sin, the start angle and the span; null for a radius
 *  of 0 (a straight line). */
export function arcCentre(from, to, rx, ry, turn, large, sweep) {
  rx = Math.abs(rx); ry = Math.abs(ry);
  if (!rx || !ry) return null;
  const phi = (turn * Math.PI) / 180, cos = Math.cos(phi), sin = Math.sin(phi);
  const dx = (from[0] - to[0]) / 2, dy = (from[1] - to[1]) / 2;
  const x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
  const grow = Math.sqrt(Math.max(1, (x1 * x1) / (rx * rx) + (y1 * y1) / (ry * ry)));
  rx *= grow; ry *= grow;
  const spare = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
  const k = (large === sweep ? -1 : 1) * Math.sqrt(Math.max(0, spare / (rx * rx * y1 * y1 + ry * ry * x1 * x1)));
  const cx1 = (k * rx * y1) / ry, cy1 = (-k * ry * x1) / rx;
  const cx = cos * cx1 - sin * cy1 + (from[0] + to[0]) / 2, cy = sin * cx1 + cos * cy1 + (from[1] + to[1]) / 2;
  const angle = (ux, uy, vx, vy) => Math.atan2(ux * vy - uy * vx, ux * vx + uy * vy);
  const a0 = angle(1, 0, (x1 - cx1) / rx, (y1 - cy1) / ry);
  let span = angle((x1 - cx1) / rx, (y1 - cy1) / ry, (-x1 - cx1) / rx, (-y1 - cy1) / ry);
  if (!sweep && span > 0) span -= 2 * Math.PI;
  if (sweep && span < 0) span += 2 * Math.PI;
  return { cx, cy, rx, ry, cos, sin, a0, span };
}
