// The arithmetic of the Markups menu's edits (EditOps.cs): stacking orders, the units a
// selection moves in, aligning, spacing, sizing, turning, flipping and warping, and what a locked
// markup keeps. Plain functions on markups; edits.js applies their answers through the model.
// Boxes are in the sheet's PDF space (y up), a markup's line left out.

import { bounds, mapGeometry, rotate, scale, union } from "./geometry.js";

/** The box round a markup's geometry: [x0, y0, x1, y1]; null when it has none. */
export const box = (m) => bounds({ geometry: m.geometry });

/** Whether a markup keeps its place and look: locked itself, or on a locked layer. */
export const locked = (model, m) => m.locked === true
  || (!!m.layer && model.layers.some((l) => l.locked && (l.id === m.layer || l.name === m.layer)));

/** The style keys that belong to one markup only, never carried to another or to a tool
 *  (ToolStyleDefault.OwnKeys). */
export const OWN_KEYS = ["labelOffset", "dimOffset", "rotation"];

/** A style less the keys of one markup only. */
export const lookOf = (style) => Object.fromEntries(Object.entries(style || {}).filter(([k]) => !OWN_KEYS.includes(k)));

/** The tools that make markups (Tools.CreatesMarkups): a markup of one of these kinds has a tool. */
export const TOOLS = new Set(["text", "callout", "cloudCallout", "pen", "highlight", "line", "arrow", "polyline",
  "rect", "ellipse", "polygon", "cloud", "revcloud", "stamp", "stencil", "redact", "measureLength",
  "measurePolylength", "measureArea", "measurePerimeter", "measureVolume", "measureCount", "measureAngle", "measureRadius"]);

/** The kinds a warp reshapes: pen strokes and lines. */
export const WARPED = new Set(["pen", "line", "arrow", "polyline"]);

const turn = (degrees) => ((degrees % 360) + 360) % 360;

/** The stacking order (ids, bottom first) after an arrange: "front" and "back" take the chosen
 *  markups to the top or the bottom, keeping their order; "forward" and "backward" each past the
 *  next markup of its own sheet that isn't chosen. */
export function stacked(markups, chosen, kind) {
  const ids = markups.map((m) => m.id), picked = new Set(chosen);
  if (kind === "front") return [...ids.filter((id) => !picked.has(id)), ...ids.filter((id) => picked.has(id))];
  if (kind === "back") return [...ids.filter((id) => picked.has(id)), ...ids.filter((id) => !picked.has(id))];
  const page = new Map(markups.map((m) => [m.id, m.page]));
  const order = kind === "forward" ? ids : ids.reverse();
  for (let i = order.length - 2; i >= 0; i--) {
    if (!picked.has(order[i])) continue;
    let j = i + 1;
    while (j < order.length && page.get(order[j]) !== page.get(order[i])) j++;
    if (j < order.length && !picked.has(order[j])) order.splice(j, 0, order.splice(i, 1)[0]);
  }
  return kind === "forward" ? order : order.reverse();
}

/** The selection in the units it moves in: the markups of one group together, the rest one by
 *  one, each with its box. */
export function units(markups) {
  const groups = new Map(), out = [];
  for (const m of markups) {
    if (!m.group) out.push([m]);
    else if (groups.has(m.group)) groups.get(m.group).push(m);
    else { groups.set(m.group, [m]); out.push(groups.get(m.group)); }
  }
  return out.map((u) => ({ u, b: union(u.map(box)) })).filter((x) => x.b);
}

/** Align: each unit's edge ("left", "centre", "right", "top", "middle", "bottom") to that of the
 *  box round them all. Answers id → [dx, dy]; a unit holding a locked markup stays. */
export function aligned(markups, edge, isLocked) {
  const list = units(markups), all = union(list.map((x) => x.b)), moves = new Map();
  for (const { u, b } of list) {
    if (u.some(isLocked)) continue;
    const dx = edge === "left" ? all[0] - b[0] : edge === "right" ? all[2] - b[2]
      : edge === "centre" ? (all[0] + all[2] - b[0] - b[2]) / 2 : 0;
    const dy = edge === "top" ? all[3] - b[3] : edge === "bottom" ? all[1] - b[1]
      : edge === "middle" ? (all[1] + all[3] - b[1] - b[3]) / 2 : 0;
    if (dx || dy) for (const m of u) moves.set(m.id, [dx, dy]);
  }
  return moves;
}

/** Distribute ("horizontal": left to right, "vertical": top down) three or more units with equal
 *  space between them, the first and the last staying. Answers id → [dx, dy]; a unit holding a
 *  locked markup stays, the others spaced as if it had moved. */
export function distributed(markups, direction, isLocked) {
  const across = direction === "horizontal", moves = new Map();
  const list = units(markups);
  if (list.length < 3) return moves;
  const lo = (b) => (across ? b[0] : -b[3]), hi = (b) => (across ? b[2] : -b[1]);
  list.sort((p, q) => lo(p.b) - lo(q.b));
  const sizes = list.reduce((sum, x) => sum + hi(x.b) - lo(x.b), 0);
  const gap = (hi(list[list.length - 1].b) - lo(list[0].b) - sizes) / (list.length - 1);
  let at = lo(list[0].b);
  for (const { u, b } of list) {
    const d = at - lo(b);
    at += hi(b) - lo(b) + gap;
    if (d && !u.some(isLocked)) for (const m of u) moves.set(m.id, across ? [d, 0] : [0, -d]);
  }
  return moves;
}

