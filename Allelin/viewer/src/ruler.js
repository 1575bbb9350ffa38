// The scale ruler (ScaleRuler.cs): a see-through ruler over the drawing, marked in the shown
// sheet's scale. Drag it to move it, drag its round end to turn and stretch it (Shift: by 15°),
// slide its marker along it to read a distance. While it shows, a stroke begun on its edge runs
// along the edge, and with Constrain on, pen and line strokes keep parallel, square or at 45° to
// it (Tab frees the line being drawn, and back). The program hears "ruler" ({ on, constrain,
// length }) and sends back the remembered switch and length (prefs).

const SVG = "http://www.w3.org/2000/svg";
/** The tools whose strokes the ruler holds; the point tools turn from their last point. */
const STROKES = new Set(["pen", "highlight", "line", "arrow", "polyline", "measureLength", "measurePolylength"]);
const FROM_LAST = new Set(["polyline", "measureLength", "measurePolylength"]);
const REACH = 10;        // CSS px from the edge a stroke may start and still run along it
const BAND = 34;         // the ruler's width in CSS px

/** A round step for `span`: 1, 2 or 5 times a power of ten. */
export function niceStep(span) {
  if (!(span > 0)) return 1;
  const power = 10 ** Math.floor(Math.log10(span)), lead = span / power;
  return (lead < 1.5 ? 1 : lead < 3.5 ? 2 : lead < 7.5 ? 5 : 10) * power;
}

/** `p` held to the ray from `from` nearest its own direction among `angle` + k·45°. */
export function constrain(p, from, angle) {
  const dx = p[0] - from[0], dy = p[1] - from[1];
  const step = Math.PI / 4, turn = angle + Math.round((Math.atan2(dy, dx) - angle) / step) * step;
  const along = dx * Math.cos(turn) + dy * Math.sin(turn);
  return [from[0] + along * Math.cos(turn), from[1] + along * Math.sin(turn)];
}

/** The scale ruler's functions (window.allelin.ruler). `scale()`: the shown sheet's scale;
 *  `text(value, scale)`: a length as written; `perPoint(scale)`: world units a point stands for. */
