// Split View's side of the page (window.allelin.viewsync, setViewSync), as MainWindow's SplitPanes,
// SplitView, Stamps and Prompts pieces, MainForm's SplitView and StampsAndStandards pieces and
// SplitScripts call it: two panes, each a page of its own, kept
// in step by the program, which carries what one says to the other. A pane showing the same
// document is seeded with the primary's model (seedData, seed) or opens its snapshot (snapshot);
// from then on each pane tells its changes ("mirror": ops with its origin and sequence) and takes
// the other's (receive), which are no undo step of its own. With the views synced, each tells its
// view as it moves ("view": sheet, zoom and the sheet's point at the view's top left) and follows
// the other's (follow), keeping the offset the user nudged. A click in a pane says "acted".
// The assistants' tools (window.allelin.mcp) are mcp.js's, joined here.

import { writePdf } from "./save.js";
import { base64 } from "./xlsx.js";
import { draftApi, mcpApi } from "./mcp.js";

/** This page's edit origin: a number of its own, under the ids the program relays pane 2's
 *  origins under (MirrorBook.SecondOrigin). */
const newOrigin = () => 1 + Math.floor(Math.random() * 999_998);

const clone = (value) => JSON.parse(JSON.stringify(value));

/** The model's ops that give another copy what a change touched: each markup as it is now, or
 *  its removal. */
export const opsFor = (model, ids) => ids.map((id) => {
  const m = model.get(id);
  return m ? { op: "put", markup: clone(m) } : { op: "delete", id };
});

/** What the model holds besides its markups (their stacking order, the layers and their folders, the sheets' fields,
 *  the columns, the revision schedule), as JSON text each, to tell which of them a change moved. */
export const extras = (model) => ({
  order: JSON.stringify(model.markups.map((m) => m.id)),
  layers: JSON.stringify(model.layers),
  folders: JSON.stringify(model.folders),
  pages: JSON.stringify(model.pages),
  columns: JSON.stringify(model.columns),
  revisions: JSON.stringify(model.revisions),
});

/** Those of `now` that differ from `before`, parsed; null when none does. */
export function moved(before, now) {
  const changed = Object.keys(now).filter((key) => now[key] !== before[key]);
  return changed.length ? Object.fromEntries(changed.map((key) => [key, JSON.parse(now[key])])) : null;
}

/** Lays another copy's order, layers (and folders), sheets' fields, columns and revision schedule (`meta`) into
 *  the model, with no history, as its markups came; the areas hear one change. */
export function layMeta(model, meta) {
  const ids = [];
  if (meta.order) {
    const at = new Map(meta.order.map((id, i) => [id, i]));
    const rank = (m) => (at.has(m.id) ? at.get(m.id) : Infinity);
    model.markups = model.markups.map((m, i) => [m, i]).sort(([a, i], [b, j]) => rank(a) - rank(b) || i - j).map(([m]) => m);
    ids.push(...model.markups.filter((m) => at.has(m.id)).map((m) => m.id));
  }
  if (meta.layers) model.layers = meta.layers;
  if (meta.folders) model.folders = meta.folders;
  if (meta.columns) [model.columns, model.columnsRev] = [meta.columns, model.rev + 1];
  if ("revisions" in meta) model.revisions = meta.revisions;
  if (meta.pages && meta.pages.length === model.pages.length) {
    model.pages = meta.pages;
    model.pagesRev = model.rev + 1;
  }
  model.changed("edit", ids);
}

/** Whether two views put the sheet in the same place (to a fraction of a pixel). */
export const sameView = (a, b) => !!a && !!b && a.page === b.page && Math.abs(a.zoom - b.zoom) < 1e-6
  && Math.abs(a.x - b.x) * a.zoom < 0.5 && Math.abs(a.y - b.y) * a.zoom < 0.5;

