// Perspective and grid guides over the sheet, on screen only (PerspectiveGuides.cs): one kind
// shown at a time or none (guides.set), the vanishing points and the horizon dragged by their
// handles, Pen and Line strokes kept to the guide's lines while holding is on (guides.hold; Shift
// as a stroke starts draws freely), the guides put back (guides.reset) and copied onto the sheet
// as thin lines on a Drawing Guides layer (guides.addAsMarkups). Each change says "guides"
// ({ on, kind, hold }).

import { newId } from "./marks.js";

const NS = "http://www.w3.org/2000/svg";

/** The guide kinds, as the program names them. */
export const KINDS = ["1pt", "2pt", "3pt", "iso", "tri"];
/** The layer guides copied as markups go on. */
export const LAYER = "Drawing Guides";
/** The tools whose strokes keep to the guides. */
const HELD = new Set(["pen", "line"]);

/** A guide's points on a sheet [x0, y0, x1, y1] (PDF space): the vanishing points (the first two
 *  on the horizon) or, for a grid, its origin and spacing. */
export function defaults(kind, [x0, y0, x1, y1]) {
  const w = x1 - x0, h = y1 - y0, at = (fx, fy) => [x0 + fx * w, y0 + fy * h];
  if (kind === "1pt") return { points: [at(0.5, 0.55)] };
  if (kind === "2pt") return { points: [at(0.1, 0.55), at(0.9, 0.55)] };
  if (kind === "3pt") return { points: [at(0.1, 0.6), at(0.9, 0.6), at(0.5, 0.05)] };
  return { points: [at(0.5, 0.5)], spacing: 36 };
}

const unit = (deg) => [Math.cos((deg * Math.PI) / 180), Math.sin((deg * Math.PI) / 180)];
const GRID_ANGLES = { iso: [30, 90, 150], tri: [0, 60, 120] };

/** The directions a stroke from `from` may keep to: toward each vanishing point, the horizon and
 *  the upright where the kind has them, or the grid's angles. */
export function directions(kind, guide, from) {
  if (GRID_ANGLES[kind]) return GRID_ANGLES[kind].map(unit);
  const toward = guide.points.map(([x, y]) => {
    const dx = x - from[0], dy = y - from[1], d = Math.hypot(dx, dy) || 1;
    return [dx / d, dy / d];
  });
  if (kind === "1pt") return [...toward, [1, 0], [0, 1]];
  if (kind === "2pt") return [...toward, [0, 1]];
  return toward;
}

/** `pt` kept to the line through `from` whose direction is nearest to from → pt. */
export function keep(from, pt, dirs) {
  const dx = pt[0] - from[0], dy = pt[1] - from[1];
  let best = dirs[0], most = -1;
  for (const d of dirs) {
    const c = Math.abs(dx * d[0] + dy * d[1]);
    if (c > most) { most = c; best = d; }
  }
  const t = dx * best[0] + dy * best[1];
  return [from[0] + t * best[0], from[1] + t * best[1]];
}

/** The part of the line p + t·d inside box [x0, y0, x1, y1], t ≥ 0 for a ray; null outside. */
export function clip(p, d, [x0, y0, x1, y1], ray) {
  let lo = ray ? 0 : -Infinity, hi = Infinity;
  for (const [q, dq, a, b] of [[p[0], d[0], x0, x1], [p[1], d[1], y0, y1]]) {
    if (Math.abs(dq) < 1e-12) { if (q < a || q > b) return null; continue; }
    const t0 = (a - q) / dq, t1 = (b - q) / dq;
    lo = Math.max(lo, Math.min(t0, t1));
    hi = Math.min(hi, Math.max(t0, t1));
  }
  return lo < hi ? [[p[0] + lo * d[0], p[1] + lo * d[1]], [p[0] + hi * d[0], p[1] + hi * d[1]]] : null;
}

/** The guide's lines inside a box, each [[x, y], [x, y]]: rays from each vanishing point every
 *  7.5° and the horizon, or the grid's three families of lines. */
