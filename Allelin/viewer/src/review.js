// The review area: Compare Documents and Compare With (compare.js), Overlay Pages
// (overlaypages.js), the revision schedule and revision clouds, Detect Revisions, and slip sheets.
//
// The revision schedule ({ list, current }, revisions.js) sits on the model as `model.revisions`
// (null while empty), and Save keeps it in the markups' kept file (annots.js), from which it is
// read as a document opens. A revision cloud drawn is tagged with the current revision; a tagged
// markup shows its tag (a triangle, circle or hexagon round its number) at its top right corner.
// Detect Revisions reads the revision tables of the title blocks and applies those the user ticks.
// A slip sheet puts the newer issue's sheets (those matchSheets matched, which tells the page the
// issue through ctx.newerIssue) in place of this document's, the markups staying where they are.

import { compareApi, fetchBytes } from "./compare.js";
import { overlayApi } from "./overlaypages.js";
import { stripMarkups } from "./annots.js";
import { bounds, translate } from "./geometry.js";
import { boxesOf, compose, loaded } from "./sheetops.js";
import * as rev from "./revisions.js";

const SVG = "http://www.w3.org/2000/svg";
/** A revision tag's size on the sheet (points). */
const TAG = 28;

/** The outline of a tag's shape, centred on (0, 0), `r` across half. */
function shapePath(shape, r) {
  const corners = (n, turn) => Array.from({ length: n }, (_, i) => {
    const a = turn + (i * 2 * Math.PI) / n;
    return `${(r * Math.cos(a)).toFixed(1)},${(r * Math.sin(a)).toFixed(1)}`;
  });
  if (shape === "circle") return `M ${-r},0 A ${r},${r} 0 1,0 ${r},0 A ${r},${r} 0 1,0 ${-r},0 Z`;
  return "M " + corners(shape === "hexagon" ? 6 : 3, shape === "hexagon" ? 0 : -Math.PI / 2).join(" L ") + " Z";
}