export function ruler(ctx, { scale, text, perPoint }) {
  const { post, state } = ctx;
  const r = { on: false, constrain: false, length: null, at: null, angle: 0, mark: 0, page: -1 };
  let loose = false, drag = null;

  const layer = document.createElementNS(SVG, "svg");
  layer.style.cssText = "position:absolute;overflow:visible;pointer-events:none;touch-action:none";
  ctx.paper.appendChild(layer);

  const say = () => post({ type: "ruler", on: r.on, constrain: r.constrain, ...(r.length > 0 ? { length: r.length } : {}) });
  const dir = () => [Math.cos(r.angle), Math.sin(r.angle)];
  const paperLength = () => r.length / perPoint(scale());
  const pointAt = (along) => [r.at[0] + dir()[0] * along, r.at[1] + dir()[1] * along];

  /** Lays the ruler over the middle of what shows of the sheet, at a round length a third of
   *  the sheet's width unless one is set. */
  function place() {
    const s = scale(), width = state.viewport.width / state.viewport.scale;
    if (!(r.length > 0)) r.length = niceStep((width / 3) * perPoint(s));
    const box = ctx.view.getBoundingClientRect();
    const middle = ctx.toPdf({ clientX: box.left + box.width / 2, clientY: box.top + box.height / 2 });
    r.angle = 0;
    r.at = [middle[0] - paperLength() / 2, middle[1]];
    r.mark = 0;
    r.page = state.pageIndex;
  }

  function draw() {
    layer.style.left = ctx.canvas.offsetLeft + "px";
    layer.style.top = ctx.canvas.offsetTop + "px";
    if (!r.on || !state.viewport || r.page !== state.pageIndex) { layer.innerHTML = ""; return; }
    layer.setAttribute("width", String(Math.floor(state.viewport.width)));
    layer.setAttribute("height", String(Math.floor(state.viewport.height)));
    const s = scale();
    const a = ctx.toView(r.at), b = ctx.toView(pointAt(paperLength()));
    const span = Math.hypot(b[0] - a[0], b[1] - a[1]) || 1;
    const u = [(b[0] - a[0]) / span, (b[1] - a[1]) / span], n = [u[1], -u[0]];
    const at = (t, off = 0) => [a[0] + u[0] * t * span + n[0] * off, a[1] + u[1] * t * span + n[1] * off];
    const xy = ([x, y]) => `${x.toFixed(1)} ${y.toFixed(1)}`;
    const parts = [`<path data-ruler="body" d="M${xy(at(0))}L${xy(at(1))}L${xy(at(1, BAND))}L${xy(at(0, BAND))}Z" style="fill:rgba(255,244,190,0.72);stroke:#8a6d00;stroke-width:1;cursor:move;pointer-events:all"/>`];
    const step = niceStep(r.length / 8), minor = step / (String(step)[0] === "2" ? 4 : 5);
    let ticks = "";
    for (let v = 0, i = 0; v <= r.length + 1e-9 && i < 400; i++, v = i * minor) {
      const major = i % Math.round(step / minor) === 0;
      ticks += `M${xy(at(v / r.length))}L${xy(at(v / r.length, major ? 12 : 6))}`;
      if (major) {
        const [x, y] = at(v / r.length, 22);
        parts.push(`<text x="${x.toFixed(1)}" y="${y.toFixed(1)}" style="font:10px sans-serif;fill:#4a3b00;text-anchor:middle;dominant-baseline:middle">${Number(v.toFixed(4))}</text>`);
      }
    }
    parts.push(`<path d="${ticks}" style="stroke:#4a3b00;stroke-width:1;fill:none"/>`);
    const m = at(r.mark / r.length), tip = at(r.mark / r.length, -10);
    parts.push(`<path data-ruler="mark" d="M${xy(m)}L${xy([tip[0] - u[0] * 6, tip[1] - u[1] * 6])}L${xy([tip[0] + u[0] * 6, tip[1] + u[1] * 6])}Z" style="fill:#1a73e8;cursor:ew-resize;pointer-events:all"/>`);
    const [lx, ly] = at(r.mark / r.length, -20);
    parts.push(`<text x="${lx.toFixed(1)}" y="${ly.toFixed(1)}" style="font:bold 11px sans-serif;fill:#1a73e8;text-anchor:middle;paint-order:stroke;stroke:#fff;stroke-width:3">${escape(text(r.mark, s))}</text>`);
    const [ex, ey] = at(1, BAND / 2);
    parts.push(`<circle data-ruler="end" cx="${ex.toFixed(1)}" cy="${ey.toFixed(1)}" r="7" style="fill:#fff;stroke:#8a6d00;stroke-width:1.5;cursor:grab;pointer-events:all"/>`);
    layer.innerHTML = parts.join("");
  }

  const escape = (t) => String(t).replace(/[&<>"]/g, (c) => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;" })[c]);

  layer.addEventListener("pointerdown", (e) => {
    const kind = e.target.getAttribute && e.target.getAttribute("data-ruler");
    if (!kind || e.button !== 0) return;
    e.preventDefault();
    e.stopPropagation();
    layer.setPointerCapture(e.pointerId);
    drag = { kind, from: ctx.toPdf(e), at: r.at, length: r.length };
  });
  layer.addEventListener("pointermove", (e) => {
    if (!drag) return;
    const p = ctx.toPdf(e), [dx, dy] = dir();
    if (drag.kind === "body") r.at = [drag.at[0] + p[0] - drag.from[0], drag.at[1] + p[1] - drag.from[1]];
    else if (drag.kind === "mark") r.mark = Math.max(0, Math.min(r.length, ((p[0] - r.at[0]) * dx + (p[1] - r.at[1]) * dy) * perPoint(scale())));
    else {
      let angle = Math.atan2(p[1] - r.at[1], p[0] - r.at[0]);
      if (e.shiftKey) angle = Math.round(angle / (Math.PI / 12)) * (Math.PI / 12);
      r.angle = angle;
      r.length = Math.max(0.01, Math.round(Math.hypot(p[0] - r.at[0], p[1] - r.at[1]) * perPoint(scale()) * 100) / 100);
      r.mark = Math.min(r.mark, r.length);
    }
    draw();
  });
  const drop = () => {
    if (drag && drag.length !== r.length) say();
    drag = null;
  };
  layer.addEventListener("pointerup", drop);
  layer.addEventListener("pointercancel", drop);

  // A stroke begun on the edge runs along it; with Constrain on, strokes keep to the ruler's
  // directions.
  ctx.pointerFilters.push((p, { tool, start, last }) => {
    if (!r.on || r.page !== state.pageIndex || !STROKES.has(tool) || !state.viewport) return p;
    const [dx, dy] = dir();
    const onEdge = (q) => Math.abs((q[0] - r.at[0]) * dy - (q[1] - r.at[1]) * dx) * state.viewport.scale <= REACH;
    const from = FROM_LAST.has(tool) ? last : start;
    if (from ? onEdge(start) && onEdge(from) : onEdge(p)) {
      const along = (p[0] - r.at[0]) * dx + (p[1] - r.at[1]) * dy;
      return pointAt(along);
    }
    return from && r.constrain && !loose ? constrain(p, from, r.angle) : p;
  });
  document.addEventListener("keydown", (e) => {
    if (e.key !== "Tab" || !r.on || !r.constrain || e.ctrlKey || e.altKey) return;
    e.preventDefault();
    loose = !loose;
  }, true);
  ctx.model.on(() => { loose = false; draw(); });
  ctx.events.on("shown", () => {
    if (r.on && r.page !== state.pageIndex) place();
    draw();
  });

  return {
    /** Shows or hides the ruler. */
    toggle: () => {
      r.on = !r.on;
      if (r.on && state.viewport && (!r.at || r.page !== state.pageIndex)) place();
      draw();
      say();
      return r.on;
    },
    /** Turns Constrain to Ruler on or off. */
    constrain: () => {
      r.constrain = !r.constrain;
      loose = false;
      say();
      return r.constrain;
    },
    /** The remembered switch and length ({ constrain, length: null for none }). */
    prefs: (prefs) => {
      if (!prefs || typeof prefs !== "object") return;
      if (typeof prefs.constrain === "boolean") r.constrain = prefs.constrain;
      if (Number(prefs.length) > 0) r.length = Number(prefs.length);
      draw();
    },
  };
}
