// Trace paper (window.allelin.trace): sheets of tracing paper laid over a sheet of the drawing,
// each a markup layer of its own (its name is the layer's), so that while one is active what is
// drawn lands on it. A sheet can be shown or hidden (or shown alone), tinted, faded, dim the
// drawing under it or not, be clipped to a region, moved and turned with its markups, locked,
// stacked, merged down, onto another sheet or onto the drawing, duplicated, copied to other pages
// and documents, and exported on its own. The sheets are kept with the layers in the model, so
// Save keeps them; the program hears each change as the "trace" message (TraceState) and each
// clip drawn as "traceClip".

import { newId } from "./marks.js";
import { bounds, mapGeometry, rotate, translate, union } from "./geometry.js";
import { forUnit, perPoint } from "./measure.js";
import { boxed } from "./overlay.js";
import { Model } from "./marks.js";
import { writePdf } from "./save.js";
import { flattenAnnotations, loadPdf, dropAttachments, MARKUPS_FILE } from "./docwrite.js";
import { writeMarkups } from "./annots.js";

/** The tints a sheet comes in, and their colours. */
const TINTS = { yellow: "#FFF3B0", white: "#FFFFFF" };
const SVG = "http://www.w3.org/2000/svg";
/** The round handle that turns a sheet being adjusted: how far above the sheet, how big (pixels). */
const HANDLE = 24, GRIP = 7;

/** A name not among `names`: `base`, else "base (2)", "base (3)"… */
export function unique(base, names) {
  const taken = new Set(names);
  if (!taken.has(base)) return base;
  for (let n = 2; ; n++) if (!taken.has(`${base} (${n})`)) return `${base} (${n})`;
}

/** A markup moved by (dx, dy), then turned by `degrees` about `about`: a box keeps its shape and
 *  turns by its rotation, anything drawn of points turns point by point. */
export function moved(m, dx, dy, degrees = 0, about = [0, 0]) {
  let geometry = translate(m.geometry, dx, dy);
  const style = { ...(m.style || {}) };
  if (degrees) {
    if (boxed({ geometry })) {
      const [x0, y0, x1, y1] = geometry.rect;
      const [cx, cy] = [(x0 + x1) / 2, (y0 + y1) / 2];
      const a = (degrees * Math.PI) / 180, c = Math.cos(a), s = Math.sin(a);
      const [nx, ny] = [about[0] + (cx - about[0]) * c - (cy - about[1]) * s, about[1] + (cx - about[0]) * s + (cy - about[1]) * c];
      const { rect, ...rest } = geometry;
      geometry = { ...rotate(rest, degrees, about[0], about[1]), rect: [x0 + nx - cx, y0 + ny - cy, x1 + nx - cx, y1 + ny - cy] };
      style.rotation = ((Number(style.rotation) || 0) + degrees) % 360;
    } else geometry = rotate(geometry, degrees, about[0], about[1]);
  }
  return { ...m, geometry, style };
}

/**
 * What a merge would do (TraceSheetResult): `stack` the page's sheets bottom first ({ id, name,
 * visible, trace }); `kind` "down" (into the sheet under it), "visible" (every shown sheet into
 * the lowest shown one) or "drawing" (its markups onto the drawing). Answers { ok, reason,
 * target, sources, targetName, tintsDiffer }.
 */
export function mergePlan(stack, id, kind) {
  const at = stack.findIndex((s) => s.id === id);
  if (at < 0) return { ok: false, reason: "There is no such trace sheet." };
  const look = (s) => `${s.trace.tint}|${s.trace.opacity}|${!!s.trace.dim}`;
  if (kind === "drawing") return { ok: true, target: null, sources: [stack[at]], targetName: "", tintsDiffer: false };
  if (kind === "down") {
    if (at === 0) return { ok: false, reason: "There is no sheet under this one to merge into." };
    const target = stack[at - 1], sources = [stack[at]];
    return { ok: true, target, sources, targetName: target.name, tintsDiffer: look(target) !== look(sources[0]) };
  }
  const shown = stack.filter((s) => s.shown);
  if (shown.length < 2) return { ok: false, reason: "Show two sheets or more on this page to merge them." };
  const [target, ...sources] = shown;
  return { ok: true, target, sources, targetName: target.name, tintsDiffer: sources.some((s) => look(s) !== look(target)) };
}

