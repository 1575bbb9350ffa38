// Send to Client (clientCopy.*): a copy of the open document for someone outside the firm. The
// summary says which statuses, layers and subjects the markups use (and each markup's own) so the
// program can ask what to leave out; the export writes the copy with only the markups chosen, and
// of those only what the client is to see (their comments, status, author, dates), as markups or
// drawn into the sheets. What is left out is taken out of the copy, not hidden; the document
// itself is not changed.

import { Model } from "./marks.js";
import { writePdf } from "./save.js";
import { dropAttachments, flattenAnnotations, loadPdf, MARKUPS_FILE } from "./docwrite.js";
import { subjectOf } from "./batch.js";
import { MEASURES } from "./measure.js";

/** The markups whose own words stay whatever is chosen: the text boxes' and the measures'. */
const OWN_WORDS = new Set(["text", "callout", "cloudCallout", ...MEASURES]);

/**
 * The markups a client copy sends (ClientCopyOptions.ToJson's options): those whose status, layer
 * and subject aren't left out, each without what the client isn't to see. Answers { kept, left }.
 */
export function forClient(markups, o) {
  const out = (list, value) => Array.isArray(list) && list.includes(value);
  const kept = [];
  for (const m of markups) {
    if (out(o.excludeStatuses, m.status || "") || out(o.excludeLayers, m.layer || "") || out(o.excludeSubjects, subjectOf(m))) continue;
    const c = JSON.parse(JSON.stringify(m));
    if (o.comments === false) {
      if (!OWN_WORDS.has(c.type)) c.contents = "";
      delete c.replies;
      delete c.columns;
    }
    if (o.status === false) delete c.status;
    if (o.authors === false) {
      c.author = "";
      if (Array.isArray(c.replies)) c.replies = c.replies.map((r) => ({ ...r, author: "" }));
    }
    if (o.dates === false) {
      c.created = "";
      c.modified = "";
      if (Array.isArray(c.replies)) c.replies = c.replies.map(({ at, date, created, ...r }) => r);
    }
    kept.push(c);
  }
  return { kept, left: markups.length - kept.length };
}

/** Rows of a summary: each name with how many markups carry it (none for the empty name). */
function rows(markups, nameOf) {
  const counts = new Map();
  for (const m of markups) {
    const name = nameOf(m);
    if (name) counts.set(name, (counts.get(name) || 0) + 1);
  }
  return [...counts].map(([name, count]) => ({ name, count }));
}

export function clientCopyApi(ctx) {
  const { model, state, post } = ctx;
  return {
    clientCopy: {
      /** What the markups use, as ClientCopySummary reads it (JSON text). */
      summary() {
        const markups = model.markups;
        const layers = rows(markups, (m) => m.layer).map((r) => ({
          ...r, hidden: markups.filter((m) => m.layer === r.name).every((m) => !ctx.visible(m)),
        }));
        return JSON.stringify({
          statuses: rows(markups, (m) => m.status), layers, subjects: rows(markups, subjectOf),
          markups: markups.map((m) => ({ status: m.status || "", layer: m.layer || "", subject: subjectOf(m) })),
        });
      },
      /** Writes the client copy (the options) to the document's export address; the program
       *  hears "exported" (kind "client": kept, left, flattened). */
      async export(o = {}) {
        if (!state.doc) throw new Error("No document is open.");
        const { kept, left } = forClient(model.markups, o);
        const copy = new Model();
        copy.reset(0, null);
        copy.pages = JSON.parse(JSON.stringify(model.pages));
        const used = new Set(kept.map((m) => m.layer));
        copy.load(kept, model.layers.filter((l) => used.has(l.name)).map((l) => ({ ...l })), o.comments === false ? [] : model.columns);
        let bytes = await writePdf(ctx.PDFDocument, await state.doc.getData(), copy);
        if (o.flatten) {
          const pdf = await loadPdf(bytes);
          flattenAnnotations(pdf);
          dropAttachments(pdf, (name) => name !== MARKUPS_FILE);
          bytes = await pdf.save();
        }
        const answer = await fetch(state.url + "?export", { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
        if (!answer.ok) throw new Error((await answer.text()) || `The copy couldn't be written (HTTP ${answer.status}).`);
        post({ type: "exported", kind: "client", kept: kept.length, left, flattened: o.flatten ? 1 : 0, bytes: bytes.length });
        return { kept: kept.length, left, bytes: bytes.length };
      },
    },
  };
}