export function lines(kind, guide, box) {
  const out = [];
  const add = (segment) => { if (segment) out.push(segment); };
  if (GRID_ANGLES[kind]) {
    const [o] = guide.points, s = guide.spacing || 36;
    const reach = Math.hypot(box[2] - box[0], box[3] - box[1]) + Math.hypot(o[0] - box[0], o[1] - box[1]);
    for (const angle of GRID_ANGLES[kind]) {
      const d = unit(angle), n = [-d[1], d[0]];
      for (let k = -Math.ceil(reach / s); k <= reach / s; k++) add(clip([o[0] + k * s * n[0], o[1] + k * s * n[1]], d, box, false));
    }
    return out;
  }
  const [a, b] = guide.points;
  add(clip(a, b ? [b[0] - a[0], b[1] - a[1]] : [1, 0], box, false));
  for (const p of guide.points) for (let angle = 0; angle < 360; angle += 7.5) add(clip(p, unit(angle), box, true));
  return out;
}

/** A guide with one handle moved: a vanishing point on the horizon takes the horizon with it;
 *  the horizon handle moves the horizon alone; a grid moves its origin. */
export function moved(kind, guide, handle, to) {
  const points = guide.points.map((p) => [...p]);
  if (handle === "horizon") for (const p of points.slice(0, 2)) p[1] = to[1];
  else {
    points[handle] = [...to];
    if (handle < 2 && points.length > 1 && !GRID_ANGLES[kind]) for (const p of points.slice(0, 2)) p[1] = to[1];
  }
  return { ...guide, points };
}

const svgEl = (tag, attrs = {}) => {
  const el = document.createElementNS(NS, tag);
  for (const [k, v] of Object.entries(attrs)) el.setAttribute(k, v);
  return el;
};

/** An SVG of an area's own over the shown sheet, drawn in its CSS pixels: `fit()` lays it over
 *  the canvas again and empties it. Only what sets pointer-events takes the pointer. */
export function overSheet(ctx, name) {
  const svg = svgEl("svg", { class: name });
  Object.assign(svg.style, { position: "absolute", pointerEvents: "none", overflow: "visible" });
  ctx.paper.appendChild(svg);
  return {
    svg,
    el: svgEl,
    fit() {
      const c = ctx.canvas;
      Object.assign(svg.style, { left: c.offsetLeft + "px", top: c.offsetTop + "px" });
      svg.setAttribute("width", parseFloat(c.style.width) || c.width);
      svg.setAttribute("height", parseFloat(c.style.height) || c.height);
      svg.replaceChildren();
    },
  };
}

/** Drags a handle: fn(pdfPoint, event) on each move, done() once let go. */
export function dragging(ctx, handle, fn, done) {
  handle.setAttribute("pointer-events", "all");
  handle.style.cursor = "move";
  handle.addEventListener("pointerdown", (e) => {
    e.preventDefault();
    e.stopPropagation();
    handle.setPointerCapture(e.pointerId);
    const move = (m) => fn(ctx.toPdf(m), m);
    const up = () => {
      handle.removeEventListener("pointermove", move);
      handle.removeEventListener("pointerup", up);
      handle.removeEventListener("pointercancel", up);
      if (done) done();
    };
    handle.addEventListener("pointermove", move);
    handle.addEventListener("pointerup", up);
    handle.addEventListener("pointercancel", up);
  });
}

