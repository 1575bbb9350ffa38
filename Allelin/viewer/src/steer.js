// What steers a drawn point, as `ctx.pointerFilters` each drawing tool calls: Ortho (a line held
// to steps of an angle from a base angle, as the sheet reads on screen; PenRules' setOrtho,
// setOrthoStep, setOrthoAngle, pickOrthoAngle and the "ortho", "orthoAngle", "orthoPick"
// messages), Snap (to the ends, middles and crossings of markups and of the drawing's own lines,
// SnapModel's setSnap; Ctrl held draws free) and a typed length (digits typed while drawing, read
// as Measure.ParseLength reads them, then Enter: the next point lands at that length; the
// "typedLength" message).

const ORTHO_TOOLS = new Set(["pen", "line", "arrow", "polyline", "polygon", "measureLength", "measurePolylength", "measureArea", "measurePerimeter"]);
/** The tools a typed length sets the next segment of. */
const LENGTH_TOOLS = new Set(["line", "arrow", "polyline", "polygon", "cloud", "revcloud", "measureLength", "measurePolylength", "measureArea",
  "measurePerimeter", "measureVolume"]);
/** Of those, the ones drawn by a drag from their first point (the rest point by point). */
const DRAGGED = new Set(["pen", "line", "arrow"]);
const FREEHAND = new Set(["pen", "highlight", "eraser"]);
const CLOSED = new Set(["polygon", "measureArea", "measurePerimeter", "measureVolume", "cloud", "revcloud"]);
const STEPS = [15, 30, 45, 90];
const SNAP_PX = 10;
const PICK_PX = 8;

/** The point a drawn point is held from: a dragged tool's first, else the last one placed. */
const anchorOf = (tool, start, last) => (DRAGGED.has(tool) ? start : last || start);

/** Degrees folded into [0, 180): a line either way round has the one direction. */
export const normalAngle = (degrees) => ((degrees % 180) + 180) % 180;

/** The Ortho step nearest to `step` (PenRules.StepOf). */
export const stepOf = (step) => STEPS.reduce((best, s) => (Math.abs(s - step) < Math.abs(best - step) ? s : best), STEPS[0]);

/** A line's angle in degrees, counter-clockwise as the screen shows it (view space, y down). */
export const lineAngle = (a, b) => normalAngle((Math.atan2(a[1] - b[1], b[0] - a[0]) * 180) / Math.PI);

/** `to` held to Ortho from `from` (view space): the nearest direction base + k·step, the point
 *  where `to` falls on it. */
export function orthoPoint(from, to, step, base) {
  const dx = to[0] - from[0], dy = to[1] - from[1];
  if (!dx && !dy) return to;
  const angle = (Math.atan2(-dy, dx) * 180) / Math.PI;
  const a = ((base + Math.round((angle - base) / step) * step) * Math.PI) / 180;
  const along = dx * Math.cos(a) - dy * Math.sin(a);
  return [from[0] + along * Math.cos(a), from[1] - along * Math.sin(a)];
}

/** The straight pieces of markups: a drawn one's points in turn (a closed kind's back to its
 *  first), a box's four sides (an ellipse's none). */
export function markupSegments(markups) {
  const out = [];
  for (const m of markups) {
    const g = m.geometry || {};
    if (Array.isArray(g.points)) {
      const p = g.points;
      for (let i = 1; i < p.length; i++) out.push([p[i - 1], p[i]]);
      if (CLOSED.has(m.type) && p.length > 2) out.push([p[p.length - 1], p[0]]);
    } else if (Array.isArray(g.rect) && m.type !== "ellipse") {
      const [x0, y0, x1, y1] = g.rect;
      out.push([[x0, y0], [x1, y0]], [[x1, y0], [x1, y1]], [[x1, y1], [x0, y1]], [[x0, y1], [x0, y0]]);
    }
  }
  return out;
}

const times = (m, t) => [t[0] * m[0] + t[1] * m[2], t[0] * m[1] + t[1] * m[3], t[2] * m[0] + t[3] * m[2],
  t[2] * m[1] + t[3] * m[3], t[4] * m[0] + t[5] * m[2] + m[4], t[4] * m[1] + t[5] * m[3] + m[5]];

