// Legends, flattening and the exported copies. A legend (Markups ▸ Insert Legend…) is a markup
// of type "legend" holding a table of the markups by subject, status, author or layer, with their
// counts and measurement totals (legendtable.js); a revision schedule (Insert Revision Schedule)
// is one of kind "revisions" listing the document's revisions (review.js keeps them on the model).
// A live legend follows every change of the markups (a revision schedule, of the schedule); a
// frozen one takes its rows anew on Refresh. Flatten draws markups into the sheets' content and takes them out of
// the model, one step; Unflatten brings back every flattened markup the sheets still hold
// (flatten.js). Export ▸ Flattened Copy and Markups Summary PDF write a copy where the program
// said (the document scheme's ?export), tell it ("exported": { kind, bytes }), and reject with
// the reason when they can't (the program then hears "shellCopyFailed").

import { fitted, legendRows, scheduleRows } from "./legendtable.js";
import { flatten, unflatten } from "./flatten.js";
import { addSummary } from "./summary.js";
import { writePdf } from "./save.js";
import { MARKUPS_FILE, dropAttachments, flattenAnnotations, loadPdf, savePdf } from "./docwrite.js";
import { newId } from "./marks.js";
import { DEFAULT_SCALE, lengthText, measureOf, readScale } from "./measure.js";

/** Where a new legend goes: this far (points) in from the sheet's top right corner as it shows. */
const INSET = 36;

const clone = (value) => JSON.parse(JSON.stringify(value));

