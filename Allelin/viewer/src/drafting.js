// The drafting aids (DraftingAids.cs): a see-through set square (45° or 30°/60°) and a protractor
// over the sheet, each turned on and off by drafting.toggle. The set square is moved by its middle,
// turned by its far corner and switched between its kinds by its label; the protractor is moved
// by its centre, turned by its base and read or set by its arm (double-click the reading to type
// an angle). A line-like stroke that starts on an edge of either keeps to that edge. Their
// settings travel as one JSON text (drafting.prefs in; the "drafting" message out, with which of
// them is shown).

import { dragging, overSheet } from "./guides.js";

/** The aids' settings before any are kept: sizes in points, angles in degrees (counter-clockwise,
 *  as PDF space turns), places in the sheet's PDF space once set. */
export const DEFAULTS = {
  triangle: { kind: "45", size: 216, angle: 0, at: null },
  protractor: { radius: 108, base: 0, arm: 45, at: null },
};
/** The tools whose strokes keep to an edge they start on. */
const LINEAR = new Set(["pen", "line", "arrow", "polyline", "highlight", "measureLength", "measurePolylength"]);

const unit = (deg) => [Math.cos((deg * Math.PI) / 180), Math.sin((deg * Math.PI) / 180)];
const towards = (from, to) => (Math.atan2(to[1] - from[1], to[0] - from[0]) * 180) / Math.PI;
/** An angle rounded to a step, in [0, 360). */
export const snap = (deg, step) => (((Math.round(deg / step) * step) % 360) + 360) % 360;

/** The set square's corners: the right angle, the end of its long leg, the end of its short one. */
export function corners({ kind, size, angle, at }) {
  const h = kind === "30" ? size / Math.sqrt(3) : size;
  const [c, s] = unit(angle);
  return [[0, 0], [size, 0], [0, h]].map(([u, v]) => [at[0] + u * c - v * s, at[1] + u * s + v * c]);
}

/** The edges a stroke can keep to, each [a, b]: the set square's sides, the protractor's arm
 *  (from its centre out) and its base. */
export function edges(prefs, shown) {
  const out = [];
  if (shown.triangle && prefs.triangle.at) {
    const [a, b, c] = corners(prefs.triangle);
    out.push([a, b], [b, c], [c, a]);
  }
  const p = prefs.protractor;
  if (shown.protractor && p.at) {
    const arm = unit(p.base + p.arm), base = unit(p.base), o = p.at, r = p.radius;
    out.push([o, [o[0] + arm[0] * r * 1.25, o[1] + arm[1] * r * 1.25]],
      [[o[0] - base[0] * r, o[1] - base[1] * r], [o[0] + base[0] * r, o[1] + base[1] * r]]);
  }
  return out;
}

/** The point nearest `pt` on the line through an edge. */
export function along(pt, [a, b]) {
  const dx = b[0] - a[0], dy = b[1] - a[1], l = dx * dx + dy * dy || 1;
  const t = ((pt[0] - a[0]) * dx + (pt[1] - a[1]) * dy) / l;
  return [a[0] + t * dx, a[1] + t * dy];
}

/** The edge within `tol` of `pt` (measured to the edge itself), nearest first; null for none. */
export function onEdge(pt, list, tol) {
  let best = null, least = tol;
  for (const edge of list) {
    const [a, b] = edge, dx = b[0] - a[0], dy = b[1] - a[1];
    const t = Math.max(0, Math.min(1, ((pt[0] - a[0]) * dx + (pt[1] - a[1]) * dy) / (dx * dx + dy * dy || 1)));
    const d = Math.hypot(pt[0] - a[0] - t * dx, pt[1] - a[1] - t * dy);
    if (d <= least) { least = d; best = edge; }
  }
  return best;
}

/** The settings the program kept, laid over the current ones: values of the wrong kind are left
 *  as they were; text that doesn't read changes nothing. */
export function readPrefs(text, prefs) {
  let kept;
  try { kept = JSON.parse(String(text)); } catch { return prefs; }
  const out = JSON.parse(JSON.stringify(prefs));
  for (const [aid, values] of Object.entries(out)) {
    const given = kept && typeof kept[aid] === "object" ? kept[aid] : {};
    for (const key of Object.keys(values)) {
      const v = given[key];
      if (key === "kind" ? v === "45" || v === "30"
        : key === "at" ? Array.isArray(v) && v.length === 2 && v.every(Number.isFinite)
        : Number.isFinite(v) && (v > 0 || key === "angle" || key === "base" || key === "arm")) values[key] = v;
    }
  }
  return out;
}

