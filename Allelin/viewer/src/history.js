// The markups' history (window.allelin.history): each markup's events as the inspector lists them
// (HistoryEvents.cs: { at, author, action, field, from, to }), the time of the file's last revision
// (ChangesSince), and the shading of the markups changed since a time on the sheet.

import { bounds } from "./geometry.js";
import { iso } from "./marks.js";

const FIELDS = ["subject", "contents", "status", "layer"];
const text = (v) => (v === undefined || v === null ? "" : typeof v === "string" ? v : JSON.stringify(v));

/** What a markup's file says of its past: made (when, by whom), its replies, and a later change
 *  (by someone the file doesn't name). */
export function fromFile(m) {
  const events = [{ at: m.created, author: m.author || "", action: "created", field: "", from: "", to: "" }];
  if (m.modified && m.modified > m.created) events.push({ at: m.modified, author: "", action: "edited", field: "", from: "", to: "" });
  for (const r of Array.isArray(m.replies) ? m.replies : [])
    if (r) events.push({ at: r.created || "", author: r.author || "", action: "replied", field: "", from: "", to: r.contents || "" });
  return events;
}

/** The events of one change of a markup from `before` to `after` (either null when it was made
 *  or deleted): each field, style key and column that changed with its old and new text; "moved"
 *  when its geometry did, "grouped" or "ungrouped", "locked" or "unlocked", "replied". */
export function changes(before, after, at, author) {
  const event = (action, field = "", from = "", to = "") => ({ at, author, action, field, from, to });
  if (!before) return after ? [event("created")] : [];
  if (!after) return [event("deleted")];
  const out = [];
  for (const key of FIELDS) if (text(before[key]) !== text(after[key])) out.push(event("edited", key, text(before[key]), text(after[key])));
  for (const group of ["style", "columns"]) {
    const a = before[group] || {}, b = after[group] || {};
    for (const key of new Set([...Object.keys(a), ...Object.keys(b)]))
      if (text(a[key]) !== text(b[key])) out.push(event("edited", group + "." + key, text(a[key]), text(b[key])));
  }
  if (text(before.geometry) !== text(after.geometry)) out.push(event("moved"));
  if ((before.group || "") !== (after.group || "")) out.push(event(after.group ? "grouped" : "ungrouped"));
  if (!!before.locked !== !!after.locked) out.push(event(after.locked ? "locked" : "unlocked"));
  if (text(before.replies) !== text(after.replies)) {
    const last = (after.replies || [])[(after.replies || []).length - 1];
    if (last) out.push(event("replied", "", "", last.contents || ""));
  }
  return out;
}

/** The markups changed (made or modified) at or after `since` (ISO text). */
export const changedSince = (markups, since) => {
  const t = Date.parse(since);
  return markups.filter((m) => Date.parse(m.modified) >= t || Date.parse(m.created) >= t);
};

/** window.allelin.history: events(id), lastRevisionTime(), showChanges(since). */
export function api(ctx) {
  const { model, state } = ctx;
  let log = new Map(), file = new Map(), loading = false, since = null;
  // The shading: an SVG over the sheet, passing the pointer through.
  const svg = document.createElementNS("http://www.w3.org/2000/svg", "svg");
  svg.style.cssText = "position:absolute;pointer-events:none;overflow:visible;display:none";
  ctx.paper.appendChild(svg);

  function shade() {
    const shown = !!since && !!state.viewport;
    svg.style.display = shown ? "" : "none";
    if (!shown) return;
    Object.assign(svg.style, { left: ctx.canvas.offsetLeft + "px", top: ctx.canvas.offsetTop + "px", width: ctx.canvas.style.width, height: ctx.canvas.style.height });
    svg.replaceChildren(...changedSince(model.onPage(state.pageIndex), since).filter(ctx.visible).map((m) => {
      const b = bounds(m);
      const [[x0, y0], [x1, y1]] = [ctx.toView([b[0], b[1]]), ctx.toView([b[2], b[3]])];
      const r = document.createElementNS(svg.namespaceURI, "rect");
      for (const [k, v] of Object.entries({ x: Math.min(x0, x1) - 4, y: Math.min(y0, y1) - 4, width: Math.abs(x1 - x0) + 8,
        height: Math.abs(y1 - y0) + 8, rx: 4, fill: "rgba(255, 176, 0, 0.25)", stroke: "#ff9800", "stroke-width": 2 })) r.setAttribute(k, v);
      return r;
    }));
  }

  ctx.events.on("open", () => { log = new Map(); file = new Map(); since = null; loading = true; shade(); });
  // The first render after an open follows the areas' loading: the file's markups are in.
  ctx.events.on("shown", () => {
    if (loading) {
      loading = false;
      file = new Map(model.markups.map((m) => [m.id, JSON.parse(JSON.stringify(m))]));
    }
    shade();
  });
  model.on((event) => {
    if (event.reason === "selection" || event.reason === "pages") return;
    const undo = event.reason === "undo";
    const step = undo ? model.undone[model.undone.length - 1] : model.done[model.done.length - 1];
    if (step) {
      const at = iso();
      for (const id of event.ids) {
        const [before, after] = undo ? [step.after.get(id), step.before.get(id)] : [step.before.get(id), step.after.get(id)];
        const events = changes(before, after, at, model.author);
        if (events.length) log.set(id, [...(log.get(id) || []), ...events]);
      }
    }
    shade();
  });

  return {
    history: {
      /** A markup's events: what its file says, then this session's changes. */
      events(id) {
        const saved = file.get(String(id));
        return { events: [...(saved ? fromFile(saved) : []), ...(log.get(String(id)) || [])] };
      },
      /** When the file was last revised: the later of its modification date and its markups' last
       *  change as it was opened; null when it says neither. */
      async lastRevisionTime() {
        if (!state.doc) return null;
        const { info } = await state.doc.getMetadata().catch(() => ({ info: {} }));
        const date = info && info.ModDate ? ctx.pdfjs.PDFDateString.toDateObject(info.ModDate) : null;
        const times = [...file.values()].flatMap((m) => [m.created, m.modified]).map(Date.parse).filter(Number.isFinite);
        if (date) times.push(date.getTime());
        return times.length ? iso(Math.max(...times)) : null;
      },
      /** Shades the markups changed since a time (ISO text) on the sheet; null clears it.
       *  Answers how many markups of the document changed since. */
      showChanges(time) {
        since = time && Number.isFinite(Date.parse(time)) ? time : null;
        shade();
        return since ? changedSince(model.markups, since).length : 0;
      },
    },
  };
}