export function api(ctx) {
  const { model, state, post } = ctx;

  /** The scale a markup measures in (as the measuring area has it): its own, its sheet's, else
   *  the program's default. */
  const scaleOf = (m) => readScale(m.scale) || readScale(((model.pages[m.page] || {}).scales || [])[0]) || ctx.defaultScale || DEFAULT_SCALE;
  const measure = (m) => {
    const scale = scaleOf(m), value = measureOf(m, scale);
    return value && { ...value, scale };
  };
  const sheetName = (page) => (model.pages[page] && model.pages[page].label) || String(page + 1);

  /** The legend with its rows worked out from the markups (or the schedule) now, and its box
   *  fitted to them. */
  function fresh(m) {
    const next = clone(m);
    next.legend.rows = next.legend.kind === "revisions"
      ? scheduleRows(model.revisions, sheetName(m.page))
      : legendRows(model.markups, next.legend, m.page, measure, lengthText);
    next.geometry.rect = fitted(next);
    return next;
  }
  const same = (a, b) => JSON.stringify([a.legend.rows, a.geometry.rect]) === JSON.stringify([b.legend.rows, b.geometry.rect]);
  const legend = (m) => m && m.type === "legend" && m.legend && Array.isArray((m.geometry || {}).rect);
  const live = (m) => m.legend.live !== false;

  // Live legends follow each change of the markups (and of the schedule) as it comes, outside the
  // undo history: they follow undo and redo the same way.
  model.on((event) => {
    if (event.reason === "selection") return;
    const ops = model.markups.filter((m) => legend(m) && live(m)).map((m) => [m, fresh(m)])
      .filter(([m, next]) => !same(m, next)).map(([, next]) => ({ op: "put", markup: next }));
    if (ops.length) model.applyOps(ops, { history: false });
  });

  /** Puts a new legend on the shown sheet, upright on the screen, its top right corner `INSET`
   *  in from the sheet's, and selects it. */
  function place(title, def) {
    if (!state.doc || !state.viewport) return;
    const turn = (state.page && state.page.rotate) || 0, view = state.viewport;
    const m = model.make("legend", state.pageIndex, { rect: [0, 0, 0, 0] },
      { stroke: "#000000", fill: "#FFFFFF", color: "#000000", width: 0.75, ...(turn ? { rotation: turn } : {}) },
      { subject: title, legend: { ...def, fontSize: 9, live: true } });
    const size = fresh(m).geometry.rect;
    const across = (size[2] - size[0]) * view.scale, inset = INSET * view.scale;
    const corner = view.convertToPdfPoint(view.width - inset - across, inset);
    // The box round that corner, then fitted to its rows.
    m.geometry.rect = [corner[0], corner[1], corner[0], corner[1]];
    model.select([model.put(fresh(m)).id]);
  }

  /** Writes a copy where the program said (the document scheme's export target) and tells it. */
  async function exported(kind, bytes) {
    const answer = await fetch(state.url + "?export", { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
    if (!answer.ok) throw new Error((await answer.text()) || `The copy couldn't be written (HTTP ${answer.status}).`);
    post({ type: "exported", kind, bytes: bytes.length });
  }
  /** The open document as Save writes it, loaded by pdf-lib. */
  async function saved() {
    if (!state.doc) throw new Error("No document is open.");
    return loadPdf(await writePdf(ctx.PDFDocument, await state.doc.getData(), model));
  }
  /** Each sheet where it was: a flattening changes the sheets' drawing, not their order. */
  const inPlace = () => model.pages.map((_, i) => i);
  /** Runs a flattening, telling the program (a log) what kept it from going. */
  const logged = (work) => work.catch((error) => post({ type: "log", text: "flatten: " + ((error && error.message) || error) }));

  return {
    /** Insert Legend: a legend of the markups ({ title, groupBy, scope, columns }, as
     *  LegendSettings.ToOptions gives them) on the shown sheet. */
    insertLegend: (options = {}) => void place(String(options.title ?? "Legend"), {
      title: String(options.title ?? "Legend"), groupBy: options.groupBy || "subject", scope: options.scope || "sheet",
      columns: Array.isArray(options.columns) ? options.columns.map(String) : ["swatch", "count", "length", "area"], kind: "markups",
    }),
    /** Insert Revision Schedule: the document's revisions as a legend on the shown sheet. */
    insertRevisionSchedule: (options = {}) => void place("Revision Schedule", { title: String(options.title ?? "Revision Schedule"), kind: "revisions" }),
    /** Refresh: a legend's rows worked out again now, one step. */
    refreshLegend(id) {
      const m = model.get(id);
      if (legend(m)) model.put(fresh(m));
    },

    /** Flatten Selected (ids) or Flatten All (none): the markups drawn into their sheets and
     *  taken out of the model, one step; unflatten() brings them back. */
    flatten: (ids) => logged((async () => {
      if (!state.doc) return;
      const list = ids == null ? [...model.markups] : [].concat(ids).map((id) => model.get(id)).filter(Boolean);
      if (!list.length) return;
      const pdf = await ctx.editable();
      await flatten(pdf, list);
      await ctx.replaceDocument(await pdf.save(), inPlace(), "flatten", { adjust: () => model.remove(list.map((m) => m.id)) });
    })()),
    /** Unflatten: every flattened markup the sheets hold taken out of their drawing and made a
     *  markup again (a new id where its own is taken), one step. */
    unflatten: () => logged((async () => {
      if (!state.doc) return;
      const pdf = await ctx.editable();
      const back = unflatten(pdf);
      if (!back.length) return;
      const taken = new Set(model.markups.map((m) => m.id));
      for (const m of back) {
        if (taken.has(m.id)) m.id = newId();
        taken.add(m.id);
      }
      await ctx.replaceDocument(await pdf.save(), inPlace(), "unflatten", { adjust: () => back.forEach((m) => model.put(m, false)) });
    })()),

    /** Export ▸ Flattened Copy: the document as Save writes it with its annotations (the
     *  markups') drawn into the sheets, and the markups' kept file gone with them. */
    async exportFlattened() {
      const pdf = await saved();
      flattenAnnotations(pdf);
      dropAttachments(pdf, (name) => name !== MARKUPS_FILE);
      await exported("flattened", await savePdf(pdf));
    },
    /** Export ▸ Markups Summary PDF: the document as Save writes it, followed by pages listing
     *  its markups sheet by sheet. */
    async exportSummary() {
      const pdf = await saved();
      await addSummary(pdf, { markups: model.markups, sheets: model.pages.map((_, i) => sheetName(i)), name: state.name });
      await exported("summary", await savePdf(pdf));
    },
  };
}