/** Match ("width", "height", "size") the others to the first markup, each scaled about its top
 *  left corner. Answers id → geometry; locked markups stay, as does a side of no length. */
export function matched(markups, what, isLocked) {
  const [first, ...rest] = markups, r = box(first), out = new Map();
  if (!r) return out;
  for (const m of rest) {
    const b = box(m);
    if (!b || isLocked(m)) continue;
    const sx = what !== "height" && b[2] > b[0] ? (r[2] - r[0]) / (b[2] - b[0]) : 1;
    const sy = what !== "width" && b[3] > b[1] ? (r[3] - r[1]) / (b[3] - b[1]) : 1;
    if (sx !== 1 || sy !== 1) out.set(m.id, scale(m.geometry, sx, sy, b[0], b[3]));
  }
  return out;
}

/** A markup turned `degrees` clockwise (as the sheet shows it) about (px, py): { geometry, style }.
 *  A boxed markup's `rect` is its box before its own turn: the box keeps its size, its middle
 *  goes round, and style.rotation (degrees counter-clockwise, as the overlay draws it) takes the
 *  turn. */
export function turned(m, degrees, px, py) {
  const geometry = rotate(m.geometry, -degrees, px, py), style = { ...m.style };
  const r = m.geometry.rect;
  if (Array.isArray(r)) {
    const [cx, cy] = rotate({ at: [(r[0] + r[2]) / 2, (r[1] + r[3]) / 2] }, -degrees, px, py).at;
    const [w, h] = [(r[2] - r[0]) / 2, (r[3] - r[1]) / 2];
    geometry.rect = [cx - w, cy - h, cx + w, cy + h];
    style.rotation = turn((Number(style.rotation) || 0) - degrees);
  }
  return { geometry, style };
}

/** A markup mirrored ("horizontal": left for right, "vertical": top for bottom) across the line
 *  through (cx, cy): { geometry, style }; a boxed markup's own turn goes the other way. */
export function flipped(m, direction, cx, cy) {
  const across = direction === "horizontal";
  const geometry = mapGeometry(m.geometry, ([x, y]) => (across ? [2 * cx - x, y] : [x, 2 * cy - y]));
  const style = { ...m.style };
  if (Number(style.rotation)) style.rotation = turn(-Number(style.rotation));
  return { geometry, style };
}

/** The perspective map taking the four points `from` to the four points `to`: fn([x, y]) → [x, y]. */
export function homography(from, to) {
  const a = [], v = [];
  from.forEach(([x, y], i) => {
    const [u, w] = to[i];
    a.push([x, y, 1, 0, 0, 0, -x * u, -y * u]); v.push(u);
    a.push([0, 0, 0, x, y, 1, -x * w, -y * w]); v.push(w);
  });
  for (let c = 0; c < 8; c++) {
    const p = a.reduce((best, row, r) => (r >= c && Math.abs(row[c]) > Math.abs(a[best][c]) ? r : best), c);
    [a[c], a[p], v[c], v[p]] = [a[p], a[c], v[p], v[c]];
    for (let r = 0; r < 8; r++) {
      if (r === c) continue;
      const f = a[r][c] / a[c][c];
      for (let k = c; k < 8; k++) a[r][k] -= f * a[c][k];
      v[r] -= f * v[c];
    }
  }
  const h = v.map((x, i) => x / a[i][i]);
  return ([x, y]) => {
    const d = h[6] * x + h[7] * y + 1;
    return [(h[0] * x + h[1] * y + h[2]) / d, (h[3] * x + h[4] * y + h[5]) / d];
  };
}

/**
 * Warp to Perspective: the pen strokes and lines among `markups` reshaped as one, their box seen
 * in one-point perspective toward the vanishing point `vp`: the box's edge facing the point (above
 * or below it first, else beside it) shrinks toward it along the lines from the far corners.
 * Answers { ok, reason, geometries: id → geometry }.
 */
export function warped(markups, vp, isLocked) {
  const list = markups.filter((m) => WARPED.has(m.type) && !isLocked(m));
  if (!list.length) return { ok: false, reason: "select pen strokes or lines first" };
  if (!vp) return { ok: false, reason: "show a perspective guide first, its vanishing point sets the warp" };
  const b = union(list.map(box));
  if (!(b[2] > b[0] && b[3] > b[1])) return { ok: false, reason: "the selection is too flat to warp" };
  // [axis the box recedes along (0: x, 1: y), its far edge, its near edge]
  const side = [[vp[1] > b[3], 1, b[1], b[3]], [vp[1] < b[1], 1, b[3], b[1]], [vp[0] > b[2], 0, b[0], b[2]],
    [vp[0] < b[0], 0, b[2], b[0]]].find((s) => s[0]);
  if (!side) return { ok: false, reason: "the vanishing point must lie outside the selection" };
  const [, axis, far, near] = side, across = 1 - axis;
  const k = (near - far) / (vp[axis] - far);
  const at = (along, over) => (axis === 1 ? [over, along] : [along, over]);
  const toward = (c) => c + k * (vp[across] - c);
  const [lo, hi] = [b[across], b[across + 2]];
  const map = homography([at(far, lo), at(far, hi), at(near, hi), at(near, lo)],
    [at(far, lo), at(far, hi), at(near, toward(hi)), at(near, toward(lo))]);
  return { ok: true, reason: "", geometries: new Map(list.map((m) => [m.id, mapGeometry(m.geometry, map)])) };
}