/** How much bigger a sheet's markups draw on a sheet of another scale, drawn to real size: its
 *  points per real length over the other's (1 where either has none). */
export function realScale(from, to) {
  if (!from || !to) return 1;
  const k = perPoint(forUnit("in", from)) / perPoint(forUnit("in", to));
  return Number.isFinite(k) && k > 0 ? k : 1;
}

export function traceApi(ctx) {
  const { model, state, post, paper } = ctx;
  /** The view's own: the sheet drawn on, what the pointer does ("adjust", "clip"), the sheet shown
   *  alone, which sheets exports take, and the layer drawing went on before a sheet was active. */
  let active = null, mode = null, modeId = null, solo = null, exportMode = "visible", before = "";
  let clipKind = "rect", draft = null, gesture = null;
  /** The sheets' boxes ([x0, y0, x1, y1], PDF points), read after each open. */
  let views = [];

  // The papers between the drawing and the markups: one picture a sheet, so that each blends
  // with what lies under it (multiplied, or laid over it when it dims the drawing).
  const layer = document.createElement("div");
  layer.setAttribute("style", "position:absolute;left:16px;top:16px;pointer-events:none");
  paper.insertBefore(layer, paper.querySelector("#marks"));

  const all = () => model.layers.filter((l) => l.trace);
  const find = (id) => all().find((l) => l.id === id) || null;
  /** A page's sheets, bottom first. */
  const stack = (page = state.pageIndex) => all().filter((l) => l.trace.page === page);
  const shows = (s) => s.trace.visible !== false && (!solo || solo === s.id);
  const markupsOf = (s) => model.markups.filter((m) => m.layer === s.name && m.page === s.trace.page);
  const boxOf = (page) => views[page] || [0, 0, 612, 792];
  const sizeOf = (page) => { const [x0, y0, x1, y1] = boxOf(page); return [x1 - x0, y1 - y0]; };
  const middle = (page) => { const [x0, y0, x1, y1] = boxOf(page); return [(x0 + x1) / 2, (y0 + y1) / 2]; };
  const centre = (s) => { const [x, y] = middle(s.trace.page); return [x + s.trace.shift[0], y + s.trace.shift[1]]; };
  const json = (o) => JSON.stringify(o);

  /** The program hears the shown sheet's trace state. */
  function report() {
    const list = stack();
    const drawing = active && find(active);
    post({
      type: "trace", page: state.pageIndex, active: active || "", mode: mode || "", modeId: modeId || "", exportMode,
      sheets: [...list].reverse().map((s) => ({
        id: s.id, name: s.name, visible: shows(s), own: s.trace.visible !== false, tint: s.trace.tint, colour: s.trace.colour,
        opacity: s.trace.opacity, dim: !!s.trace.dim, clip: s.trace.clip ? s.trace.clip.kind : "", markups: markupsOf(s).length, locked: !!s.locked,
      })),
      allSheets: all().length, allShown: all().filter(shows).length, solo: solo || "",
      drawingOn: drawing && !drawing.locked ? drawing.id : "",
    });
  }

  /** The sheets' markups shown or hidden with them (the layers area's eyes). */
  function showMarkups() {
    for (const s of all()) window.allelin.setLayerVisible(s.id, shows(s));
  }

  /** Draws the shown sheet's papers between the drawing and the markups. */
  function paint() {
    layer.replaceChildren();
    const v = state.viewport;
    if (!v) return;
    const picture = (blend) => {
      const svg = document.createElementNS(SVG, "svg");
      svg.setAttribute("width", String(Math.floor(v.width)));
      svg.setAttribute("height", String(Math.floor(v.height)));
      svg.setAttribute("style", `position:absolute;left:0;top:0;overflow:visible;mix-blend-mode:${blend}`);
      layer.append(svg);
      return svg;
    };
    const shape = (tag, attributes) => {
      const el = document.createElementNS(SVG, tag);
      for (const [k, val] of Object.entries(attributes)) el.setAttribute(k, String(val));
      return el;
    };
    const toView = (p) => ctx.toView(p).map((n) => n.toFixed(1)).join(",");
    const marks = picture("normal");
    for (const s of stack().filter(shows)) {
      const live = gesture && gesture.id === s.id ? gesture : { dx: 0, dy: 0, turn: 0 };
      const [x0, y0, x1, y1] = boxOf(s.trace.page), c = centre(s);
      const place = (p) => moved({ geometry: { points: [p] } }, live.dx, live.dy, live.turn, [c[0] + live.dx, c[1] + live.dy]).geometry.points[0];
      const corners = moved({ geometry: { points: [[x0, y0], [x1, y0], [x1, y1], [x0, y1]] } }, s.trace.shift[0], s.trace.shift[1], s.trace.turn, c).geometry.points.map(place);
      const svg = picture(s.trace.dim ? "normal" : "multiply");
      const sheet = shape("polygon", { points: corners.map(toView).join(" "), fill: s.trace.colour, "fill-opacity": s.trace.opacity });
      if (s.trace.clip) {
        const clip = shape("clipPath", { id: "trace-clip-" + s.id });
        clip.append(shape("polygon", { points: s.trace.clip.points.map(place).map(toView).join(" ") }));
        svg.append(clip);
        sheet.setAttribute("clip-path", `url(#trace-clip-${s.id})`);
      }
      svg.append(sheet);
      if (mode === "adjust" && modeId === s.id) {
        const [hx, hy] = handleAt(s, live);
        marks.append(shape("polygon", { points: corners.map(toView).join(" "), style: "fill:none;stroke:#1a73e8;stroke-width:1.5;stroke-dasharray:6 4" }),
          shape("circle", { cx: hx, cy: hy, r: GRIP, fill: "#fff", stroke: "#1a73e8", "stroke-width": 1.5 }));
      }
    }
    if (draft && draft.points.length) {
      marks.append(shape("polygon", { points: draft.points.map(toView).join(" "), style: "fill:rgba(26,115,232,0.1);stroke:#1a73e8;stroke-width:1;stroke-dasharray:4 3" }));
    }
    layer.append(marks);
  }

  /** Where the turning handle of a sheet being adjusted is, in view pixels: above its top edge. */
  function handleAt(s, live = { dx: 0, dy: 0, turn: 0 }) {
    const [x0, , x1, y1] = boxOf(s.trace.page), c = centre(s);
    const top = moved({ geometry: { points: [[(x0 + x1) / 2, y1]] } }, s.trace.shift[0] + live.dx, s.trace.shift[1] + live.dy, s.trace.turn + live.turn, [c[0] + live.dx, c[1] + live.dy]).geometry.points[0];
    const [x, y] = ctx.toView(top);
    const [cx, cy] = ctx.toView([c[0] + live.dx, c[1] + live.dy]);
    const d = Math.hypot(x - cx, y - cy) || 1;
    return [x + ((x - cx) / d) * HANDLE, y + ((y - cy) / d) * HANDLE];
  }

  const refresh = () => { paint(); report(); };

  /** One undoable change of the sheets (their layers) and their markups. */
  const change = (fn) => { const answer = model.change("trace", fn); refresh(); return answer; };

  /** Draws on a sheet (its layer the current one), or on the drawing (null). */
  function activate(id) {
    const s = id && find(id);
    if (!active) before = model.layer;
    active = s ? s.id : null;
    model.layer = s && !s.locked ? s.name : before;
    if (!s && mode) { mode = null; modeId = null; }
    refresh();
  }

  /** Moves a sheet with its markups and its clip by (dx, dy), then turns it by `degrees`. */
  function shift(s, dx, dy, degrees) {
    change(() => {
      const c = centre(s), about = [c[0] + dx, c[1] + dy];
      for (const m of markupsOf(s)) model.put(moved(m, dx, dy, degrees, about));
      if (s.trace.clip) s.trace.clip.points = moved({ geometry: { points: s.trace.clip.points } }, dx, dy, degrees, about).geometry.points;
      s.trace.shift = [s.trace.shift[0] + dx, s.trace.shift[1] + dy];
      s.trace.turn = ((s.trace.turn + degrees) % 360 + 360) % 360;
    });
  }

  /** The sheet's markups as copies on another sheet (layer `name`, page `page`), each point
   *  through `map`. */
  const copies = (markups, name, page, map = (p) => p) => markups.map((m) => ({
    ...JSON.parse(JSON.stringify(m)), id: newId(), layer: name, page, geometry: mapGeometry(m.geometry, map),
    author: model.author || m.author, created: new Date().toISOString(), modified: new Date().toISOString(),
  }));

  /** A new sheet's layer, from another's look. */
  const sheetLike = (trace, name, page) => ({
    id: newId(), name: unique(name, model.layers.map((l) => l.name)), locked: false,
    trace: { page, visible: true, tint: trace.tint || "yellow", colour: trace.colour || TINTS.yellow, opacity: trace.opacity ?? 0.55,
      dim: !!trace.dim, clip: trace.clip ? JSON.parse(JSON.stringify(trace.clip)) : null, shift: [...(trace.shift || [0, 0])], turn: trace.turn || 0 },
  });

  /** Puts a copied sheet ({ traceSheet, markups, page }) on each page: fitted to a page of another
   *  size, or kept at real size by the two sheets' scales. Answers the result. */
  function putSheet(copied, o) {
    const pages = (Array.isArray(o.pages) && o.pages.length ? o.pages : [state.pageIndex]).filter((p) => Number.isInteger(p) && p >= 0 && p < state.pageCount);
    if (!pages.length) return { ok: false, reason: "There is no such page in this document." };
    const t = copied.traceSheet;
    const [sw, sh] = t.size || sizeOf(copied.page), from = t.middle || middle(copied.page);
    const made = [];
    change(() => {
      for (const page of pages) {
        const [tw, th] = sizeOf(page), to = middle(page);
        const target = (model.pages[page].scales || [])[0];
        const k = o.fit === "fit" && (tw !== sw || th !== sh) ? Math.min(tw / sw, th / sh) : o.realSize ? realScale(t.scale, target) : 1;
        const map = ([x, y]) => [to[0] + (x - from[0]) * k, to[1] + (y - from[1]) * k];
        const sheet = sheetLike(t, t.name || "Trace", page);
        if (sheet.trace.clip) sheet.trace.clip.points = sheet.trace.clip.points.map(map);
        model.layers.push(sheet);
        for (const m of copies(copied.markups, sheet.name, page, map)) model.put(m, false);
        made.push(sheet);
      }
    });
    return { ok: true, sheets: made.length, note: made.length === 1 ? `“${made[0].name}” is on page ${made[0].trace.page + 1}.` : `${made.length} sheets placed.` };
  }

  /** A sheet as clipboard text: its markups (as copied markups are) with the sheet's look. */
  function clipText(s) {
    return JSON.stringify({
      kind: "allelin-markups", allelinMarkups: 1, page: s.trace.page, doc: (state.doc && state.doc.fingerprints && state.doc.fingerprints[0]) || "",
      markups: markupsOf(s), traceSheet: { ...s.trace, name: s.name, size: sizeOf(s.trace.page), middle: middle(s.trace.page), scale: (model.pages[s.trace.page].scales || [])[0] || null },
    });
  }

  function clipped(s, kind, points) {
    if (points.length < 3 || Math.abs(points.reduce((a, p, i) => a + p[0] * points[(i + 1) % points.length][1] - points[(i + 1) % points.length][0] * p[1], 0)) < 1) {
      post({ type: "traceClip", ok: false, reason: "The region has no area: draw it larger." });
      return;
    }
    change(() => { s.trace.clip = { kind, points }; });
    post({ type: "traceClip", ok: true });
  }

  // ---- the pointer and the keys while a sheet is adjusted or clipped ------------------------

  const inMode = () => mode && find(modeId);
  const stop = (e) => { e.stopPropagation(); e.preventDefault(); };

  ctx.view.addEventListener("pointerdown", (e) => {
    const s = inMode();
    if (!s || e.button !== 0 || !state.viewport) return;
    stop(e);
    const p = ctx.toPdf(e);
    if (mode === "adjust") {
      const box = ctx.canvas.getBoundingClientRect(), [hx, hy] = handleAt(s);
      const turning = Math.hypot(e.clientX - box.left - hx, e.clientY - box.top - hy) <= GRIP + 4;
      gesture = { id: s.id, start: p, dx: 0, dy: 0, turn: 0, turning };
    } else if (clipKind === "rect") draft = { start: p, points: [p] };
    else {
      draft = draft || { points: [] };
      draft.points.push(p);
      if (e.detail >= 2 && draft.points.length > 3) { draft.points.pop(); finishClip(s); return; }
    }
    paint();
  }, true);

  ctx.view.addEventListener("pointermove", (e) => {
    const s = inMode();
    if (!s || !state.viewport) return;
    const p = ctx.toPdf(e);
    if (gesture) {
      stop(e);
      if (gesture.turning) {
        const c = centre(s);
        const a = Math.atan2(p[1] - c[1], p[0] - c[0]) - Math.atan2(gesture.start[1] - c[1], gesture.start[0] - c[0]);
        let degrees = (a * 180) / Math.PI;
        if (e.shiftKey) degrees = Math.round(degrees / 15) * 15;
        gesture.turn = degrees;
      } else [gesture.dx, gesture.dy] = [p[0] - gesture.start[0], p[1] - gesture.start[1]];
      paint();
    } else if (draft && draft.start) {
      stop(e);
      const [a, b] = [draft.start, p];
      draft.points = [a, [b[0], a[1]], b, [a[0], b[1]]];
      paint();
    }
  }, true);

  ctx.view.addEventListener("pointerup", (e) => {
    const s = inMode();
    if (!s) return;
    stop(e);
    if (gesture) {
      const g = gesture;
      gesture = null;
      if (g.dx || g.dy || g.turn) shift(s, g.dx, g.dy, g.turn);
      else paint();
    } else if (draft && draft.start) finishClip(s);
  }, true);

  function finishClip(s) {
    const points = draft ? draft.points : [];
    draft = null;
    mode = null;
    modeId = null;
    clipped(s, clipKind, points);
    refresh();
  }

  window.addEventListener("keydown", (e) => {
    const s = inMode();
    if (!s) return;
    const step = e.shiftKey ? 10 : 1;
    const nudge = { ArrowLeft: [-step, 0], ArrowRight: [step, 0], ArrowUp: [0, step], ArrowDown: [0, -step] }[e.key];
    if (mode === "adjust" && nudge) { stop(e); shift(s, nudge[0], nudge[1], 0); return; }
    if (e.key === "Enter" && mode === "clip" && draft && draft.points.length >= 3) { stop(e); finishClip(s); return; }
    if (e.key === "Enter" || e.key === "Escape") {
      stop(e);
      if (mode === "clip") post({ type: "traceClip", ok: false, reason: "" });
      mode = null; modeId = null; draft = null; gesture = null;
      refresh();
    }
  }, true);

  // ---- the document -------------------------------------------------------------------

  ctx.events.on("open", async (doc) => {
    active = null; mode = null; modeId = null; solo = null; draft = null; gesture = null; before = "";
    views = [];
    readSizes(doc);
  });
  ctx.events.on("pages", () => { active = null; readSizes(state.doc); });
  ctx.events.on("shown", ({ index }) => {
    const s = active && find(active);
    if (s && s.trace.page !== index) activate(null);
    if (all().length) showMarkups();
    refresh();
  });
  model.on((event) => { if (event.reason !== "selection" && (all().length || active)) refresh(); });

  /** Reads the sheets' boxes in the background (pasting and fitting need them at once). */
  async function readSizes(doc) {
    const out = [];
    for (let i = 0; doc && i < doc.numPages; i++) out.push((await doc.getPage(i + 1)).view);
    if (doc === state.doc) views = out;
  }

  // ---- the program's calls ------------------------------------------------------------

  const withSheet = (id, fn) => {
    const s = find(id);
    return s ? fn(s) : { ok: false, reason: "There is no such trace sheet." };
  };

  const trace = {
    /** A new sheet over the shown sheet, drawn on at once. */
    add() {
      if (!state.doc) return;
      const made = sheetLike({}, `Trace ${all().length + 1}`, state.pageIndex);
      change(() => { model.layers.push(made); });
      activate(made.id);
    },
    /** Draws on a sheet (its id), or on the drawing (null). */
    setActive: (id) => activate(id),
    /** Shows or hides a sheet. */
    setVisible(id, on) {
      const s = find(id);
      if (!s) return;
      change(() => { s.trace.visible = !!on; });
      showMarkups();
    },
    /** Shows or hides every sheet of the document. */
    setAllVisible(on) {
      change(() => { for (const s of all()) s.trace.visible = !!on; });
      solo = null;
      showMarkups();
      refresh();
    },
    /** Renames a sheet (and its layer); its markups follow. */
    rename(id, name) {
      const s = find(id), wanted = String(name || "").trim();
      if (!s || !wanted || wanted === s.name) return;
      const chosen = unique(wanted, model.layers.filter((l) => l !== s).map((l) => l.name)), was = s.name;
      change(() => {
        for (const m of markupsOf(s)) model.update(m.id, (c) => { c.layer = chosen; });
        s.name = chosen;
        if (model.layer === was) model.layer = chosen;
      });
    },
    /** Removes a sheet, its markups with it or (keepMarkups) left on the drawing. */
    remove(id, { keepMarkups = false } = {}) {
      const s = find(id);
      if (!s) return;
      if (active === id) activate(null);
      if (solo === id) solo = null;
      change(() => {
        const mine = markupsOf(s);
        if (keepMarkups) for (const m of mine) model.update(m.id, (c) => { c.layer = ""; });
        else model.remove(mine.map((m) => m.id));
        model.layers.splice(model.layers.indexOf(s), 1);
      });
      showMarkups();
    },
    /** Moves a sheet in its page's stack: "up", "down", "top", "bottom", or to a place counted
     *  from the bottom. */
    reorder(id, where) {
      const s = find(id);
      if (!s) return;
      const list = stack(s.trace.page), at = list.indexOf(s);
      const to = where === "up" ? at + 1 : where === "down" ? at - 1 : where === "top" ? list.length - 1 : where === "bottom" ? 0 : Number(where);
      if (!Number.isInteger(to) || to === at) return;
      const next = list.filter((l) => l !== s);
      next.splice(Math.max(0, Math.min(next.length, to)), 0, s);
      change(() => {
        const places = model.layers.map((l, i) => (list.includes(l) ? i : -1)).filter((i) => i >= 0);
        places.forEach((place, k) => { model.layers[place] = next[k]; });
      });
    },
    /** Sets a sheet's tint ("white", "yellow"), opacity (0 to 1) or whether it dims the drawing. */
    set(id, patch = {}) {
      const s = find(id);
      if (!s) return;
      change(() => {
        if (TINTS[patch.tint]) Object.assign(s.trace, { tint: patch.tint, colour: TINTS[patch.tint] });
        if (typeof patch.opacity === "number") s.trace.opacity = Math.max(0, Math.min(1, patch.opacity));
        if (typeof patch.dim === "boolean") s.trace.dim = patch.dim;
      });
    },
    /** Moves and turns a sheet with the pointer and the arrow keys (null: stops). */
    adjust(id) {
      mode = id && find(id) ? "adjust" : null;
      modeId = mode ? id : null;
      refresh();
    },
    /** Puts a sheet back where it was added. */
    resetPosition(id) {
      const s = find(id);
      if (!s) return;
      const c = centre(s);
      change(() => {
        for (const m of markupsOf(s)) model.put(moved(moved(m, 0, 0, -s.trace.turn, c), -s.trace.shift[0], -s.trace.shift[1]));
        if (s.trace.clip) s.trace.clip.points = moved(moved({ geometry: { points: s.trace.clip.points } }, 0, 0, -s.trace.turn, c), -s.trace.shift[0], -s.trace.shift[1]).geometry.points;
        Object.assign(s.trace, { shift: [0, 0], turn: 0 });
      });
    },
    /** Clips a sheet to a region drawn on it: a rectangle (drag) or a polygon (clicks; a double
     *  click or Return closes it). */
    clipDraw(id, kind) {
      if (!find(id)) return;
      mode = "clip";
      modeId = id;
      clipKind = kind === "polygon" ? "polygon" : "rect";
      draft = null;
      refresh();
    },
    /** Clips a sheet to the box round the selected markups ("selection"), or shows it whole ("page"). */
    clip(id, { kind } = {}) {
      const s = find(id);
      if (!s) return;
      if (kind === "page") { change(() => { s.trace.clip = null; }); post({ type: "traceClip", ok: true }); return; }
      const box = union(model.selected().filter((m) => m.page === s.trace.page).map(bounds));
      if (!box) { post({ type: "traceClip", ok: false, reason: "Select markups on this page first: the sheet is clipped to the box round them." }); return; }
      clipped(s, "selection", [[box[0], box[1]], [box[2], box[1]], [box[2], box[3]], [box[0], box[3]]]);
    },
    /** Which sheets the flattened copy, the summary, print and DXF lay over the drawing. */
    setExportMode(next) {
      exportMode = ["visible", "all", "none"].includes(next) ? next : "visible";
      report();
    },
    /** A copy of a sheet and its markups over it (JSON text of the result). */
    duplicate: (id) => json(withSheet(id, (s) => {
      const made = sheetLike(s.trace, `${s.name} copy`, s.trace.page);
      change(() => {
        model.layers.splice(model.layers.indexOf(s) + 1, 0, made);
        for (const m of copies(markupsOf(s), made.name, s.trace.page)) model.put(m, false);
      });
      activate(made.id);
      return { ok: true, note: `“${made.name}” is over “${s.name}”.` };
    })),
    /** Locks a sheet (its markups can't be selected, moved or erased) or unlocks it. */
    setLocked: (id) => json(withSheet(id, (s) => {
      change(() => { s.locked = !s.locked; });
      if (active === s.id) model.layer = s.locked ? before : s.name;
      refresh();
      return { ok: true, note: s.locked ? `“${s.name}” is locked: what you draw goes on the drawing until you unlock it.` : "" };
    })),
    /** Shows a sheet alone on its page, or the others again. */
    setSolo: (id) => json(withSheet(id, (s) => {
      solo = solo === s.id ? null : s.id;
      showMarkups();
      refresh();
      return { ok: true };
    })),
    /** A sheet with its markups as clipboard text. */
    copySheet: (id) => { const s = find(id); return s ? clipText(s) : ""; },
    /** Puts a copied sheet (clipboard text) on pages of this document (JSON text of the result). */
    pasteSheet(text, o = {}) {
      let copied;
      try { copied = JSON.parse(text); } catch { copied = null; }
      if (!copied || !copied.traceSheet || !Array.isArray(copied.markups)) return json({ ok: false, reason: "The clipboard holds no trace sheet." });
      if (!state.doc) return json({ ok: false, reason: "No document is open." });
      return json(putSheet(copied, o));
    },
    /** Copies (or moves, `move`) a sheet to other pages of this document (JSON text). */
    copyTo: (id, o = {}) => json(withSheet(id, (s) => {
      const answer = putSheet(JSON.parse(clipText(s)), o);
      if (answer.ok && o.move) trace.remove(s.id);
      return answer;
    })),
    /** The document's pages as Copy Sheet To offers them (JSON text: [{ page, title }]). */
    pages: () => json(model.pages.map((p, i) => ({ page: i, title: [p.label || String(i + 1), p.title].filter(Boolean).join("  ") }))),
    /** What a merge would do (JSON text). */
    mergePlan(id, kind) {
      const plan = mergePlan(stack((find(id) || { trace: {} }).trace.page).map((s) => ({ ...s, shown: shows(s) })), id, kind);
      return json({ ok: plan.ok, reason: plan.reason || "", tintsDiffer: !!plan.tintsDiffer, targetName: plan.targetName || "" });
    },
    /** Merges sheets as planned: their markups onto the target sheet (or the drawing), the merged
     *  sheets removed (JSON text). */
    merge(id, kind) {
      const plan = mergePlan(stack((find(id) || { trace: {} }).trace.page).map((s) => ({ ...s, shown: shows(s) })), id, kind);
      if (!plan.ok) return json(plan);
      const target = plan.target && find(plan.target.id);
      const sources = plan.sources.map((s) => find(s.id));
      let n = 0;
      change(() => {
        for (const s of sources) {
          for (const m of markupsOf(s)) { model.update(m.id, (c) => { c.layer = target ? target.name : ""; }); n++; }
          model.layers.splice(model.layers.indexOf(s), 1);
        }
      });
      if (sources.some((s) => s.id === active)) activate(target ? target.id : null);
      showMarkups();
      refresh();
      return json({ ok: true, note: `${n} markup${n === 1 ? "" : "s"} merged ${target ? `into “${target.name}”` : "onto the drawing"}.` });
    },
    /** Writes a sheet's sketch alone as a PDF, on a blank page or over the drawing (`over`), to
     *  the document's export address. */
    async exportSheet(id, { over } = {}) {
      const s = find(id);
      if (!s || !state.doc) return { ok: false, reason: "There is no such trace sheet." };
      const page = s.trace.page, sketch = new Model();
      let out;
      if (over === "drawing") {
        sketch.reset(state.pageCount, null);
        sketch.load(markupsOf(s).map((m) => ({ ...m, layer: "" })), [], []);
        const source = await loadPdf(await writePdf(ctx.PDFDocument, await state.doc.getData(), sketch));
        out = await ctx.PDFDocument.create();
        out.addPage((await out.copyPages(source, [page]))[0]);
      } else {
        // A blank sheet of the same box, with only the sketch on it.
        const [x0, y0, x1, y1] = views[page] || [0, 0, 612, 792];
        out = await ctx.PDFDocument.create();
        out.addPage([x1 - x0, y1 - y0]).setMediaBox(x0, y0, x1 - x0, y1 - y0);
        sketch.reset(1, null);
        sketch.load(markupsOf(s).map((m) => ({ ...m, page: 0, layer: "" })), [], []);
        await writeMarkups(out, sketch);
      }
      flattenAnnotations(out);
      dropAttachments(out, (name) => name !== MARKUPS_FILE);
      out.setTitle(s.name);
      const bytes = await out.save();
      const answer = await fetch(state.url + "?export", { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
      if (!answer.ok) throw new Error((await answer.text()) || `The sheet couldn't be written (HTTP ${answer.status}).`);
      return { ok: true, bytes: bytes.length };
    },
  };
  return { trace };
}