export function api(ctx) {
  const { state, model, post, paper, canvas, pdflib } = ctx;
  const { PDFDocument } = pdflib;
  /** The newer issue matchSheets last read (its address). */
  let newer = null;
  ctx.newerIssue = (url) => { newer = url; };

  const schedule = () => model.revisions || { list: [], current: "" };
  /** Keeps the schedule on the model (none while empty); unsaved, and the program told. */
  function keep(s) {
    model.revisions = s.list.length || s.current ? s : null;
    model.changed("revisions", []);
  }

  // A revision cloud just drawn (made in the user's last step) is tagged with the current revision.
  model.on((event) => {
    if (event.reason !== "edit") return;
    const last = model.done[model.done.length - 1];
    if (!last || !last.before) return;
    const fresh = (event.ids || []).map((id) => model.get(id))
      .filter((m) => m && m.type === "revcloud" && !m.revision && last.before.get(m.id) === null);
    if (!fresh.length) return;
    const number = schedule().current;
    model.amend(() => fresh.forEach((m) => model.update(m.id, (c) => { c.revision = { number, description: "", shape: "triangle" }; })));
  });

  // ---- the tags on the sheet ----------------------------------------------------------------------

  const tags = document.createElementNS(SVG, "svg");
  tags.style.cssText = "position:absolute;pointer-events:none;overflow:visible;z-index:3";
  paper.append(tags);

  function drawTags() {
    if (!state.viewport) return;
    Object.assign(tags.style, { left: canvas.offsetLeft + "px", top: canvas.offsetTop + "px", width: canvas.style.width, height: canvas.style.height });
    const r = (TAG / 2) * state.viewport.scale;
    tags.replaceChildren(...model.onPage(state.pageIndex).filter((m) => m.revision && String(m.revision.number || "").trim()
      && m.revision.shape !== "none" && ctx.visible(m)).map((m) => {
      const box = bounds(m);
      const [x, y] = ctx.toView([box[2], box[3]]);
      const g = document.createElementNS(SVG, "g");
      g.setAttribute("transform", `translate(${x.toFixed(1)},${y.toFixed(1)})`);
      const colour = (m.style && m.style.stroke) || "#e00000";
      const outline = document.createElementNS(SVG, "path");
      for (const [k, v] of Object.entries({ d: shapePath(m.revision.shape, r), fill: "#fff", stroke: colour, "stroke-width": Math.max(1, r / 8) }))
        outline.setAttribute(k, v);
      const text = document.createElementNS(SVG, "text");
      for (const [k, v] of Object.entries({ "text-anchor": "middle", "dominant-baseline": "central", y: m.revision.shape === "triangle" ? r * 0.2 : 0,
        fill: colour, "font-family": "sans-serif", "font-weight": "bold", "font-size": r * 0.8 }))
        text.setAttribute(k, v);
      text.textContent = String(m.revision.number).trim();
      g.append(outline, text);
      return g;
    }));
  }
  ctx.events.on("shown", drawTags);
  model.on(drawTags);

  /** Retags the markups tagged `from` with `to`, as part of the step under way. */
  const retag = (from, to) => model.markups.filter((m) => m.revision && rev.sameNumber(m.revision.number, from))
    .forEach((m) => model.update(m.id, (c) => { c.revision.number = to; }));

  // ---- slip sheets --------------------------------------------------------------------------------

  /** Puts the newer issue's sheets in place of this document's ([{ from (the issue's sheet), to
   *  (this document's) }], as matchSheets matched them), one step: the markups stay where they are
   *  on the sheet (moved with its corner when the new sheet's box starts elsewhere); answers how
   *  many sheets were replaced. */
  async function slipSheet(mapping) {
    if (!state.doc) throw new Error("No document is open.");
    if (!newer) throw new Error("No newer issue was matched to slip in.");
    const source = await loaded(PDFDocument.load(await fetchBytes(newer), { updateMetadata: false }));
    stripMarkups(source, { markups: [] });
    const list = [];
    for (const m of mapping || []) {
      const from = Math.trunc(m.from), to = Math.trunc(m.to);
      if (from >= 0 && from < source.getPageCount() && to >= 0 && to < state.pageCount && !list.some((l) => l.to === to)) list.push({ from, to });
    }
    if (!list.length) return 0;
    const pdf = await loaded(ctx.editable());
    const fresh = await pdf.copyPages(source, list.map((m) => m.from));
    const moved = [];
    const result = await compose(pdf, model.pages.map((p) => p.label), (pdf, pages) => pages.map((page, from) => {
      const k = list.findIndex((m) => m.to === from);
      if (k < 0) return { page, from };
      const [ox, oy] = boxesOf(page).shown, [nx, ny] = boxesOf(fresh[k]).shown;
      if (ox !== nx || oy !== ny) moved.push([from, nx - ox, ny - oy]);
      return { page: fresh[k], from };
    }));
    await ctx.replaceDocument(result.bytes, result.order, "slipSheet", {
      adjust: moved.length ? () => moved.forEach(([page, dx, dy]) => model.onPage(page)
        .forEach((m) => model.put({ ...m, geometry: translate(m.geometry, dx, dy) }))) : null,
    });
    // The sheets keep their places, so the strip draws their new pictures again.
    if (ctx.sheetsRedrawn) ctx.sheetsRedrawn(list.map((m) => m.to));
    post({ type: "slipSheet", count: list.length });
    return list.length;
  }

  return {
    ...compareApi(ctx),
    ...overlayApi(ctx),
    slipSheet,

    /** The revision schedule: { revisions: [{ number, date, description, clouds, current }],
     *  orphans: [{ number, clouds }], next }. */
    revisions: () => rev.scheduleOf(schedule(), model.markups),
    /** Adds a revision ({ number, date, description }) and makes it current; answers its number,
     *  "" when the schedule has it already. */
    addRevision(entry) {
      const s = schedule();
      const number = rev.addRevision(s, entry || {});
      if (number) keep(s);
      return number;
    },
    /** Gives a revision another number, and its clouds with it; false when refused. */
    renumberRevision(from, to) {
      const s = schedule();
      const was = (s.list.find((r) => rev.sameNumber(r.number, from)) || {}).number;
      if (!rev.renumber(s, from, to)) return false;
      model.change("revision", () => retag(was, String(to).trim()));
      keep(s);
      return true;
    },
    /** Changes a revision's date or description ({ date } or { description }). */
    updateRevision(number, patch = {}) {
      const s = schedule();
      const entry = s.list.find((r) => rev.sameNumber(r.number, number));
      if (!entry) return;
      for (const key of ["date", "description"]) if (typeof patch[key] === "string") entry[key] = patch[key].trim();
      keep(s);
    },
    /** Takes a revision out of the schedule; its clouds keep their tag. */
    removeRevision(number) {
      const s = schedule();
      rev.removeRevision(s, number);
      keep(s);
    },
    /** Makes a revision the one new revision clouds are tagged with. */
    setCurrentRevision(number) {
      const s = schedule();
      const entry = s.list.find((r) => rev.sameNumber(r.number, number));
      if (!entry) return;
      s.current = entry.number;
      keep(s);
    },
    /** Writes a tag patch ({ number }, { description } or { shape }) into each markup's revision
     *  tag (ids), as one step. */
    setTagRevision(ids, patch = {}) {
      const fields = {};
      for (const key of ["number", "description", "shape"]) if (typeof patch[key] === "string") fields[key] = patch[key].trim();
      model.change("revision", () => {
        for (const id of [].concat(ids || [])) {
          model.update(id, (m) => { m.revision = { number: "", description: "", shape: "triangle", ...m.revision, ...fields }; });
        }
      });
      ctx.redraw();
    },

    /** The revisions the title blocks' tables list, sheet by sheet: { sheets (their names), rows:
     *  [{ sheet, number, description, date }], schedule (the revisions held already) }. */
    async detectRevisions() {
      if (!state.doc) throw new Error("No document is open.");
      return {
        sheets: model.pages.map((p, i) => p.label || String(i + 1)),
        rows: await rev.revisionRows(state.doc),
        schedule: schedule().list.map(({ number, description, date }) => ({ number, description, date })),
      };
    },
    /** Adds the revisions ticked in Detect Revisions to the schedule (revisions.applyDetected);
     *  clouds tagged with a number as read take the number as edited. Answers how many were added. */
    applyDetectedRevisions(o = {}) {
      const s = schedule();
      const { added, renamed } = rev.applyDetected(s, o);
      if (renamed.length) model.change("revision", () => renamed.forEach(([from, to]) => retag(from, to)));
      keep(s);
      return { added };
    },
  };
}
