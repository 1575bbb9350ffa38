// The markup tools: the pointer work of every drawing tool (each a kind of gesture: drag a box,
// drag a line, click points then double-click or Enter, draw freehand, tip-then-box for a
// callout, rub out ink), selecting (click, shift/ctrl-click, drag a box), moving, resizing and
// turning the selection by its handles, deleting, typing a text box's text, the tools' looks
// (setStyle), and the page's side of the keys, the touch screen, the wheel and the drawing's
// colours. It draws through overlay.js and tells the program "tool", "editing", "context",
// "editText", "textStyle" and "shellToolKey"; the selection's summary rides on "selection".

import { Overlay, TEXT, around, boxed, hit, mapper, outlinePoints, segmentDistance, textCss, viewBox } from "./overlay.js";
import { mapGeometry, translate } from "./geometry.js";

/** Each drawing tool's title (Tools.cs): the subject of the markups it makes. */
export const TITLES = {
  text: "Text Box", callout: "Callout", cloudCallout: "Cloud Callout", pen: "Pen", highlight: "Highlight",
  line: "Line", arrow: "Arrow", polyline: "Polyline", rect: "Rectangle", ellipse: "Ellipse", polygon: "Polygon",
  cloud: "Cloud", revcloud: "Revision Cloud", redact: "Redact",
  measureLength: "Length", measurePolylength: "Polylength", measureArea: "Area", measurePerimeter: "Perimeter", measureVolume: "Volume",
  measureCount: "Count", measureAngle: "Angle", measureRadius: "Radius",
};

/** How each tool is worked with the pointer. */
const GESTURES = {
  text: "box", rect: "box", ellipse: "box", redact: "box",
  line: "line", arrow: "line",
  polyline: "points", polygon: "points", cloud: "points", revcloud: "points",
  measureLength: "points", measurePolylength: "points", measureArea: "points", measurePerimeter: "points", measureVolume: "points",
  measureCount: "points", measureAngle: "points", measureRadius: "points",
  pen: "free", highlight: "free",
  callout: "callout", cloudCallout: "callout",
  eraser: "eraser",
};

/** Point tools whose points close into a shape. */
const CLOSING = new Set(["polygon", "cloud", "revcloud", "measureArea", "measurePerimeter", "measureVolume"]);

/** The points a point tool ends at by itself: a length's two, an angle's three, a radius's centre
 *  and point (or three on its arc: style.radiusPick "threePoint"); the others (a polylength's
 *  run among them) end with a double-click or Enter. */
const ending = (tool, style = {}) => (tool === "measureLength" ? 2 : tool === "measureAngle" ? 3
  : tool === "measureRadius" ? (style.radiusPick === "threePoint" ? 3 : 2) : Infinity);

/** The fewest points a point tool makes its markup from: a count's one, a closed shape's three. */
const fewest = (tool, style) => (Number.isFinite(ending(tool, style)) ? ending(tool, style) : tool === "measureCount" ? 1 : CLOSING.has(tool) ? 3 : 2);

/** The markup type a tool makes: its own name, but a cloud callout is a callout with a cloud. */
export const typeOf = (tool) => (tool === "cloudCallout" ? "callout" : tool);

/** The look a tool starts from before the program's defaults or a preset (Styles.ToolBase), an
 *  arrow's head named as it is drawn, so that Properties shows it. */
export function toolBase(tool) {
  const red = "#E00000";
  switch (tool) {
    case "text": return { color: "#000000", fontSize: 12, align: "left", valign: "top", margin: 4, border: false };
    case "callout": return { stroke: red, color: "#000000", width: 1, fontSize: 12, align: "left", valign: "top", margin: 4 };
    case "highlight": return { stroke: "#FFEB3B", color: "#FFEB3B", width: 12, opacity: 0.4 };
    case "cloud": case "revcloud": return { stroke: red, width: 2, opacity: 1, cloud: true };
    case "measureArea": case "polygon": case "measureVolume": return { stroke: red, fill: "#FFCDD2", width: 2, opacity: 1 };
    case "measureCount": return { stroke: red, color: red, width: 2, countShape: "circle" };
    case "stamp": return { stroke: "#D32F2F", color: "#D32F2F", width: 2 };
    case "arrow": return { stroke: red, width: 2, opacity: 1, lineEnd: "openArrow" };
    default: return { stroke: red, width: 2, opacity: 1 };
  }
}

const distance = (a, b) => Math.hypot(a[0] - b[0], a[1] - b[1]);

/** A box [x0, y0, x1, y1] from two corners. */
const rectOf = (a, b) => [Math.min(a[0], b[0]), Math.min(a[1], b[1]), Math.max(a[0], b[0]), Math.max(a[1], b[1])];

/** The size (points) a text box takes when placed with a click: one line of its text. */
const clickBox = (style) => [144, (Number(style.fontSize) || 12) * 1.2 + 2 * (Number(style.margin) || 4) + 2];

/**
 * The geometry a finished gesture gives a tool, from its points in PDF space (the first where
 * the pointer went down, the last where it came up); null when it makes nothing (a click for a
 * box or a line, too few points). `least` is the smallest drag that counts, in points.
 */
export function geometryFor(tool, points, style = {}, least = 2) {
  const gesture = GESTURES[tool];
  const first = points[0], last = points[points.length - 1];
  if (!first) return null;
  const dragged = distance(first, last) >= least;
  if (gesture === "box") {
    if (dragged) return { rect: rectOf(first, last) };
    if (tool !== "text") return null;
    const [w, h] = clickBox(style);
    return { rect: [first[0], first[1] - h, first[0] + w, first[1]] };
  }
  if (gesture === "line") return dragged ? { points: [first, last] } : null;
  if (gesture === "free") return { points };
  if (gesture === "points") {
    const kept = points.filter((p, i) => i === 0 || distance(p, points[i - 1]) >= least);
    return kept.length >= fewest(tool, style) ? { points: kept } : null;
  }
  if (gesture === "callout") {
    const [w, h] = clickBox(style);
    const knee = dragged ? last : [first[0] + 36, first[1] + 36];
    const x0 = knee[0] >= first[0] ? knee[0] : knee[0] - w;
    const rect = [x0, knee[1] - h / 2, x0 + w, knee[1] + h / 2];
    const geometry = { rect, leaders: [[first, knee]] };
    if (tool === "cloudCallout") geometry.cloud = [[rect[0], rect[1]], [rect[2], rect[1]], [rect[2], rect[3]], [rect[0], rect[3]]];
    return geometry;
  }
  return null;
}