/** The straight pieces of a sheet's own paths, in PDF space, from pdf.js's operator list (its
 *  paths' moves, lines, curves taken by their chords, and closes, through the transforms and
 *  forms that place them; clipping paths left out), at most `limit`. */
export function pathSegments({ fnArray, argsArray }, OPS, limit = 100000) {
  const out = [];
  const stack = [];
  let m = [1, 0, 0, 1, 0, 0];
  const at = (x, y) => [m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]];
  for (let i = 0; i < fnArray.length && out.length < limit; i++) {
    const fn = fnArray[i], args = argsArray[i];
    if (fn === OPS.save) stack.push(m);
    else if (fn === OPS.restore || fn === OPS.paintFormXObjectEnd) m = stack.pop() || m;
    else if (fn === OPS.transform) m = times(m, args);
    else if (fn === OPS.paintFormXObjectBegin) { stack.push(m); if (args[0]) m = times(m, args[0]); }
    else if (fn === OPS.constructPath && args[0] !== OPS.endPath && args[1] && args[1][0]) {
      const d = args[1][0];
      let start = null, cur = null;
      for (let j = 0; j < d.length;) {
        const op = d[j++];
        if (op === 0) { start = cur = at(d[j], d[j + 1]); j += 2; continue; }
        if (op === 4) { if (cur && start) out.push([cur, start]); cur = start; continue; }
        const n = op === 1 ? 2 : op === 2 ? 6 : 4;
        const next = at(d[j + n - 2], d[j + n - 1]);
        j += n;
        if (cur) out.push([cur, next]);
        cur = next;
      }
    }
  }
  return out;
}

/** The nearest point of segment ab to p, and where along it (0–1). */
function foot(p, [a, b]) {
  const dx = b[0] - a[0], dy = b[1] - a[1], len = dx * dx + dy * dy;
  const t = len ? Math.max(0, Math.min(1, ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / len)) : 0;
  return [a[0] + t * dx, a[1] + t * dy];
}

const dist = (a, b) => Math.hypot(a[0] - b[0], a[1] - b[1]);

/** Where two segments cross, if they do. */
function crossing([a, b], [c, d]) {
  const r = [b[0] - a[0], b[1] - a[1]], s = [d[0] - c[0], d[1] - c[1]];
  const den = r[0] * s[1] - r[1] * s[0];
  if (Math.abs(den) < 1e-12) return null;
  const t = ((c[0] - a[0]) * s[1] - (c[1] - a[1]) * s[0]) / den;
  const u = ((c[0] - a[0]) * r[1] - (c[1] - a[1]) * r[0]) / den;
  return t >= 0 && t <= 1 && u >= 0 && u <= 1 ? [a[0] + t * r[0], a[1] + t * r[1]] : null;
}

/**
 * The point p snaps to within `radius` among `segments` (each [a, b]), by SnapModel's
 * sources: an end or a crossing first, then a middle, then the nearest point on a line; p
 * itself when nothing is near.
 */
export function snapPoint(p, segments, sources, radius) {
  const near = segments.filter((s) => dist(p, foot(p, s)) <= radius);
  const best = (points) => points.filter((q) => dist(p, q) <= radius).sort((a, b) => dist(p, a) - dist(p, b))[0];
  const exact = [];
  if (sources.endpoints) for (const [a, b] of near) exact.push(a, b);
  if (sources.intersections) {
    const few = near.slice(0, 60);
    for (let i = 0; i < few.length; i++) for (let j = i + 1; j < few.length; j++) {
      const x = crossing(few[i], few[j]);
      if (x) exact.push(x);
    }
  }
  const mids = sources.midpoints ? near.map(([a, b]) => [(a[0] + b[0]) / 2, (a[1] + b[1]) / 2]) : [];
  return best(exact) || best(mids) || best(near.map((s) => foot(p, s))) || p;
}