export function api(ctx) {
  const { model, state } = ctx;
  const layer = overSheet(ctx, "guides");
  let kind = null, last = null, hold = true, group = null, handles = [];
  const guides = new Map();   // "index:kind" → the guide on that sheet
  const stroke = { key: "", start: null, free: false, dir: null };

  const sheet = () => state.page.view;
  const key = () => state.pageIndex + ":" + kind;
  const guide = () => {
    if (!guides.has(key())) guides.set(key(), defaults(kind, sheet()));
    return guides.get(key());
  };
  const say = () => ctx.post({ type: "guides", on: !!kind, kind: kind || last, hold });

  /** Lays the guide's lines and handles over the sheet afresh. */
  function draw() {
    layer.fit();
    handles = [];
    if (!kind || !state.page || !state.viewport) return;
    const style = { fill: "#1E88E5", "fill-opacity": 0.35, stroke: "#1E88E5" };
    group = layer.svg.appendChild(svgEl("g", { stroke: "#1E88E5", "stroke-width": 0.75, "stroke-opacity": 0.55, fill: "none" }));
    const which = [...guide().points.keys(), ...(GRID_ANGLES[kind] ? [] : ["horizon"])];
    handles = which.map((h) => {
      const el = layer.svg.appendChild(h === "horizon" ? svgEl("rect", { width: 12, height: 12, ...style }) : svgEl("circle", { r: 7, ...style }));
      dragging(ctx, el, (to) => { guides.set(key(), moved(kind, guide(), h, to)); paint(); });
      return [h, el];
    });
    paint();
  }

  /** Draws the lines again and puts the handles where the guide's points are. */
  function paint() {
    const g = guide(), view = (p) => ctx.toView(p);
    group.replaceChildren(...lines(kind, g, sheet()).map(([a, b]) => {
      const [p, q] = [view(a), view(b)];
      return svgEl("line", { x1: p[0], y1: p[1], x2: q[0], y2: q[1] });
    }));
    for (const [h, el] of handles) {
      if (h === "horizon") {
        const [x, y] = view([sheet()[0], g.points[0][1]]);
        el.setAttribute("x", x - 6);
        el.setAttribute("y", y - 6);
      } else {
        const [x, y] = view(g.points[h]);
        el.setAttribute("cx", x);
        el.setAttribute("cy", y);
      }
    }
  }

  ctx.events.on("shown", draw);
  ctx.events.on("open", () => { guides.clear(); });
  /** The shown perspective guide's first vanishing point in PDF space (Warp to Perspective); null
   *  with no guide or a grid. */
  ctx.vanishingPoint = () => (kind && !GRID_ANGLES[kind] && state.page ? guide().points[0] : null);

  // A held stroke keeps to the guide's lines: a line to the direction nearest the pointer, a pen
  // stroke to the one it first sets off in. Shift held as it starts leaves it free.
  ctx.pointerFilters.push((pt, info) => {
    if (!kind || !hold || !info || !HELD.has(info.tool) || !state.page) return pt;
    const from = info.start || pt, at = from.join(",");
    if (stroke.key !== at) Object.assign(stroke, { key: at, start: from, free: !!(info.event && info.event.shiftKey), dir: null });
    if (stroke.free || (pt[0] === from[0] && pt[1] === from[1])) return pt;
    const dirs = directions(kind, guide(), from);
    if (info.tool !== "pen") return keep(from, pt, dirs);
    if (!stroke.dir) {
      if (Math.hypot(pt[0] - from[0], pt[1] - from[1]) * state.viewport.scale < 6) return pt;
      const kept = keep(from, pt, dirs), d = Math.hypot(kept[0] - from[0], kept[1] - from[1]) || 1;
      stroke.dir = [[(kept[0] - from[0]) / d, (kept[1] - from[1]) / d]];
    }
    return keep(from, pt, stroke.dir);
  });

  return {
    guides: {
      /** Shows a kind of guide, or hides it when it is the one shown. */
      set(name) {
        if (!KINDS.includes(name)) return;
        kind = kind === name ? null : name;
        last = name;
        draw();
        say();
      },
      /** Turns keeping strokes to the guides on or off. */
      hold() {
        hold = !hold;
        say();
      },
      /** Puts the shown guide back where it starts on this sheet. */
      reset() {
        if (!kind || !state.page) return;
        guides.delete(key());
        draw();
        say();
      },
      /** Copies the guide's lines in view onto the sheet as thin lines on the Drawing Guides
       *  layer, as one step. */
      addAsMarkups() {
        if (!kind || !state.page) return;
        const view = ctx.view.getBoundingClientRect(), box = ctx.canvas.getBoundingClientRect();
        const left = Math.max(view.left, box.left), right = Math.min(view.right, box.right);
        const top = Math.max(view.top, box.top), bottom = Math.min(view.bottom, box.bottom);
        if (left >= right || top >= bottom) return;
        const [ax, ay] = ctx.toPdf({ clientX: left, clientY: bottom }), [bx, by] = ctx.toPdf({ clientX: right, clientY: top });
        const seen = [Math.min(ax, bx), Math.min(ay, by), Math.max(ax, bx), Math.max(ay, by)];
        model.change("edit", () => {
          let target = model.layers.find((l) => l.name === LAYER);
          if (!target) model.layers.push(target = { id: newId(), name: LAYER, visible: true, locked: false });
          for (const points of lines(kind, guide(), seen))
            model.put({ ...model.make("line", state.pageIndex, { points }, { stroke: "#1E88E5", width: 0.5, opacity: 1 }), layer: target.id });
        });
      },
    },
  };
}