export function api(ctx) {
  const { model, state, view, canvas, post } = ctx;
  const origin = newOrigin();
  let seq = 0;
  /** "primary" or "second" while Split View is open; whether this pane tells its changes. */
  let role = null;
  let mirror = false;
  /** The sheets' layout: it moves on each time the pane takes another document (a change of
   *  its sheets is one), and a seed gives the primary's, so an edit made on other sheets than
   *  this pane holds is known. */
  let layout = 0, laid = null;
  const layoutNow = () => {
    if (state.doc !== laid) [laid, layout] = [state.doc, layout + 1];
    return layout;
  };
  let before = extras(model);
  let receiving = false;
  /** Whether this pane tells its view and follows the other's sheet too (setViewSync). */
  let sync = { on: false, sheets: false };
  /** The view last told or taken: a scroll that leaves the view there says nothing. */
  let agreed = null;
  let following = false;
  let queued = null, draining = null;

  const remember = () => { before = extras(model); };

  // A change of this pane's goes to the other; one that came from it doesn't go back.
  model.on((event) => {
    if (event.reason === "selection" || receiving || !mirror) return;
    const now = extras(model), meta = moved(before, now);
    before = now;
    const ops = opsFor(model, event.ids || []);
    if (!ops.length && !meta) return;
    post({ type: "mirror", from: origin, seq: ++seq, ops, ...(meta ? { meta } : {}), layout: layoutNow() });
  });

  /** Where the view is: the sheet, the zoom and the sheet's point at the view's top left, in CSS
   *  pixels at zoom 1 (the unit of the program's offsets), and the fit it follows, if any. */
  function current() {
    if (!state.page) return null;
    const box = view.getBoundingClientRect(), sheet = canvas.getBoundingClientRect();
    return {
      page: state.pageIndex, zoom: state.zoom, x: (box.left - sheet.left) / state.zoom, y: (box.top - sheet.top) / state.zoom,
      ...(state.fitting ? { fitting: state.fitting } : {}),
    };
  }

  /** Scrolls so the sheet's point (x, y) is at the view's top left. */
  function scrollTo(x, y) {
    const box = view.getBoundingClientRect(), sheet = canvas.getBoundingClientRect();
    view.scrollLeft += x * state.zoom - (box.left - sheet.left);
    view.scrollTop += y * state.zoom - (box.top - sheet.top);
  }

  /** Tells the view when it moved from where it was agreed, while the views are synced. */
  function tell() {
    if (!sync.on || following || !state.page) return;
    const v = current();
    if (sameView(v, agreed)) return;
    agreed = v;
    post({ type: "view", zoom: v.zoom, view: v });
  }
  view.addEventListener("scroll", tell, { passive: true });
  ctx.events.on("shown", tell);
  view.addEventListener("pointerdown", () => post({ type: "acted" }), true);

  /** Puts the view where `v` says, moved by `offset`; its sheet too when `sheets`. */
  async function place(v, offset, sheets) {
    following = true;
    try {
      if (sheets && Number.isInteger(v.page) && v.page !== state.pageIndex) await ctx.goTo(v.page);
      if (!state.page) return;
      // The new size is laid out at once; the sheet draws after.
      if (v.zoom > 0 && Math.abs(v.zoom - state.zoom) > 1e-9) ctx.zoomTo(v.zoom);
      if (Number.isFinite(v.x) && Number.isFinite(v.y)) scrollTo(v.x + (Number(offset.dx) || 0), v.y + (Number(offset.dy) || 0));
      agreed = current();
    } finally {
      following = false;
    }
  }

  /** Follows the views as they come, the newest winning over those still waiting. A zoom alone
   *  (what a page says as it zooms, following too) is left: each zoom is told with its place once
   *  drawn, and following the other's would answer it, two zooms crossing swapping for ever. */
  function follow(v, offset) {
    if (!v || !Number.isFinite(v.x) || !Number.isFinite(v.y)) return undefined;
    queued = { v, offset: offset || {} };
    draining = draining || (async () => {
      while (queued) {
        const next = queued;
        queued = null;
        await place(next.v, next.offset, sync.sheets);
      }
      draining = null;
    })();
    return draining;
  }

  return {
    viewsync: {
      /** This pane's part: { pane, role: "primary" | "second", mirror } (mirror: it tells its
       *  changes). */
      setRole(r) {
        role = (r && r.role) || null;
        mirror = !!(r && r.mirror);
        remember();
      },

      /** Tells its changes or stops (a pane seeded from another tab's page). */
      enableMirror(on) {
        mirror = !!on;
        remember();
      },

      /** The model another pane of this document is seeded with (JSON text), with this pane's
       *  origin and the sequence of the last change it told, which the seed holds. */
      seedData() {
        remember();
        return JSON.stringify({
          from: origin, seq, layout: layoutNow(), pageCount: state.pageCount, dirty: model.dirty,
          markups: model.markups, layers: model.layers, folders: model.folders, layer: model.layer, columns: model.columns, pages: model.pages, revisions: model.revisions,
        });
      },

      /** Takes another pane's model (its seedData, as text or parsed) in place of this one's,
       *  as no undo step; answers how many markups came. A document of other sheets refuses it. */
      seed(data) {
        const d = typeof data === "string" ? JSON.parse(data) : data;
        if (!state.doc) throw new Error("No document is open in this pane.");
        if (d.pageCount != null && d.pageCount !== state.pageCount) {
          throw new Error(`The other pane's document has ${d.pageCount} sheets and this one ${state.pageCount}: this pane keeps its own copy.`);
        }
        const ids = new Set(model.markups.map((m) => m.id));
        receiving = true;
        try {
          model.load(clone(d.markups || []), clone(d.layers || []), clone(d.columns || []), clone(d.revisions ?? null), clone(d.folders || { list: [], order: [] }));
          if (Array.isArray(d.pages) && d.pages.length === model.pages.length) model.pages = clone(d.pages);
          model.layer = d.layer || "";
          for (const m of model.markups) ids.add(m.id);
          model.pagesRev = model.columnsRev = model.rev + 1;
          model.changed("load", [...ids]);
          model.dirty = !!d.dirty;
        } finally {
          receiving = false;
        }
        if (Number.isInteger(d.layout)) [laid, layout] = [state.doc, d.layout];
        remember();
        return model.markups.length;
      },

      /** The other pane's change (its ops, origin, sequence, what else it moved and the layout
       *  it was made on), as no undo step. Pane 2 leaves one made on sheets it doesn't hold yet:
       *  its reload brings them. */
      receive(ops, from, seqOf, meta, made) {
        if (role === "second" && made != null && made !== layoutNow()) return;
        receiving = true;
        try {
          model.applyOps(ops || [], { history: false });
          if (meta) layMeta(model, meta);
        } finally {
          receiving = false;
        }
        remember();
      },

      /** The document as Save would write it (its markups and sheets as they are now), as
       *  base64, for another pane to open. */
      async snapshot() {
        if (!state.doc) throw new Error("No document is open.");
        return base64(await writePdf(ctx.PDFDocument, await state.doc.getData(), model));
      },

      /** Where the view is (null with no sheet shown). */
      current,

      /** Shows a view current() gave: its sheet, and its zoom and place, or the fit it followed
       *  (fitted to this pane). */
      async show(v) {
        if (!v) return;
        if (!v.fitting) return place(v, {}, true);
        if (v.page !== state.pageIndex) await ctx.goTo(v.page);
        await (v.fitting === "width" ? window.allelin.fitWidth() : window.allelin.fit());
      },

      /** Follows the other pane's view ({ dx, dy }: the offset to keep, in its units). */
      follow,

      /** Tells the program this pane's sheet, view and selection again, as the pane that has the
       *  focus now. */
      announce() {
        if (!state.page) return;
        post({ type: "page", index: state.pageIndex, count: state.pageCount, label: model.pages[state.pageIndex].label || String(state.pageIndex + 1) });
        const v = current();
        post({ type: "view", zoom: v.zoom, view: v });
        model.emit({ reason: "selection", ids: model.selection });
      },
    },

    /** Syncs the views or stops ({ on, sheets }: the other pane follows this one's sheet too). */
    setViewSync(o) {
      sync = { on: !!(o && o.on), sheets: !!(o && o.sheets) };
      agreed = sync.on ? current() : null;
    },

    mcp: mcpApi(ctx),
    ...draftApi(ctx),
  };
}