/** The point of a box's edge a callout leader starts from: the middle of the side nearest `to`. */
export function kneeFor(rect, to) {
  const [x0, y0, x1, y1] = rect, mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
  const sides = [[x0, my], [x1, my], [mx, y0], [mx, y1]];
  return sides.reduce((best, p) => (distance(p, to) < distance(best, to) ? p : best));
}

/** The points that make a closed tool's shape from a dragged box: its four corners. */
const boxPoints = (a, b) => {
  const [x0, y0, x1, y1] = rectOf(a, b);
  return [[x0, y0], [x1, y0], [x1, y1], [x0, y1]];
};

/**
 * Rubbing ink out along `path` (PDF points) with a round eraser of `radius`: null when the
 * stroke is not touched, else what is left of it — [] for a whole stroke, or the runs of points
 * the eraser missed (each of two points or more) when it erases partially.
 */
export function erase(points, path, radius, partial) {
  const segments = points.length > 1 ? points.slice(1).map((p, i) => [points[i], p]) : [[points[0], points[0]]];
  const near = (p) => path.some((q, i) => segmentDistance(p, q, path[i + 1] || q) <= radius);
  const touched = segments.some(([a, b]) => path.some((q) => segmentDistance(q, a, b) <= radius)) || points.some(near);
  if (!touched) return null;
  if (!partial) return [];
  const runs = [];
  let run = [];
  for (const p of points) {
    if (near(p)) {
      if (run.length > 1) runs.push(run);
      run = [];
    } else run.push(p);
  }
  if (run.length > 1) runs.push(run);
  return runs;
}

/** The tool a key picks from the catalog map ("shift+r" → tool name), or null: a letter or
 *  digit with Shift and Alt as written, never with Ctrl or Meta. */
export function toolForKey(map, e) {
  if (!map || e.ctrlKey || e.metaKey || typeof e.key !== "string" || e.key.length !== 1) return null;
  const key = e.key.toLowerCase();
  if (!/^[a-z0-9]$/.test(key)) return null;
  return map[(e.altKey ? "alt+" : "") + (e.shiftKey ? "shift+" : "") + key] || null;
}

const STYLE_KEYS = ["bold", "italic", "underline", "strike"];

/** The text styling's state for the program ("textStyle"): what it acts on (the box being typed
 *  into, else the selected text boxes, callouts and stamps) and which styles are on there. */
export function textStyleState(targets, editing, note = "") {
  const enabled = targets.length > 0;
  const on = (key) => enabled && targets.every((m) => {
    const value = (m.style || {})[key];
    return value === true || (value === undefined && key === "bold" && m.type === "stamp");
  });
  return {
    enabled, editing, keys: enabled ? STYLE_KEYS : [],
    bold: on("bold"), italic: on("italic"), underline: on("underline"), strike: on("strike"),
    hint: !enabled ? "" : editing ? "Ctrl+B, Ctrl+I and Ctrl+U style the box you are typing in." : "Bold, italic, underline and strikethrough style the selected boxes.",
    note,
  };
}

/** What the program reads of a selection in the "selection" message (SelectionSummary, the
 *  options row): the shared type (or "multiple"), one markup's subject and contents, the first
 *  one's style. */
export function summary(list) {
  if (list.length === 0) return null;
  const first = list[0];
  const type = list.every((m) => m.type === first.type) ? first.type : "multiple";
  return list.length === 1
    ? { type, subject: first.subject || "", contents: first.contents || "", style: first.style || {} }
    : { type, style: first.style || {} };
}

/** Whether a markup takes typed text. */
const typed = (m) => TEXT.has(m.type);

/** The markups a text style acts on among these. */
const styled = (list) => list.filter((m) => typed(m) || (m.type === "stamp" && m.stamp && !m.stamp.picture));

const TOUCH_OFFSET = 48;    // CSS px a touch point is lifted above the finger ("offset" placing)
const CLICK = 4;            // CSS px a press may wander and still be a click