export function api(ctx) {
  const { state } = ctx;
  const layer = overSheet(ctx, "drafting"), el = layer.el;
  let prefs = JSON.parse(JSON.stringify(DEFAULTS));
  const shown = { triangle: false, protractor: false };
  const stroke = { key: "", start: null, edge: null };
  let paints = [];

  const say = () => ctx.post({ type: "drafting", triangle: shown.triangle, protractor: shown.protractor, prefs: JSON.stringify(prefs) });
  const view = (p) => ctx.toView(p);
  const ink = { stroke: "#1E88E5", fill: "none" };
  const knob = (r) => layer.svg.appendChild(el("circle", { r, fill: "#1E88E5", "fill-opacity": 0.4, stroke: "#1E88E5" }));
  const place = (node, [x, y]) => { node.setAttribute("cx", x); node.setAttribute("cy", y); };
  const label = (body, [x, y], text, size = 11) => {
    const t = body.appendChild(el("text", { x, y, "font-size": size, "font-family": "sans-serif", fill: "#0D47A1", "text-anchor": "middle", "dominant-baseline": "middle" }));
    t.textContent = text;
    return t;
  };

  /** Where an aid goes when it has no place on the shown sheet yet: about the middle of what is
   *  in view, the protractor to the left of the set square. */
  function middle(aid) {
    const v = ctx.view.getBoundingClientRect();
    const [x, y] = ctx.toPdf({ clientX: v.left + v.width / 2, clientY: v.top + v.height / 2 });
    return aid === "protractor" ? [x - prefs.protractor.radius * 1.2, y] : [x + prefs.triangle.size * 0.1, y - prefs.triangle.size / 3];
  }

  function triangle() {
    const t = prefs.triangle, body = layer.svg.appendChild(el("g", ink));
    const grip = knob(8), turn = knob(6);
    const kind = layer.svg.appendChild(el("g", { "pointer-events": "all", cursor: "pointer" }));
    kind.addEventListener("pointerdown", (e) => e.stopPropagation());
    kind.addEventListener("click", () => { t.kind = t.kind === "45" ? "30" : "45"; paint(); say(); });
    let grabbed = null;
    dragging(ctx, grip, (to) => {
      grabbed = grabbed || [to[0] - t.at[0], to[1] - t.at[1]];
      t.at = [to[0] - grabbed[0], to[1] - grabbed[1]];
      paint();
    }, () => { grabbed = null; say(); });
    dragging(ctx, turn, (to, e) => { t.angle = snap(towards(t.at, to), e.shiftKey ? 15 : 0.5); paint(); }, say);
    return () => {
      const [a, b, c] = corners(t).map(view), mid = [(a[0] + b[0] + c[0]) / 3, (a[1] + b[1] + c[1]) / 3];
      const inner = [a, b, c].map((p) => [mid[0] + (p[0] - mid[0]) * 0.45, mid[1] + (p[1] - mid[1]) * 0.45]);
      body.replaceChildren(
        el("polygon", { points: [a, b, c].join(" "), fill: "#1E88E5", "fill-opacity": 0.1 }),
        el("polygon", { points: inner.join(" ") }));
      const at = (p) => [p[0] + (mid[0] - p[0]) * 0.25, p[1] + (mid[1] - p[1]) * 0.25];
      label(body, at(b), t.kind === "45" ? "45°" : "30°");
      label(body, at(c), t.kind === "45" ? "45°" : "60°");
      kind.replaceChildren();
      label(kind, [mid[0], mid[1] + 18], t.kind === "45" ? "45° / 45°" : "30° / 60°", 10);
      place(grip, mid);
      place(turn, b);
    };
  }

  function protractor() {
    const p = prefs.protractor, body = layer.svg.appendChild(el("g", ink));
    const grip = knob(7), arm = knob(6), base = knob(6);
    dragging(ctx, grip, (to) => { p.at = to; paint(); }, say);
    dragging(ctx, arm, (to, e) => { p.arm = snap(towards(p.at, to) - p.base, e.shiftKey ? 5 : 0.5); paint(); }, say);
    dragging(ctx, base, (to, e) => { p.base = snap(towards(p.at, to), e.shiftKey ? 15 : 0.5); paint(); }, say);
    const reading = layer.svg.appendChild(el("g", { "pointer-events": "all", cursor: "text" }));
    reading.addEventListener("pointerdown", (e) => e.stopPropagation());
    reading.addEventListener("dblclick", () => {
      const box = reading.getBoundingClientRect(), input = document.createElement("input");
      Object.assign(input.style, { position: "fixed", left: box.left + "px", top: box.top + "px", width: "64px", font: "12px sans-serif" });
      input.value = String(p.arm);
      document.body.appendChild(input);
      input.select();
      const done = (keep) => {
        const typed = parseFloat(input.value);
        input.remove();
        if (keep && Number.isFinite(typed)) { p.arm = snap(typed, 0.1); paint(); say(); }
      };
      input.addEventListener("keydown", (e) => { if (e.key === "Enter") done(true); if (e.key === "Escape") done(false); e.stopPropagation(); });
      input.addEventListener("blur", () => done(false));
    });
    return () => {
      const o = p.at, r = p.radius, point = (deg, k) => view([o[0] + unit(deg)[0] * r * k, o[1] + unit(deg)[1] * r * k]);
      const rim = Array.from({ length: 37 }, (_, i) => point(p.base + i * 5, 1));
      const parts = [el("polygon", { points: rim.join(" "), fill: "#1E88E5", "fill-opacity": 0.1 })];
      for (let d = 0; d <= 180; d += 5) {
        const [a, b] = [point(p.base + d, 1), point(p.base + d, d % 10 ? 0.95 : 0.9)];
        parts.push(el("line", { x1: a[0], y1: a[1], x2: b[0], y2: b[1] }));
      }
      const [c, end] = [view(o), point(p.base + p.arm, 1.25)];
      parts.push(el("line", { x1: c[0], y1: c[1], x2: end[0], y2: end[1], "stroke-width": 1.5 }));
      body.replaceChildren(...parts);
      for (let d = 0; d <= 180; d += 30) label(body, point(p.base + d, 0.8), String(d), 9);
      reading.replaceChildren();
      label(reading, point(p.base + p.arm, 1.42), `${+p.arm.toFixed(1)}°`, 12);
      place(grip, c);
      place(arm, end);
      place(base, point(p.base, 1.1));
    };
  }

  /** Lays the shown aids over the sheet afresh. */
  function draw() {
    layer.fit();
    paints = [];
    if (!state.page || !state.viewport) return;
    for (const aid of Object.keys(shown)) if (shown[aid] && !prefs[aid].at) prefs[aid].at = middle(aid);
    if (shown.triangle) paints.push(triangle());
    if (shown.protractor) paints.push(protractor());
    paint();
  }

  function paint() {
    for (const fn of paints) fn();
  }

  ctx.events.on("shown", draw);

  // A line-like stroke that starts on an edge keeps to it.
  ctx.pointerFilters.push((pt, info) => {
    if (!info || !LINEAR.has(info.tool) || !state.viewport || !(shown.triangle || shown.protractor)) return pt;
    const from = info.start || pt, at = from.join(",");
    if (stroke.key !== at) Object.assign(stroke, { key: at, start: from, edge: onEdge(from, edges(prefs, shown), 10 / state.viewport.scale) });
    return stroke.edge ? along(pt, stroke.edge) : pt;
  });

  return {
    drafting: {
      /** Shows or hides the "triangle" or the "protractor", and says so. */
      toggle(aid) {
        if (!(aid in shown)) return;
        shown[aid] = !shown[aid];
        if (shown[aid] && state.page) {
          const [x0, y0, x1, y1] = state.page.view, at = prefs[aid].at;
          if (at && (at[0] < x0 || at[0] > x1 || at[1] < y0 || at[1] > y1)) prefs[aid].at = null;
        }
        draw();
        say();
      },
      /** The settings the program kept (JSON text). */
      prefs(text) {
        prefs = readPrefs(text, prefs);
        draw();
      },
    },
  };
}
