// The pen's options and the ink tools' as the program sets them (PenRules.OptionsScript,
// PenRules.InkScript, the tablet's pressure from MainWindow's PenPressure), kept where the tools
// read them: on `ctx.pen` the width a pen point takes under pressure and what a finished stroke
// becomes (straightened, a shape, its ends nudged onto another stroke's); on `ctx.ink` the
// eraser's and highlighter's modes and sizes. The areas that steer a drawn point (steer.js), fill and cut out areas
// (fill.js), take the drawing's text (sheettext.js) and the firm's standards (standards.js) join
// the page through this module.

import * as steer from "./steer.js";
import * as fill from "./fill.js";
import * as sheetText from "./sheettext.js";
import * as standards from "./standards.js";

const clamp = (v, lo, hi) => Math.min(hi, Math.max(lo, v));

/** Pressure (0–1) through the curve: even as it is; soft makes a light touch count more, firm less. */
export function curved(pressure, curve) {
  const p = clamp(Number(pressure) || 0, 0, 1);
  return curve === "soft" ? Math.sqrt(p) : curve === "firm" ? p * p : p;
}

/** A pen point's width under pressure: the style's width at half pressure, a quarter of it at
 *  none, one and three quarters at full. */
export const pressureWidth = (width, pressure, curve) => width * (0.25 + 1.5 * curved(pressure, curve));

const dist = (a, b) => Math.hypot(a[0] - b[0], a[1] - b[1]);

/** How far a point lies from the line through a and b (from a, when they meet). */
function offLine(p, a, b) {
  const len = dist(a, b);
  if (!len) return dist(p, a);
  return Math.abs((b[0] - a[0]) * (a[1] - p[1]) - (a[0] - p[0]) * (b[1] - a[1])) / len;
}

/** Mean distance of the points from the edge of a box, and from the ellipse inside it. */
function fits(points, [x0, y0, x1, y1]) {
  const cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = (x1 - x0) / 2, ry = (y1 - y0) / 2;
  let box = 0, ring = 0;
  for (const [x, y] of points) {
    box += Math.min(Math.abs(x - x0), Math.abs(x - x1), Math.abs(y - y0), Math.abs(y - y1));
    const a = Math.atan2((y - cy) / ry, (x - cx) / rx);
    ring += Math.hypot(x - (cx + rx * Math.cos(a)), y - (cy + ry * Math.sin(a)));
  }
  return [box / points.length, ring / points.length];
}

/**
 * What a finished pen stroke becomes under the pen's options, its points in PDF space and
 * `px` the sheet's CSS pixels per point: { type: "line", points } when straightened (its points
 * all near its chord), { type: "rect" | "ellipse", rect } when taken for a shape (closed, and
 * close to a box's edge or the ellipse in it), else { type: "pen", points } with each end
 * nudged onto the nearest of `ends` (other strokes' ends) within the nudge radius.
 */
export function finishStroke(points, options, px, ends = []) {
  const first = points[0], last = points[points.length - 1];
  const length = points.slice(1).reduce((n, p, i) => n + dist(p, points[i]), 0);
  if (points.length > 2 && length * px > 24) {
    if (options.straighten && Math.max(...points.map((p) => offLine(p, first, last))) <= Math.max(2 / px, 0.04 * dist(first, last))) {
      return { type: "line", points: [first, last] };
    }
    if (options.shapes && dist(first, last) < 0.15 * length) {
      const xs = points.map((p) => p[0]), ys = points.map((p) => p[1]);
      const rect = [Math.min(...xs), Math.min(...ys), Math.max(...xs), Math.max(...ys)];
      const [box, ring] = fits(points, rect);
      const size = Math.min(rect[2] - rect[0], rect[3] - rect[1]);
      if (size * px > 12 && Math.min(box, ring) < 0.08 * size) return { type: box <= ring ? "rect" : "ellipse", rect };
    }
  }
  if (!options.nudge || !ends.length) return { type: "pen", points };
  const reach = (options.nudgeRadius || 8) / px;
  const nudge = (p) => {
    const near = ends.reduce((best, e) => (dist(e, p) < dist(best, p) ? e : best), ends[0]);
    return dist(near, p) <= reach ? [near[0], near[1]] : p;
  };
  return { type: "pen", points: [nudge(first), ...points.slice(1, -1), ...(points.length > 1 ? [nudge(last)] : [])] };
}

export function api(ctx) {
  ctx.pen = {
    pressure: false, curve: "linear", straighten: false, shapes: false, nudge: false, nudgeRadius: 8,
    /** The tablet's last report (tabletPressure): { pressure, eraser, at }. */
    tablet: null,
    /** The pressure under a pointer event: a pen's own, else the tablet's within the last half
     *  second, else none known (null). */
    pressureOf(event) {
      if (event && event.pointerType === "pen" && event.pressure > 0) return event.pressure;
      const t = this.tablet;
      return t && Date.now() - t.at < 500 ? t.pressure : null;
    },
    /** The width a pen point takes: the style's, under pressure when the pen takes pressure. */
    width(base, event) {
      const p = this.pressure ? this.pressureOf(event) : null;
      return p === null ? base : pressureWidth(base, p, this.curve);
    },
    /** Whether the tablet's eraser end is the one drawing. */
    erasing() {
      const t = this.tablet;
      return !!(t && t.eraser && Date.now() - t.at < 500);
    },
    /** What a finished stroke becomes (finishStroke) at the shown zoom. */
    finish(points, ends) {
      return finishStroke(points, this, ctx.state.viewport ? ctx.state.viewport.scale : 1, ends);
    },
  };
  ctx.ink = { eraserMode: "stroke", eraserSize: 16, highlighterMode: "free", highlighterSize: 12 };
  return {
    /** The pen's options: { pressure, curve, straighten, shapes, nudge, nudgeRadius }. */
    setPenOptions(options) {
      Object.assign(ctx.pen, options || {});
    },
    /** The eraser's and highlighter's: { eraserMode, eraserSize, highlighterMode, highlighterSize }. */
    setInkOptions(options) {
      Object.assign(ctx.ink, options || {});
    },
    /** The tablet's pressure (0–1) as the program reads it, and whether its eraser end is down. */
    tabletPressure(pressure, { eraser = false } = {}) {
      ctx.pen.tablet = { pressure: clamp(Number(pressure) || 0, 0, 1), eraser: !!eraser, at: Date.now() };
    },
    ...steer.api(ctx),
    ...fill.api(ctx),
    ...sheetText.api(ctx),
    ...standards.api(ctx),
  };
}
