// Saving: the document written with pdf-lib and sent to the program through the document
// scheme's PUT, whose query names the kind (none for Save, ?autosave for the autosave copy).
// The program answers 200 when the file is written, else a status with the reason as text.

import { writeMarkups } from "./annots.js";
import { writeSheets } from "./bookmarks.js";
import { writeFields } from "./forms.js";
import { writeSpaces } from "./keep.js";
import { writePhotos } from "./photos.js";

/** The bytes to write: the original document loaded and written again by pdf-lib, with the
 *  model's markups as annotations (annots.js), the sheets' labels and outline (bookmarks.js), the
 *  form's values (forms.js), the spaces and links (keep.js) and the markups' photos as embedded
 *  files (photos.js); a signed one as an update after its signed bytes (signing.js). A document
 *  pdf-lib can't load (or find the sheets of), such as an encrypted one, is written back
 *  unchanged while it has no markups, and can't take any. */
export async function writePdf(PDFDocument, original, model) {
  let pdf;
  try {
    pdf = await PDFDocument.load(original, { updateMetadata: false });
    pdf.getPages();
  } catch (error) {
    if (model.markups.length === 0) return original;
    // pdf-lib's own words for an encrypted one tell of its options (its error classes don't
    // survive instanceof).
    throw /is encrypted/.test(error.message) ? new Error("The PDF is encrypted: markups can't be written into it.") : error;
  }
  const append = signed.update(pdf, original, model);
  await writeMarkups(pdf, model);
  writeSheets(pdf, model);
  writeFields(pdf);
  writeSpaces(pdf, model);
  writePhotos(pdf, model);
  return append ? await append() : await pdf.save();
}

/** Writes the document and PUTs it; answers { ok, status, message, bytes }. */
export async function putPdf({ PDFDocument, fetch, url, original, model }, query = "") {
  try {
    const bytes = await writePdf(PDFDocument, await original(), model);
    const answer = await fetch(url + query, {
      method: "PUT",
      headers: { "Content-Type": "application/pdf" },
      body: bytes,
    });
    const message = answer.ok ? "" : await answer.text();
    return { ok: answer.ok, status: answer.status, message, bytes: bytes.length };
  } catch (error) {
    return { ok: false, status: 0, message: String((error && error.message) || error), bytes: 0 };
  }
}

/** Save: the program hears "saved" or "saveFailed". A save that would break a signature or
 *  a certification is held back until the program says "anyway" or "copy" (`options.signed`,
 *  SignedSave): "saveFailed" then carries the plan as `signed`. */
export async function save(io, post, options = {}) {
  const plan = savePlan();
  if (!options.signed && (plan.reasons.length || (plan.certified && plan.certifiedMessage))) {
    post({ type: "saveFailed", status: 0, message: "The file is signed: saving over it breaks its signatures.", signed: plan });
    return false;
  }
  const result = await putPdf(io);
  if (result.ok) {
    io.model.dirty = false;
    Object.assign(compaction, { updates: 0, overhead: 0 });
    post({ type: "saved", dirty: false, compacted: false, written: true });
  } else {
    post({ type: "saveFailed", status: result.status, message: result.message });
  }
  return result.ok;
}

/** The autosave copy: the program hears "autosaved" or "autosaveFailed"; the document stays
 *  unsaved. */
export async function autosave(io, post) {
  const started = Date.now();
  const result = await putPdf(io, "?autosave");
  post(result.ok
    ? { type: "autosaved", bytes: result.bytes, ms: Date.now() - started }
    : { type: "autosaveFailed", status: result.status, message: result.message });
  return result.ok;
}

/** The appended saves the open file holds (doctools.js reads them as it opens, Compact and Save
 *  take them out): how many, and about how many bytes. */
export const compaction = { updates: 0, overhead: 0 };

/** A signed document's side of Save, which signing.js sets as a document opens: `plan()` its part
 *  of the save plan (the signatures a rewrite breaks, the certification), `update(pdf, original,
 *  model)` the writer of the Save as an update after the signed bytes (update.js), or null where
 *  Save writes the file anew. */
export const signed = { plan: () => ({}), update: () => null };

/** What a Save would do, read before it (synchronously), as SavePlan reads it: it can be compacted
 *  while it holds appended saves, and for a signed document what needs the user's say (last, so a
 *  signed file is never offered Compact). */
export const savePlan = () => ({
  ok: compaction.updates > 0, updates: compaction.updates, overhead: compaction.overhead, reasons: [], certified: 0, certifiedMessage: "",
  ...signed.plan(),
});