/** The segment nearest p within `radius`, or null. */
export function nearestSegment(p, segments, radius) {
  let found = null, gap = radius;
  for (const s of segments) {
    const d = dist(p, foot(p, s));
    if (d <= gap) { found = s; gap = d; }
  }
  return found;
}

// -- typed lengths ----------------------------------------------------------------------------

const INCHES = { ft: 12, in: 1, yd: 36, m: 1000 / 25.4, cm: 10 / 25.4, mm: 1 / 25.4, pt: 1 / 72 };
const WORDS = { feet: "ft", foot: "ft", inch: "in", inches: "in", yard: "yd", yards: "yd" };
const FEET_INCHES = /^\s*(?:(\d+(?:\.\d+)?)\s*')?\s*-?\s*(?:(\d+(?:\.\d+)?(?:\s+\d+\/\d+)?|\d+\/\d+)\s*")?\s*$/;
const NUMBER_UNIT = /^\s*(\d+(?:\.\d+)?(?:\s+\d+\/\d+)?|\d+\/\d+|\.\d+)\s*([a-zA-Z]+)?\s*$/;

/** "6", "6.5", "1/2", "6 1/2"; null when a part doesn't read. */
function fraction(text) {
  let total = 0;
  for (const part of text.trim().split(/\s+/)) {
    const [top, bottom] = part.split("/");
    const n = Number(top), d = bottom === undefined ? 1 : Number(bottom);
    if (!Number.isFinite(n) || !Number.isFinite(d) || d === 0) return null;
    total += n / d;
  }
  return total;
}

/**
 * A typed length as Measure.ParseLength reads it: "12.5" (in `unit`), "3 m", "6\"", "12'",
 * "12'-6\"", "12' 6 1/2\"" (feet and inches, as feet): { value, unit }; null when it doesn't
 * read or names a unit this page doesn't know.
 */
export function parseLength(text, unit) {
  const t = String(text).trim().replace(/’/g, "'").replace(/”/g, '"').replace(/''/g, '"');
  if (!t) return null;
  const fi = FEET_INCHES.exec(t);
  if (fi && (fi[1] !== undefined || fi[2] !== undefined)) {
    const inches = fi[2] !== undefined ? fraction(fi[2]) : 0;
    if (inches === null) return null;
    return fi[1] === undefined ? { value: inches, unit: "in" } : { value: Number(fi[1]) + inches / 12, unit: "ft" };
  }
  const nu = NUMBER_UNIT.exec(t);
  if (!nu) return null;
  const value = fraction(nu[1]);
  const named = nu[2] ? WORDS[nu[2].toLowerCase()] || nu[2].toLowerCase() : unit;
  return value === null || !(named in INCHES) ? null : { value, unit: named };
}

/** A real length on the sheet in PDF points, through a scale ({ paper, paperUnit, world,
 *  worldUnit }; none: the sheet at full size). */
export function sheetPoints({ value, unit }, scale) {
  const inches = value * INCHES[unit];
  const ratio = scale ? (scale.paper * (INCHES[scale.paperUnit] || 1)) / (scale.world * (INCHES[scale.worldUnit] || 1)) : 1;
  return inches * ratio * 72;
}

/** A real length in metres. */
export const metres = ({ value, unit }) => value * INCHES[unit] * 0.0254;

export function api(ctx) {
  const ortho = { on: false, step: 45, angle: 0 };
  const snap = ctx.snap = { on: false, sources: {} };
  const drawing = new Map();   // sheet index → its lines (a promise), for the open document
  const known = new Map();     // sheet index → its lines once read
  let typed = "", held = null, drawingNow = null, marker = null, label = null;

  const toView = (p) => ctx.toView(p);
  const toPdf = ([x, y]) => ctx.state.viewport.convertToPdfPoint(x, y);
  const perPoint = () => (ctx.state.viewport ? ctx.state.viewport.scale : 1);

  /** The shown sheet's own lines, read once per sheet. */
  const lines = (index) => {
    if (!drawing.has(index)) {
      drawing.set(index, ctx.state.page.getOperatorList()
        .then((list) => pathSegments(list, ctx.pdfjs.OPS), () => [])
        .then((found) => { known.set(index, found); return found; }));
    }
    return drawing.get(index);
  };
  const markupLines = () => markupSegments(ctx.model.onPage(ctx.state.pageIndex).filter((m) => ctx.visible(m)));

  ctx.events.on("open", () => { drawing.clear(); known.clear(); held = null; typed = ""; });
  ctx.events.on("shown", ({ index }) => {
    mark(null);
    if (snap.on && snap.sources.drawing !== false) lines(index);
  });
  // A markup made or changed ends the shape being drawn, and what was typed for it.
  ctx.model.on((event) => {
    if (event.reason !== "selection") { drawingNow = null; held = null; typed = ""; show(""); }
  });

  /** A small mark on the sheet where a point snapped (none: taken away). */
  const mark = (p) => {
    if (!marker) {
      marker = document.createElement("div");
      marker.style.cssText = "position:absolute;width:9px;height:9px;margin:-5px 0 0 -5px;border:1.5px solid #0a84ff;pointer-events:none;z-index:5";
    }
    if (!p) { marker.remove(); return; }
    const [x, y] = toView(p);
    const box = ctx.canvas.getBoundingClientRect(), paper = ctx.paper.getBoundingClientRect();
    marker.style.left = box.left - paper.left + x + "px";
    marker.style.top = box.top - paper.top + y + "px";
    ctx.paper.append(marker);
  };

  /** The typed length's text beside the point being drawn. */
  const show = (text) => {
    if (!label) {
      label = document.createElement("div");
      label.style.cssText = "position:absolute;padding:2px 6px;background:#222;color:#fff;font:12px sans-serif;border-radius:3px;pointer-events:none;z-index:6";
    }
    if (!text || !drawingNow) { label.remove(); return; }
    const [x, y] = toView(drawingNow.anchor);
    const box = ctx.canvas.getBoundingClientRect(), paper = ctx.paper.getBoundingClientRect();
    label.style.left = box.left - paper.left + x + 12 + "px";
    label.style.top = box.top - paper.top + y + 12 + "px";
    label.textContent = text;
    ctx.paper.append(label);
  };

  // Ortho: the point turned to the nearest step from the one it is held from.
  ctx.pointerFilters.push((pt, { tool, start, last }) => {
    const anchor = anchorOf(tool, start, last);
    if (!ortho.on || !ORTHO_TOOLS.has(tool) || !anchor) return pt;
    return toPdf(orthoPoint(toView(anchor), toView(pt), ortho.step, ortho.angle));
  });

  // Snap: to what is near, unless Ctrl is held or the tool draws freehand.
  ctx.pointerFilters.push((pt, { tool, event }) => {
    if (!snap.on || FREEHAND.has(tool) || (event && event.ctrlKey)) { mark(null); return pt; }
    const s = snap.sources;
    const segments = [...(s.markups !== false ? markupLines() : []), ...(s.drawing !== false ? known.get(ctx.state.pageIndex) || [] : [])];
    const to = snapPoint(pt, segments, { endpoints: s.endpoints !== false, midpoints: s.midpoints !== false, intersections: s.intersections !== false }, SNAP_PX / perPoint());
    mark(to === pt || (event && event.type === "pointerup") ? null : to);
    return to;
  });
  // The mark shows only where the point being drawn snapped: a placed point or any other move of
  // the pointer takes it away (a move that draws shows it again).
  ctx.view.addEventListener("pointermove", () => mark(null), true);

  // A typed length: the point held at that length from the one before, along the pointer,
  // until a point is placed there.
  ctx.pointerFilters.push((pt, { tool, start, last }) => {
    const anchor = anchorOf(tool, start, last);
    if (!anchor || !LENGTH_TOOLS.has(tool)) {
      drawingNow = null;
      held = null;
      show("");
      return pt;
    }
    if (held && held.anchor !== anchor) held = null;
    drawingNow = { tool, anchor };
    if (!held) return pt;
    const d = dist(anchor, pt);
    if (!d) return pt;
    return [anchor[0] + ((pt[0] - anchor[0]) * held.length) / d, anchor[1] + ((pt[1] - anchor[1]) * held.length) / d];
  });

  const typedLength = (key) => {
    if (key === "Escape") { typed = ""; held = null; show(""); return true; }
    if (key === "Backspace") { typed = typed.slice(0, -1); show(typed); return true; }
    if (key === "Enter") {
      // The sheet's own scale (DocumentModel.ScaleFor), else the default one.
      const sheet = ctx.model.pages[ctx.state.pageIndex];
      const scale = (sheet && sheet.scales && sheet.scales[0]) || ctx.defaultScale || null;
      const length = parseLength(typed, (scale && scale.worldUnit) || "in");
      const text = typed;
      typed = "";
      show("");
      if (!length || !(length.value > 0)) { ctx.post({ type: "typedLength", ok: false, text }); return true; }
      held = { anchor: drawingNow.anchor, length: sheetPoints(length, scale) };
      ctx.post({ type: "typedLength", ok: true, text, metres: metres(length) });
      return true;
    }
    if (key.length !== 1 || (!typed && !/[0-9.]/.test(key)) || !/[0-9./ '"\-a-zA-Z’”]/.test(key)) return false;
    typed += key;
    show(typed);
    ctx.post({ type: "typedLength", text: typed });
    return true;
  };

  window.addEventListener("keydown", (e) => {
    if (e.key === "F8" && !e.ctrlKey && !e.altKey && !e.metaKey) {
      ortho.on = !ortho.on;
      ctx.post({ type: "ortho", on: ortho.on });
      e.preventDefault();
      return;
    }
    if (!drawingNow || e.ctrlKey || e.altKey || e.metaKey) return;
    if ((e.key === "Escape" || e.key === "Backspace" || e.key === "Enter") && !typed) return;
    if (typedLength(e.key)) { e.preventDefault(); e.stopImmediatePropagation(); }
  }, true);

  // Picking Ortho's base angle: a click on a line of a markup or of the drawing takes its angle.
  let before = "select";
  const picking = (active, note) => ctx.post({ type: "orthoPick", active, ...(note ? { note } : {}) });
  const setAngle = (degrees, picked) => {
    ortho.angle = normalAngle(Number(degrees) || 0);
    ctx.post({ type: "orthoAngle", angle: ortho.angle, picked });
  };
  ctx.toolHandlers.set("orthopick", {
    async down(pt) {
      const own = await lines(ctx.state.pageIndex);
      const line = nearestSegment(pt, [...markupLines(), ...own], PICK_PX / perPoint());
      if (!line) { picking(true, "No line there: click on a line of the drawing or a markup"); return; }
      setAngle(lineAngle(toView(line[0]), toView(line[1])), true);
      picking(false);
      window.allelin.setTool(before);
    },
    move() {},
    up() {},
    cancel() { picking(false); },
  });

  return {
    /** Ortho on or off. */
    setOrtho(on) { ortho.on = !!on; },
    /** Ortho's step in degrees (15, 30, 45 or 90; the nearest of them). */
    setOrthoStep(step) { ortho.step = stepOf(Number(step) || 45); },
    /** Ortho's base angle in degrees, as the sheet reads on screen; said back as "orthoAngle". */
    setOrthoAngle(degrees) { setAngle(degrees, false); },
    /** Arms the pick: the next click on a line sets the base angle. */
    pickOrthoAngle() {
      before = ctx.tool.name !== "orthopick" ? ctx.tool.name : "select";
      window.allelin.setTool("orthopick");
      picking(true, "Click a line on the drawing to take its angle");
    },
    /** Snap on or off with its sources: setSnap({ on, sources }) or setSnap(on, sources). */
    setSnap(on, sources) {
      const o = on && typeof on === "object" ? on : { on, sources };
      snap.on = !!o.on;
      snap.sources = { ...(o.sources || {}) };
      if (!snap.on) mark(null);
      else if (ctx.state.page && snap.sources.drawing !== false) lines(ctx.state.pageIndex);
    },
  };
}