export function api(ctx) {
  const { model, post, state, view, paper, canvas } = ctx;
  const svg = document.getElementById("marks");
  const overlay = new Overlay(svg);
  svg.setAttribute("data-tool", "select");
  /** The tool that is up: its name, whether it stays after a markup, setTool's options. */
  const tool = ctx.tool = { name: "select", sticky: false, options: {} };
  let shown = null;           // the shown sheet's viewport
  let shownIndex = -1;
  let stayOn = false, readOnly = false, staged = null, spellcheck = true;
  let touch = { mode: "loupe", pen: false }, wheel = "scroll", toolKeys = null;
  let gesture = null;         // the pointer work under way
  let preview = null;         // id → markup (or null: gone) shown instead of the model's while dragging
  let drafts = [];            // markups drawn but not yet in the model
  let band = null, guide = null;
  let editor = null;          // { id, area, fresh, before, box }
  let leaderFor = null;       // the callout a new leader is being placed for
  let adding = null;          // the count Add to Count puts the next points on
  let loupe = null;
  let switching = false;      // setTool is ending the drawing under way

  /** A tool's look: its base, what setStyle and the program's defaults laid over it. */
  const look = ctx.toolLook = (name) => ({ ...toolBase(name), ...(ctx.toolStyles.get(name) || {}), ...(name === tool.name && staged) });

  const layerLocked = (m) => model.layers.some((l) => (l.id === m.layer || l.name === m.layer) && l.locked);
  const locked = (m) => !!m.locked || layerLocked(m);
  const toView = (p) => mapper(shown.transform)(p);
  const toPdf = ([x, y]) => shown.convertToPdfPoint(x, y);
  const pageMarkups = () => model.onPage(state.pageIndex).filter((m) => ctx.visible(m));

  function shownMarkups() {
    const list = pageMarkups();
    return preview ? list.map((m) => (preview.has(m.id) ? preview.get(m.id) : m)).filter(Boolean) : list;
  }

  /** The selection's markups on this sheet that handles can change. */
  function handled(list) {
    if (tool.name !== "select" || readOnly || editor || (gesture && gesture.kind === "band")) return [];
    return list.filter((m) => model.selection.includes(m.id) && !locked(m));
  }

  /** The view box round the selection, for the handles; none for a lone line, which has its
   *  ends to drag. */
  function handleBox(list) {
    const chosen = handled(list);
    if (chosen.length === 0 || (chosen.length === 1 && (vertices(chosen) || []).length === 2)) return null;
    return around(chosen.flatMap((m) => outlinePoints(m).map(toView)));
  }

  /** The points of a lone markup to drag one by one: a drawn shape's corners (not ink's), a
   *  callout's leader tips. */
  function vertices(chosen) {
    const m = chosen.length === 1 ? chosen[0] : null;
    const g = (m && m.geometry) || {};
    if (m && m.type === "callout" && Array.isArray(g.leaders)) return g.leaders.map((l) => toView(l[0]));
    const points = m && !boxed(m) && m.type !== "pen" && m.type !== "highlight" && g.points;
    return Array.isArray(points) ? points.map(toView) : null;
  }

  /** Draws the markups again: the shown sheet's, with the selection, the drawing under way and
   *  the dragged box. */
  function redraw() {
    if (!shown || !state.page) { overlay.draw(null); return; }
    const markups = shownMarkups();
    overlay.draw({
      markups, drafts: [...drafts, ...(editor && editor.fresh ? [editor.fresh] : [])], view: shown,
      selected: new Set(model.selection), editing: editor && editor.id, handles: handleBox(markups),
      vertices: vertices(handled(markups)), band, guide,
    });
  }
  ctx.redraw = redraw;

  /** Says which tool is up. */
  const sayTool = () => post({ type: "tool", name: tool.name, sticky: tool.sticky });

  function textStyleSay(note = "") {
    const targets = editor ? [editor.fresh || model.get(editor.id)].filter(Boolean) : styled(model.selected());
    post({ type: "textStyle", ...textStyleState(targets, !!editor, note) });
  }

  ctx.addSummary(() => summary(model.selected()));
  model.on((event) => {
    redraw();
    if (event.reason === "selection") textStyleSay();
  });
  ctx.events.on("open", () => {
    cancel();
    closeEditor(false);
    leaderFor = null;
  });
  ctx.events.on("shown", ({ index, viewport }) => {
    if (shown && gesture && index !== shownIndex) cancel();
    shown = viewport;
    shownIndex = index;
    overlay.size(viewport);
    if (editor && (editor.fresh || model.get(editor.id) || {}).page !== index) closeEditor(true);
    if (editor) placeEditor();
    redraw();
  });

  // ---- the pointer ----------------------------------------------------------------------

  /** A pointer event's point in PDF space: lifted above a finger when placing is offset, then
   *  through the areas' filters (ortho, snap) when it is a drawn point of gesture `g` (the one
   *  under way unless told: the one just ended, on pointerup). */
  function pointOf(e, drawn = true, g = gesture) {
    const lift = e.pointerType === "touch" && touch.mode === "offset" ? TOUCH_OFFSET : 0;
    let p = ctx.toPdf({ clientX: e.clientX, clientY: e.clientY - lift });
    if (!drawn) return p;
    const start = g && g.start, last = g && g.last;
    for (const filter of ctx.pointerFilters) p = filter(p, { tool: tool.name, start, last, event: e }) || p;
    return p;
  }

  /** The topmost shown markup under a PDF point. */
  function topAt(p) {
    const reach = 3 / shown.scale;
    const list = pageMarkups();
    for (let i = list.length - 1; i >= 0; i--) if (hit(list[i], p, reach)) return list[i];
    return null;
  }

  /** The markup whose measure value (overlay.js's data-label) is under the pointer, if any. */
  const labelAt = (e) => e.target && e.target.getAttribute && model.get(e.target.getAttribute("data-label"));

  /** A markup with the rest of its group. */
  const withGroup = (m) => (m.group ? pageMarkups().filter((o) => o.group === m.group).map((o) => o.id) : [m.id]);

  function showLoupe(e) {
    const wanted = e.pointerType === "touch" ? touch.mode !== "off" : e.pointerType === "pen" && touch.pen;
    if (!wanted || !gesture) { hideLoupe(); return; }
    if (!loupe) {
      loupe = document.createElement("canvas");
      loupe.className = "loupe";
      loupe.width = loupe.height = 120;
      document.body.appendChild(loupe);
    }
    const lift = touch.mode === "offset" && e.pointerType === "touch" ? TOUCH_OFFSET : 0;
    const box = canvas.getBoundingClientRect(), ratio = canvas.width / box.width;
    const x = (e.clientX - box.left) * ratio, y = (e.clientY - lift - box.top) * ratio, span = 30 * ratio;
    const g = loupe.getContext("2d");
    g.fillStyle = "#fff";
    g.fillRect(0, 0, 120, 120);
    g.drawImage(canvas, x - span, y - span, 2 * span, 2 * span, 0, 0, 120, 120);
    g.strokeStyle = "#1a73e8";
    g.beginPath(); g.moveTo(60, 50); g.lineTo(60, 70); g.moveTo(50, 60); g.lineTo(70, 60); g.stroke();
    loupe.style.left = e.clientX - 60 + "px";
    loupe.style.top = Math.max(0, e.clientY - lift - 150) + "px";
  }

  function hideLoupe() {
    if (loupe) { loupe.remove(); loupe = null; }
  }

  svg.addEventListener("pointerdown", (e) => {
    if (!shown || !state.page || (e.pointerType === "mouse" && e.button !== 0)) return;
    if (editor) { closeEditor(true); e.preventDefault(); return; }
    if (leaderFor) { placeLeaderAt(pointOf(e)); return; }
    const handler = ctx.toolHandlers.get(tool.name);
    if (gesture && gesture.kind === "points") { pointsDown(e); return; }
    cancel();
    svg.setPointerCapture(e.pointerId);
    if (handler) {
      if (readOnly) return;
      const p = pointOf(e);
      gesture = { kind: "handler", handler, start: p, last: p };
      handler.down(p, e);
    } else if (tool.name === "pan") {
      gesture = { kind: "pan", x: e.clientX, y: e.clientY, left: view.scrollLeft, top: view.scrollTop };
    } else if (tool.name === "select") {
      selectDown(e);
    } else if (GESTURES[tool.name] && !readOnly) {
      drawDown(e);
    }
    showLoupe(e);
  });

  svg.addEventListener("pointermove", (e) => {
    if (leaderFor) { leaderGuide(pointOf(e, false)); return; }
    if (!gesture) return;
    showLoupe(e);
    const g = gesture;
    if (g.kind === "handler") { const p = pointOf(e); g.handler.move(p, e); g.last = p; }
    else if (g.kind === "pan") { view.scrollLeft = g.left - (e.clientX - g.x); view.scrollTop = g.top - (e.clientY - g.y); }
    else if (g.kind === "move" || g.kind === "resize" || g.kind === "turn" || g.kind === "vertex" || g.kind === "label") dragSelection(e);
    else if (g.kind === "band") { band = [g.from[0], g.from[1], ...viewPoint(e)]; redraw(); }
    else drawMove(e);
  });

  const finishPointer = (e) => {
    hideLoupe();
    if (!gesture) return;
    const g = gesture;
    if (g.kind === "points") { pointsUp(e); return; }
    gesture = null;
    if (g.kind === "handler") g.handler.up(pointOf(e, true, g), e);
    else if (g.kind === "move" || g.kind === "resize" || g.kind === "turn" || g.kind === "vertex" || g.kind === "label") dropSelection(g.kind);
    else if (g.kind === "band") bandUp(e, g);
    else if (g.kind !== "pan") drawUp(e, g);
  };
  svg.addEventListener("pointerup", finishPointer);
  svg.addEventListener("pointercancel", () => cancel());

  svg.addEventListener("dblclick", (e) => {
    if (gesture && gesture.kind === "points") { finishPoints(); return; }
    if (tool.name !== "select" || !shown) return;
    const m = topAt(pointOf(e, false));
    if (!m || !typed(m)) return;
    if (readOnly || locked(m)) { post({ type: "editText", note: "This markup is locked: unlock it to change its text." }); return; }
    openEditor(m, false);
  });

  // On the sheet, its markups or its selected text (the text layer over the sheet takes the
  // pointer over the drawing's words).
  paper.addEventListener("contextmenu", (e) => {
    if (editor && e.target === editor.area) return;
    e.preventDefault();
    if (!shown || !state.page) return;
    if (gesture && gesture.kind === "points") { finishPoints(); return; }
    cancel();
    const p = pointOf(e, false);
    // A measure's value dragged away from its markup answers for it (overlay.js marks it data-label).
    const m = labelAt(e) || topAt(p);
    if (m && !model.selection.includes(m.id)) model.select(withGroup(m));
    const message = { type: "context", x: e.clientX, y: e.clientY, ids: m ? [...model.selection] : [], text: String(window.getSelection() || "") };
    if (m && m.type === "measureCount") message.count = { id: m.id, locked: locked(m) };
    const label = m && ctx.labelContext ? ctx.labelContext(model.selected()) : null;
    if (label) message.label = label;
    if (m && m.type === "callout" && Array.isArray((m.geometry || {}).leaders)) {
      const leaders = m.geometry.leaders;
      const reach = 4 / shown.scale + (Number((m.style || {}).width) || 1) / 2;
      const leader = leaders.findIndex((l) => segmentDistance(p, l[0], l[1] || l[0]) <= reach);
      message.callout = { id: m.id, leaders: leaders.length, locked: locked(m), ...(leader >= 0 ? { leader } : {}) };
    }
    post(message);
  });

  /** The pointer's place in CSS px from the sheet's top left. */
  function viewPoint(e) {
    const box = canvas.getBoundingClientRect();
    return [e.clientX - box.left, e.clientY - box.top];
  }

  // ---- selecting, moving, resizing, turning ------------------------------------------------

  function selectDown(e) {
    const handle = e.target && e.target.getAttribute && e.target.getAttribute("data-handle");
    const p = pointOf(e, false);
    const movable = () => model.selected().filter((m) => m.page === state.pageIndex && !locked(m));
    // A measure's value is dragged on its own (style.labelOffset).
    const label = labelAt(e);
    if (label && !handle) {
      model.select([label.id]);
      if (!readOnly && !locked(label)) gesture = { kind: "label", from: viewPoint(e), originals: [label] };
      return;
    }
    if (handle && handle[0] === "v") {
      const [m] = movable(), index = Number(handle.slice(1));
      const points = m.type === "callout" ? m.geometry.leaders.map((l) => l[1]).slice(index, index + 1) : m.geometry.points;
      const near = m.type === "callout" ? points[0] : points[index - 1] || points[index + 1];
      gesture = { kind: "vertex", index, from: viewPoint(e), start: near, last: near, originals: [m] };
      return;
    }
    if (handle) {
      const list = movable();
      const b = around(list.flatMap((m) => outlinePoints(m).map(toView)));
      gesture = { kind: handle === "turn" ? "turn" : "resize", handle, from: viewPoint(e), box: b, originals: list };
      return;
    }
    const m = topAt(p);
    if (!m && e.pointerType === "touch") {
      gesture = { kind: "pan", x: e.clientX, y: e.clientY, left: view.scrollLeft, top: view.scrollTop };
      return;
    }
    if (!m) {
      gesture = { kind: "band", from: viewPoint(e), add: e.shiftKey || e.ctrlKey || e.metaKey };
      return;
    }
    const ids = withGroup(m);
    if (e.shiftKey || e.ctrlKey || e.metaKey) {
      const chosen = model.selection.includes(m.id);
      model.select(chosen ? model.selection.filter((id) => !ids.includes(id)) : [...model.selection, ...ids]);
      if (chosen) return;
    } else if (!model.selection.includes(m.id)) model.select(ids);
    if (!readOnly) gesture = { kind: "move", from: viewPoint(e), start: p, originals: movable() };
  }

  /** The moved, resized or turned copies of the dragged markups, for the pointer at `at` (CSS px). */
  function dragged(g, at, e) {
    const v = mapper(shown.transform);
    if (g.kind === "vertex") {
      const [m] = g.originals, p = pointOf(e);
      if (m.type === "callout") {
        const leaders = m.geometry.leaders.map((l, i) => (i === g.index ? [p, kneeFor(m.geometry.rect, p)] : l));
        return [{ ...m, geometry: { ...m.geometry, leaders } }];
      }
      const points = m.geometry.points.slice();
      points[g.index] = p;
      return [{ ...m, geometry: { ...m.geometry, points } }];
    }
    if (g.kind === "label") {
      const [m] = g.originals, a = toPdf(g.from), b = toPdf(at), [x, y] = (m.style || {}).labelOffset || [0, 0];
      const labelOffset = [x + b[0] - a[0], y + b[1] - a[1]].map((n) => Math.round(n * 100) / 100);
      return [{ ...m, style: { ...m.style, labelOffset } }];
    }
    if (g.kind === "move") {
      const a = toPdf(g.from), b = toPdf(at);
      return g.originals.map((m) => ({ ...m, geometry: translate(m.geometry, b[0] - a[0], b[1] - a[1]) }));
    }
    const [x0, y0, x1, y1] = g.box;
    if (g.kind === "resize") {
      // Scaled about the side (or corner) across from the handle, in view space.
      const h = g.handle;
      const ax = h.includes("w") ? x1 : x0, ay = h.includes("n") ? y1 : y0;
      const ratio = (to, from) => (Math.abs(from) < 1 ? 1 : to / from);
      let sx = /[ew]/.test(h) ? ratio(at[0] - ax, (h.includes("w") ? x0 : x1) - ax) : 1;
      let sy = /[ns]/.test(h) ? ratio(at[1] - ay, (h.includes("n") ? y0 : y1) - ay) : 1;
      if (e.shiftKey && h.length === 2) {
        const k = Math.max(Math.abs(sx), Math.abs(sy));
        sx = k * Math.sign(sx || 1);
        sy = k * Math.sign(sy || 1);
      }
      const fn = (p) => { const [x, y] = v(p); return toPdf([ax + (x - ax) * sx, ay + (y - ay) * sy]); };
      return g.originals.map((m) => ({ ...m, geometry: mapGeometry(m.geometry, fn) }));
    }
    const cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
    let turnBy = Math.atan2(at[1] - cy, at[0] - cx) - Math.atan2(g.from[1] - cy, g.from[0] - cx);
    if (e.shiftKey) turnBy = Math.round(turnBy / (Math.PI / 12)) * (Math.PI / 12);
    const c = Math.cos(turnBy), s = Math.sin(turnBy);
    const spin = (p) => { const [x, y] = v(p); return toPdf([cx + (x - cx) * c - (y - cy) * s, cy + (x - cx) * s + (y - cy) * c]); };
    // On the screen y runs down: a clockwise turn there is counter-clockwise in PDF space unless
    // the page is shown mirrored, which pdf.js never does.
    const degrees = (-turnBy * 180) / Math.PI;
    return g.originals.map((m) => {
      if (!boxed(m)) return { ...m, geometry: mapGeometry(m.geometry, spin) };
      const [r0, r1, r2, r3] = m.geometry.rect;
      const [nx, ny] = spin([(r0 + r2) / 2, (r1 + r3) / 2]);
      const geometry = translate(m.geometry, nx - (r0 + r2) / 2, ny - (r1 + r3) / 2);
      const rotation = ((((Number((m.style || {}).rotation) || 0) + degrees) % 360) + 540) % 360 - 180;
      return { ...m, geometry, style: { ...m.style, rotation: Math.round(rotation * 100) / 100 } };
    });
  }

  function dragSelection(e) {
    const g = gesture, at = viewPoint(e);
    if (!g.moved && Math.hypot(at[0] - g.from[0], at[1] - g.from[1]) < CLICK) return;
    g.moved = true;
    preview = new Map(dragged(g, at, e).map((m) => [m.id, ctx.measured ? ctx.measured(m) : m]));
    redraw();
  }

  function dropSelection(reason) {
    const list = preview ? [...preview.values()] : [];
    preview = null;
    if (list.length) model.change(reason, () => { for (const m of list) model.put(m); });
    redraw();
  }

  function bandUp(e, g) {
    const to = viewPoint(e);
    band = null;
    if (Math.hypot(to[0] - g.from[0], to[1] - g.from[1]) < CLICK) {
      if (!g.add) model.select([]);
      redraw();
      return;
    }
    const [x0, y0, x1, y1] = rectOf(g.from, to);
    const within = pageMarkups().filter((m) => {
      const b = around(outlinePoints(m).map(toView));
      return b && b[0] >= x0 && b[1] >= y0 && b[2] <= x1 && b[3] <= y1;
    }).flatMap(withGroup);
    model.select(g.add ? [...model.selection, ...within] : within);
    redraw();
  }

  // ---- drawing -------------------------------------------------------------------------

  /** The markup a tool makes from a geometry, in the tool's look, by the model's author; a
   *  measure with its value (the measuring area's ctx.measured). */
  function make(name, geometry) {
    const options = tool.options || {};
    const extra = { subject: TITLES[name] || name };
    if (options.preset && typeof options.preset.contents === "string") extra.contents = options.preset.contents;
    const m = model.make(typeOf(name), state.pageIndex, geometry, look(name), extra);
    return ctx.measured ? ctx.measured(m) : m;
  }

  function drawDown(e) {
    // The tablet's eraser end rubs out, whichever ink tool is up.
    const kind = GESTURES[tool.name] === "free" && ctx.pen && ctx.pen.erasing() ? "eraser" : GESTURES[tool.name];
    if (kind === "points") { pointsDown(e); return; }
    const p = pointOf(e);
    gesture = { kind, start: p, last: p, points: [p], widths: [] };
    if (kind === "eraser") eraseAlong(p);
    else showDraft();
  }

  function drawMove(e) {
    const g = gesture;
    if (g.kind === "points") {
      const at = viewPoint(e);
      g.hover = pointOf(e);
      if (g.pressed && g.fixed.length === 1 && Math.hypot(at[0] - g.from[0], at[1] - g.from[1]) >= CLICK) g.dragging = true;
      showDraft();
      return;
    }
    const events = g.kind === "free" && e.getCoalescedEvents ? e.getCoalescedEvents() : [e];
    for (const one of events.length ? events : [e]) {
      let p = pointOf(one);
      if (g.kind === "free") {
        const streamline = Number(look(tool.name).streamline) || 0;
        if (streamline > 0) p = [g.last[0] + (p[0] - g.last[0]) * (1 - streamline), g.last[1] + (p[1] - g.last[1]) * (1 - streamline)];
        if (distance(p, g.last) * shown.scale < 0.5) continue;
        g.points.push(p);
        if (tool.name === "pen" && ctx.pen) g.widths.push(ctx.pen.width(Number(look("pen").width) || 2, one));
      } else g.points = [g.start, p];
      g.last = p;
    }
    if (g.kind === "eraser") eraseAlong(g.last);
    else showDraft();
  }

  function drawUp(e, g) {
    if (g.kind === "eraser") { eraseDone(g); return; }
    const p = g.kind === "free" ? g.last : pointOf(e, true, g);
    const points = g.kind === "free" ? g.points : [g.start, p];
    if (tool.name === "pen" && ctx.pen && points.length > 1) finishPen(points, g.widths);
    else finishDraw(points);
  }

  /** A pen stroke as the pen's options make it (pen.js): straightened into a line, taken for a
   *  box or an ellipse, or its ends nudged onto another stroke's; under pressure its width is
   *  the stroke's mean. */
  function finishPen(points, widths) {
    drafts = [];
    const ends = model.onPage(state.pageIndex).filter((m) => m.type === "pen" && ctx.visible(m))
      .flatMap((m) => ((m.geometry || {}).points || []).filter((_, i, all) => i === 0 || i === all.length - 1));
    const done = ctx.pen.finish(points, ends);
    const style = look("pen");
    if (widths.length) style.width = Math.round((widths.reduce((a, b) => a + b, 0) / widths.length) * 100) / 100;
    const geometry = done.rect ? { rect: done.rect } : { points: done.points };
    placed(model.make(done.type, state.pageIndex, geometry, style, { subject: TITLES[done.type] || done.type }));
  }

  /** The drawing under way as a draft markup (not yet in the model). */
  function showDraft() {
    const g = gesture;
    let geometry = null;
    if (g.kind === "points") {
      const points = g.dragging && CLOSING.has(tool.name) ? boxPoints(g.fixed[0], g.hover) : [...g.fixed, g.hover];
      geometry = points.length > 1 ? { points } : null;
    } else {
      geometry = geometryFor(tool.name, g.points.length > 1 || g.kind === "free" ? g.points : [g.start, g.last], look(tool.name), 0.01);
    }
    drafts = geometry ? [withInk(make(tool.name, geometry))] : [];
    redraw();
  }

  /** The highlighter takes its width from the ink options when they give one. */
  function withInk(m) {
    const ink = ctx.ink || {};
    if (m.type === "highlight" && Number(ink.highlighterSize) > 0) m.style.width = Number(ink.highlighterSize);
    return m;
  }

  function finishDraw(points) {
    drafts = [];
    const name = tool.name, style = look(name);
    const geometry = geometryFor(name, points, style, CLICK / shown.scale);
    if (!geometry) { redraw(); return; }
    const m = withInk(make(name, geometry));
    // A Sequence tool's box takes the sequence's next number (sequences.js).
    const preset = (tool.options || {}).preset;
    if (preset && preset.sequence && ctx.sequenceNext) Object.assign(m, ctx.sequenceNext(preset.sequence));
    if (TEXT.has(m.type)) { openEditor(m, true); return; }
    placed(m);
  }

  /** Puts a new markup in the model as one step; the tool goes back to Select (the markup
   *  selected) unless it stays on. Answers the markup as put. */
  function placed(markup) {
    const m = model.put(markup);
    if (!tool.sticky && !stayOn && !switching) {
      setTool("select");
      model.select([m.id]);
    }
    redraw();
    return m;
  }
  ctx.placed = placed;

  function pointsDown(e) {
    if (readOnly) return;
    const at = viewPoint(e);
    // A double-click's second press, where the first one was, places no point of its own (held
    // by Ortho or a guide from the first, it would leave a stray piece).
    if (gesture && gesture.at && distance(at, gesture.at) < CLICK) { gesture.pressed = true; return; }
    const p = pointOf(e);
    if (!gesture) {
      gesture = { kind: "points", start: p, last: p, fixed: [p], hover: p, pressed: true, from: at, at };
    } else {
      gesture.fixed.push(p);
      gesture.last = p;
      gesture.pressed = true;
      gesture.at = at;
    }
    if (gesture.fixed.length >= ending(tool.name, look(tool.name))) { finishPoints(); return; }
    showDraft();
  }

  function pointsUp(e) {
    const g = gesture;
    g.pressed = false;
    if (!g.dragging) return;
    g.dragging = false;
    const p = pointOf(e);
    if (CLOSING.has(tool.name)) {
      gesture = null;
      finishDraw(boxPoints(g.fixed[0], p));
    } else {
      g.fixed.push(p);
      g.last = p;
      if (g.fixed.length >= ending(tool.name, look(tool.name))) finishPoints();
      else showDraft();
    }
  }

  function finishPoints() {
    const g = gesture;
    if (!g || g.kind !== "points") return;
    gesture = null;
    if (adding && tool.name === "measureCount" && model.get(adding)) {
      // Add to Count: the points go to the count picked, which stays one markup.
      const id = adding;
      adding = null;
      model.update(id, (m) => { m.geometry.points = [...(m.geometry.points || []), ...g.fixed]; });
      redraw();
      return;
    }
    // A double-click on one spot with a tool that outlines a space fills the room there (Dynamic
    // Fill, fill.js).
    if (g.fixed.length === 1 && CLOSING.has(tool.name) && ctx.dynamicFill) {
      const answer = ctx.dynamicFill(g.fixed[0], tool.name, { subject: TITLES[tool.name] });
      if (answer.ok && !tool.sticky && !stayOn) { setTool("select"); model.select([answer.id]); }
      redraw();
      return;
    }
    finishDraw(g.fixed);
  }

  function eraseAlong(p) {
    const g = gesture;
    const ink = ctx.ink || {};
    const radius = (Number(ink.eraserSize) || 16) / 2 / shown.scale;
    const partial = ink.eraserMode === "partial";
    if (!g.originals) g.originals = pageMarkups().filter((m) => (m.type === "pen" || m.type === "highlight") && !locked(m));
    g.path = g.points;
    preview = new Map();
    drafts = [];
    g.result = [];
    for (const m of g.originals) {
      const runs = erase(m.geometry.points || [], g.path, radius, partial);
      if (!runs) continue;
      g.result.push([m, runs]);
      preview.set(m.id, runs.length ? { ...m, geometry: { ...m.geometry, points: runs[0] } } : null);
      drafts.push(...runs.slice(1).map((run, i) => piece(m, run, m.id + "-" + i)));
    }
    guide = g.path.map(toView);
    redraw();
  }

  /** What is left of a stroke past the first run the eraser left: the stroke again, with those
   *  points (a new id when it joins the model). */
  const piece = (m, run, id) => ({ ...m, id, geometry: { ...m.geometry, points: run } });

  function eraseDone(g) {
    const result = g.result || [];
    preview = null;
    drafts = [];
    guide = null;
    if (result.length) {
      model.change("erase", () => {
        for (const [m, runs] of result) {
          if (runs.length === 0) { model.remove(m.id); continue; }
          model.put({ ...m, geometry: { ...m.geometry, points: runs[0] } });
          for (const run of runs.slice(1)) model.put(piece(m, run, ""));
        }
      });
    }
    redraw();
  }

  /** Ends the drawing under way without a markup; true when there was one. */
  function cancel() {
    const g = gesture;
    hideLoupe();
    if (!g && !drafts.length && !preview && !band) return false;
    gesture = null;
    if (g && g.kind === "handler") g.handler.cancel();
    preview = null;
    drafts = [];
    band = null;
    guide = null;
    redraw();
    return !!g;
  }

  // ---- callout leaders ----------------------------------------------------------------

  function leaderGuide(p) {
    const m = model.get(leaderFor);
    if (!m) { leaderFor = null; return; }
    guide = [kneeFor(m.geometry.rect, p), p].map(toView);
    redraw();
  }

  function placeLeaderAt(p) {
    const id = leaderFor;
    leaderFor = null;
    guide = null;
    model.update(id, (m) => { m.geometry.leaders = [...(m.geometry.leaders || []), [p, kneeFor(m.geometry.rect, p)]]; });
    redraw();
  }

  // ---- text editing -------------------------------------------------------------------

  function placeEditor() {
    const m = editor.fresh || model.get(editor.id);
    if (!m || !shown) return;
    const b = editor.box = viewBox(m, shown);
    const area = editor.area;
    area.style.cssText = textCss(m.style, shown.scale);
    Object.assign(area.style, {
      position: "absolute", left: canvas.offsetLeft + b.x + "px", top: canvas.offsetTop + b.y + "px",
      width: b.width + "px", height: b.height + "px", transform: b.rotation ? `rotate(${b.rotation}deg)` : "",
    });
  }

  /** Opens the box for typing a text markup's text; a fresh markup joins the model when the
   *  typing ends with some text. */
  function openEditor(m, fresh) {
    const area = document.createElement("textarea");
    area.className = "editor";
    area.value = m.contents || "";
    area.spellcheck = spellcheck;
    editor = { id: m.id, area, fresh: fresh ? m : null, before: m.contents || "" };
    paper.appendChild(area);
    placeEditor();
    area.addEventListener("keydown", (e) => {
      e.stopPropagation();
      if (e.key === "Escape") { e.preventDefault(); closeEditor(true); }
      const key = (e.ctrlKey || e.metaKey) && !e.altKey && { b: "bold", i: "italic", u: "underline" }[e.key.toLowerCase()];
      if (key) { e.preventDefault(); toggleTextStyle(key); }
    });
    area.addEventListener("blur", () => closeEditor(true));
    area.addEventListener("input", () => {
      if (!editor.box.rotation && area.scrollHeight > area.clientHeight) area.style.height = area.scrollHeight + 2 + "px";
    });
    post({ type: "editing", id: m.id, active: true, typing: true });
    post({ type: "editText", note: "Type the text: Esc or a click outside the box ends it." });
    redraw();
    textStyleSay();
    area.focus();
  }

  /** Ends typing: the text kept (or a fresh markup left out when nothing was typed), or dropped. */
  function closeEditor(keep) {
    if (!editor) return;
    const { id, area, fresh, before, box } = editor;
    editor = null;
    const text = area.value;
    const grown = parseFloat(area.style.height) - box.height > 0.5
      ? rectOf(toPdf([box.x, box.y]), toPdf([box.x + box.width, box.y + parseFloat(area.style.height)])) : null;
    area.remove();
    post({ type: "editing", id, active: false, typing: false });
    const withText = (m) => ({ ...m, contents: text, geometry: grown ? { ...m.geometry, rect: grown } : m.geometry });
    if (keep && fresh && text.trim()) placed(withText(fresh));
    else if (keep && !fresh && (text !== before || grown) && model.get(id)) model.put(withText(model.get(id)));
    redraw();
    textStyleSay();
  }

  /** The box a text markup's text takes at the shown zoom, laid out as the overlay lays it out. */
  function fitted(m) {
    const b = viewBox(m, shown), probe = document.createElement("div");
    probe.style.cssText = textCss(m.style, shown.scale);
    Object.assign(probe.style, { position: "absolute", visibility: "hidden", boxSizing: "border-box",
      whiteSpace: "pre-wrap", width: "max-content", maxWidth: b.width + "px", height: "auto" });
    probe.textContent = m.contents || " ";
    paper.appendChild(probe);
    const w = probe.offsetWidth + 2, h = probe.offsetHeight + 2;
    probe.remove();
    const [x0, , , y1] = m.geometry.rect;
    return [x0, y1 - h / shown.scale, x0 + w / shown.scale, y1];
  }

  // ---- keys, wheel ---------------------------------------------------------------------

  document.addEventListener("keydown", (e) => {
    if (editor || /^(INPUT|TEXTAREA|SELECT)$/.test((e.target && e.target.tagName) || "") || (e.target && e.target.isContentEditable)) return;
    if (e.key === "Escape") {
      if (leaderFor) { leaderFor = null; guide = null; redraw(); }
      else cancel();
      return;
    }
    if (gesture && gesture.kind === "points") {
      if (e.key === "Enter") { e.preventDefault(); finishPoints(); return; }
      if (e.key === "Backspace") {
        e.preventDefault();
        gesture.fixed.pop();
        if (gesture.fixed.length === 0) cancel(); else showDraft();
        return;
      }
    }
    if ((e.key === "Delete" || e.key === "Backspace") && model.selection.length) {
      e.preventDefault();
      deleteSelection();
      return;
    }
    const name = toolForKey(toolKeys || window.allelinToolKeys, e);
    if (name) { e.preventDefault(); post({ type: "shellToolKey", tool: name }); }
  });

  // With the wheel set to zoom, a plain wheel zooms as the wheel with Ctrl does.
  view.addEventListener("wheel", (e) => {
    if (wheel !== "zoom" || e.ctrlKey || !state.page) return;
    e.stopImmediatePropagation();
    ctx.wheelZoom(e);
  }, { passive: false, capture: true });

  // ---- the api -------------------------------------------------------------------------

  /** Puts a tool up (setTool(name, { sticky, preset, … })): the drawing under way ends, typing
   *  ends, and the program hears of it. Read-only takes no drawing tool. */
  function setTool(name, options = {}) {
    const wanted = String(name || "select");
    cancel();
    switching = true;
    closeEditor(true);
    switching = false;
    leaderFor = null;
    adding = null;
    const draws = wanted !== "select" && wanted !== "pan";
    tool.name = readOnly && draws ? "select" : wanted;
    tool.sticky = !!(options && options.sticky) && tool.name === wanted;
    tool.options = options || {};
    svg.setAttribute("data-tool", tool.name);
    sayTool();
    redraw();
  }

  /**
   * Sets a look (setStyle(patch, { record })): on the selected markups (one undo step), on the box
   * being typed into, else on the tool that is up once the script that called ends (so a look set
   * just before setTool goes to the tool it puts up).
   */
  function setStyle(patch) {
    if (!patch || typeof patch !== "object") return;
    const typing = editor && !editor.fresh ? model.get(editor.id) : null;
    const targets = readOnly ? [] : (typing ? [typing] : model.selected()).filter((m) => !locked(m));
    if (editor && editor.fresh) editor.fresh.style = { ...editor.fresh.style, ...patch };
    if (targets.length) {
      model.change("style", () => { for (const m of targets) model.put({ ...m, style: { ...m.style, ...patch } }); });
    } else if (!typing && !model.selection.length) {
      if (!staged) queueMicrotask(() => {
        ctx.toolStyles.set(tool.name, { ...(ctx.toolStyles.get(tool.name) || {}), ...staged });
        staged = null;
      });
      staged = { ...(staged || {}), ...patch };
    }
    if (editor) placeEditor();
    redraw();
  }

  /** Selects markups by id (none: nothing selected). */
  function select(ids) {
    model.select(Array.isArray(ids) ? ids : ids == null ? [] : [ids]);
  }

  /** Removes the selected markups that are not locked, as one step, else the picked link (links.js);
   *  answers how many went. */
  function deleteSelection() {
    if (readOnly) return 0;
    const ids = model.selected().filter((m) => !locked(m)).map((m) => m.id);
    if (ids.length) model.remove(ids);
    else if (ctx.removeLink) return ctx.removeLink();
    return ids.length;
  }

  /** Selects markups and brings them into the middle of the view (smoothly when asked). */
  function reveal(ids, options = {}) {
    const list = [].concat(ids || []).map((id) => model.get(id)).filter(Boolean);
    model.select(list.map((m) => m.id));
    const here = list.filter((m) => m.page === state.pageIndex);
    if (!shown || here.length === 0) return;
    const [x0, y0, x1, y1] = around(here.flatMap((m) => outlinePoints(m).map(toView)));
    const sheet = canvas.getBoundingClientRect(), host = view.getBoundingClientRect();
    view.scrollTo({
      left: view.scrollLeft + sheet.left - host.left + (x0 + x1) / 2 - view.clientWidth / 2,
      top: view.scrollTop + sheet.top - host.top + (y0 + y1) / 2 - view.clientHeight / 2,
      behavior: options && options.animate ? "smooth" : "auto",
    });
  }

  /** Turns bold, italic, underline or strikethrough on or off for the box being typed into, else
   *  for the selected text boxes, callouts and stamps (one step); the program hears the state. */
  function toggleTextStyle(key) {
    if (!STYLE_KEYS.includes(key) || readOnly) return;
    const targets = editor ? [editor.fresh || model.get(editor.id)].filter(Boolean) : styled(model.selected()).filter((m) => !locked(m));
    if (targets.length === 0) return;
    const on = !textStyleState(targets, !!editor)[key];
    if (editor && editor.fresh) editor.fresh.style = { ...editor.fresh.style, [key]: on };
    else model.change("style", () => { for (const m of targets) model.put({ ...m, style: { ...m.style, [key]: on } }); });
    if (editor) placeEditor();
    redraw();
    const names = { bold: "Bold", italic: "Italic", underline: "Underline", strike: "Strikethrough" };
    textStyleSay(`${names[key]} ${on ? "on" : "off"}`);
  }

  return {
    setTool,
    /** Fit Box to Text: each selected text box or callout takes the size of its text, its top left
     *  kept, no wider than it was; one step. */
    autosizeText() {
      const list = model.selected().filter((m) => TEXT.has(m.type) && !locked(m) && (m.geometry || {}).rect);
      if (!list.length || !shown) return;
      model.change("edit", () => list.forEach((m) => model.update(m.id, (c) => { c.geometry.rect = fitted(c); })));
    },
    count: {
      /** Add to Count: the Count tool's next points go to this count. */
      resume(id) {
        const c = model.get(id);
        if (!c || c.type !== "measureCount" || readOnly || locked(c)) return;
        setTool("measureCount");
        adding = c.id;
      },
    },
    setStyle,
    /** The tools' own preferences: whether a tool stays on after a markup (Tools Stay On). */
    setToolOptions: (options) => { stayOn = !!(options && options.stayOn); },
    select,
    deleteSelection,
    reveal,
    toggleTextStyle,
    /** Read-only: markups can be selected but not drawn, moved, typed into or deleted. */
    setReadOnly: (on) => {
      readOnly = !!on;
      if (readOnly) { closeEditor(true); if (tool.name !== "select" && tool.name !== "pan") setTool("select"); }
      redraw();
    },
    /** How a finger places points: { mode: "off" | "loupe" | "offset", pen: loupe for a pen too }. */
    setTouchPlacing: (options) => { touch = { mode: (options && options.mode) || "loupe", pen: !!(options && options.pen) }; },
    /** What the plain wheel does over the drawing: "zoom" or "scroll". */
    setWheelMode: (mode) => { wheel = mode === "zoom" ? "zoom" : "scroll"; },
    /** The one-key tools (catalog key → tool name) the page reports as "shellToolKey". */
    setToolKeys: (map) => { toolKeys = map && typeof map === "object" ? map : null; },
    /** Typing options: { spellcheck }. */
    setEditingOptions: (options) => {
      spellcheck = !(options && options.spellcheck === false);
      if (editor) editor.area.spellcheck = spellcheck;
    },
    /** Keeps the drawing's top `px` CSS pixels clear of a bar laid over it. */
    setTopCover: (px) => { view.style.top = Math.max(0, Number(px) || 0) + "px"; },
    /** Shows the sheet inverted (light lines on dark) or as printed; markups keep their colours. */
    setInvert: (on) => { canvas.classList.toggle("inverted", !!on); },
    setInvertDrawing: (on) => { canvas.classList.toggle("inverted", !!on); },
    /** Adds a leader to a callout: its tip follows the pointer until a click places it (Esc ends). */
    placeLeader: (id) => {
      const m = model.get(id);
      if (!m || m.type !== "callout" || locked(m) || readOnly) return;
      cancel();
      leaderFor = m.id;
    },
    /** Removes a callout's leader by its place; a callout keeps one at least. */
    deleteLeader: (id, index) => {
      const m = model.get(id);
      const leaders = m && Array.isArray((m.geometry || {}).leaders) ? m.geometry.leaders : [];
      if (!m || locked(m) || readOnly || leaders.length < 2 || !(index >= 0 && index < leaders.length)) return;
      model.update(id, (c) => { c.geometry.leaders.splice(index, 1); });
    },
  };
}
