// Copying, cutting, pasting and duplicating markups. The clipboard text is what both programs read
// (MarkupClipboard.IsMarkups on Linux; the Windows window's own paste reads allelinMarkups, page
// and markups): { kind: "allelin-markups", allelinMarkups: 1, page, doc, markups }, `doc` being the
// fingerprint of the document they came from, so a paste knows whether it lands in another one.

import { bounds, translate, union } from "./geometry.js";
import { iso, newId } from "./marks.js";
import { locked } from "./arrange.js";

export const KIND = "allelin-markups";

/** How far a paste onto its own sheet (or a duplicate) lands from the originals: right and down. */
export const OFFSET = 12;

/** The clipboard text of markups copied from sheet `page` of the document `doc`. */
export const clip = (markups, page, doc) => JSON.stringify({ kind: KIND, allelinMarkups: 1, page, doc, markups });

/** A clipboard text read back: { page, doc, markups } with the entries that have a type and a
 *  geometry; null when it holds no markups. */
export function readClip(text) {
  let o;
  try { o = JSON.parse(text); } catch { return null; }
  if (!o || typeof o !== "object" || (o.kind !== KIND && o.allelinMarkups == null) || !Array.isArray(o.markups)) return null;
  const markups = o.markups.filter((m) => m && typeof m.type === "string" && m.type && m.geometry && typeof m.geometry === "object");
  return markups.length ? { page: Number.isInteger(o.page) ? o.page : null, doc: typeof o.doc === "string" ? o.doc : "", markups } : null;
}

/** Copies to paste (Markup.CopiesForPaste): new ids, on `page` (null: each on its own), moved by (dx, dy), by `author`
 *  made `at`; markups grouped together stay together in a new group of their own; a layer the
 *  document lacks gives way to `layer`; a placed PDF is left out of another document (`skipped`). */
export function copiesFor(markups, { page, dx = 0, dy = 0, author, at, layers, layer, sameDoc }) {
  const groups = new Map(), copies = [];
  let skipped = 0;
  for (const m of markups) {
    if (m.type === "placed" && !sameDoc) { skipped++; continue; }
    const c = JSON.parse(JSON.stringify(m));
    Object.assign(c, { id: newId(), page: page ?? m.page, author, created: at, modified: at, geometry: translate(m.geometry, dx, dy) });
    if (c.group) {
      if (!groups.has(c.group)) groups.set(c.group, newId());
      c.group = groups.get(c.group);
    }
    if (c.layer && !layers.some((l) => l.name === c.layer || l.id === c.layer)) c.layer = layer;
    copies.push(c);
  }
  return { copies, skipped };
}

/** copyMarkups, cutMarkups, pasteMarkups and duplicateSelection. */
export function api(ctx) {
  const { model, state } = ctx;
  // Where the pointer last was over the view, and where the last context menu opened.
  let pointer = null, context = null;
  const at = (e) => ({ clientX: e.clientX, clientY: e.clientY });
  ctx.view.addEventListener("pointermove", (e) => { pointer = at(e); }, true);
  ctx.view.addEventListener("pointerdown", (e) => { if (e.button === 2) context = at(e); }, true);
  ctx.view.addEventListener("contextmenu", (e) => { context = at(e); }, true);

  const fingerprint = () => (state.doc && state.doc.fingerprints && state.doc.fingerprints[0]) || "";
  /** The sheet's PDF point under a client point, null off the sheet. */
  function onSheet(p) {
    if (!p || !state.viewport) return null;
    const box = ctx.canvas.getBoundingClientRect();
    const inside = p.clientX >= box.left && p.clientX <= box.right && p.clientY >= box.top && p.clientY <= box.bottom;
    return inside ? ctx.toPdf(p) : null;
  }
  const options = (page, dx, dy, sameDoc) => ({ page, dx, dy, sameDoc, author: model.author, at: iso(), layers: model.layers, layer: model.layer });

  function copy() {
    const selected = model.selected();
    return selected.length ? clip(selected, selected[0].page, fingerprint()) : "";
  }

  return {
    /** The selection's clipboard text; empty when nothing is selected. */
    copyMarkups: copy,
    /** The selection's clipboard text, its unlocked markups deleted (one undoable step). */
    cutMarkups() {
      const text = copy();
      const gone = model.selected().filter((m) => !locked(model, m)).map((m) => m.id);
      if (gone.length) model.change("cut", () => model.remove(gone));
      return text;
    },
    /**
     * Pastes a clipboard text (MarkupClipboard.PasteScript): at the pointer or where the context
     * menu opened (the copies centred there), in place (`inPlace`), or in place on each of
     * `pages` but the one they were copied from. Off the sheet, a paste onto the sheet they came
     * from lands OFFSET away. One undoable step; the copies on the shown sheet end up selected.
     * Answers { ok, n, skipped, sheets } or { ok: false, reason }.
     */
    pasteMarkups(text, how = {}) {
      // A copied trace sheet pastes as one, with its tint, clip and place (trace.js).
      if (/"traceSheet"/.test(String(text)) && window.allelin.trace) return JSON.parse(window.allelin.trace.pasteSheet(text, { pages: [state.pageIndex] }));
      const set = readClip(text);
      if (!set) return { ok: false, reason: "the clipboard holds no markups" };
      if (!state.doc) return { ok: false, reason: "no drawing is open" };
      const sameDoc = !!set.doc && set.doc === fingerprint();
      let pages = [state.pageIndex], dx = 0, dy = 0;
      if (Array.isArray(how.pages)) {
        pages = how.pages.filter((p) => Number.isInteger(p) && p >= 0 && p < state.pageCount && !(sameDoc && p === set.page));
        if (!pages.length) return { ok: false, reason: "choose a sheet other than the one they were copied from" };
      } else if (!how.inPlace) {
        const point = onSheet(how.at === "context" ? context : pointer);
        const b = union(set.markups.map((m) => bounds({ geometry: m.geometry })));
        if (point && b) [dx, dy] = [point[0] - (b[0] + b[2]) / 2, point[1] - (b[1] + b[3]) / 2];
        else if (sameDoc && set.page === state.pageIndex) [dx, dy] = [OFFSET, -OFFSET];
      }
      let n = 0, skipped = 0;
      const shown = [];
      model.change("paste", () => {
        for (const page of pages) {
          const made = copiesFor(set.markups, options(page, dx, dy, sameDoc));
          [n, skipped] = [made.copies.length, made.skipped];
          for (const m of made.copies) {
            model.put(m, false);
            if (page === state.pageIndex) shown.push(m.id);
          }
        }
      });
      if (n === 0) return { ok: false, reason: "a placed PDF pastes only into the document it was placed in" };
      model.select(shown);
      return { ok: true, n, skipped, sheets: pages.length };
    },
    /** Copies of the selection OFFSET away on their sheet, selected (one undoable step). */
    duplicateSelection() {
      const selected = model.selected();
      if (!selected.length) return;
      const made = copiesFor(selected, options(null, OFFSET, -OFFSET, true));
      model.change("duplicate", () => made.copies.forEach((m) => model.put(m, false)));
      model.select(made.copies.map((m) => m.id));
    },
  };
}
