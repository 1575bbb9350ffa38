// The sheets' bookmarks and names, printing and recovery, as the program calls them:
// - the Bookmarks sidebar: the document's outline (outline, outlineTree), edited in the program and
//   handed back whole (setOutline; Save writes it), followed (goToOutline), and the bookmarks it
//   adds: the view shown (bookmarkHere), a markup (bookmarkForMarkup), every sheet (sheetBookmarks);
//   the "outline" message when the document's sheets changed under it;
// - sheet names: a sheet renamed (setPageLabel), numbers and titles read from the title blocks
//   (detectSheetNumbers, detectSheetLabels), the drawing index read and applied (sheetIndex.detect,
//   sheetIndex.apply), the sheets of a newer issue matched by number (matchSheets); the
//   "sheetLabels" message; Save writes the names as the PDF's page labels;
// - printing: the print copy PUT through the document scheme (exportForPrint, "printFailed" when it
//   can't be made), its preview (printPreview), its progress (printProgress), a page of a PDF as a
//   picture (printPageImage, for a printer driven with pictures and for OCR);
// - recovery: the autosave's copy opened as unsaved changes (open with { recovered }, and
//   openForRecovery), a copy that couldn't be read told as an open that failed
//   (openEditedCheckFailed), and the "protected" message for a PDF whose encryption keeps changes
//   out.

import { findIndex, matchSheets as match, named, readSheet, titleBlock } from "./labels.js";
import { kept, readOutline, writeOutline } from "./bookmarks.js";
import { writeLabels } from "./sheetops.js";
import { compose } from "./print.js";
import { writePdf } from "./save.js";
import { writeMarkups } from "./annots.js";

/** What the "protected" message says of an encrypted PDF (pdf-lib can't write one). */
const PROTECTED = "This PDF is encrypted: Allelin PDF can show and print it, but can't save markups or other changes in it.";
/** How many pixels a picture of a sheet printed as pictures holds at most, strip by strip. */
const STRIP = 1 << 24;

export function api(ctx) {
  const { model, post, state, events, pdfjs, PDFDocument, view, canvas, pdfOptions } = ctx;
  /** The sheets' text as the title blocks are read: by pdf.js document, by sheet. */
  const texts = new WeakMap();
  /** The print copy being made: { done, total }. */
  let progress = null;

  // The bookmarks as the sidebar had edited them (unsaved) when each change of the sheets was
  // made, and when each was undone: the document an undo or redo brings back holds the outline
  // it had when it was written, not those edits.
  let edited = [], undone = [];
  events.on("open", async (doc) => {
    kept.set(model, { outline: null, labels: model.pages.map((p) => p.label || "") });
    edited = [];
    undone = [];
    if (await doc.getPermissions().catch(() => null)) post({ type: "protected", message: PROTECTED });
  });
  // Another document's sheets (page operations, a reordered index): its labels are the ones read,
  // and its outline, read again, is the program's.
  events.on("pages", ({ reason }) => {
    const was = (kept.get(model) || {}).outline || null;
    let outline = null;
    if (reason === "undo") {
      undone.push(was);
      outline = edited.pop() || null;
    } else if (reason === "redo") {
      edited.push(was);
      outline = undone.pop() || null;
    } else {
      edited.push(was);
      undone = [];
    }
    kept.set(model, { outline, labels: model.pages.map((p) => p.label || "") });
    post({ type: "outline" });
  });

  const outlineJson = async () => JSON.stringify((kept.get(model) || {}).outline || (state.doc ? await readOutline(state.doc) : []));

  /** A sheet's name in a bookmark: its label and title, else its page number. */
  const sheetTitle = (i) => {
    const page = model.pages[i] || {};
    const label = page.label || "Page " + (i + 1);
    return page.title ? label + " " + page.title : label;
  };

  /** The sheet a program's reference names ({ index, id } or an index). */
  const sheetOf = (ref) => {
    if (ref && typeof ref === "object") {
      const byId = ref.id != null ? model.pages.findIndex((p) => p.id === ref.id) : -1;
      return byId >= 0 ? byId : Number.isInteger(ref.index) ? ref.index : -1;
    }
    return Number.isInteger(ref) ? ref : -1;
  };

  /** Sets sheets' labels and titles ([[index, { label?, title? }]]) as one undo step; when any
   *  changed, the program hears "sheetLabels". */
  function relabel(changes) {
    const rev = model.rev;
    model.change("labels", () => {
      for (const [i, next] of changes) {
        const page = model.pages[i];
        for (const [key, value] of Object.entries(page ? next : {})) if ((page[key] || "") !== value) page[key] = value;
      }
    });
    if (model.rev !== rev) tellLabels();
  }

  // The title block's labels (regions.js) rename sheets through it too.
  ctx.relabel = relabel;

  /** The program hears the sheets' labels and titles. */
  function tellLabels() {
    post({ type: "sheetLabels", labels: model.pages.map((p) => p.label || null), titles: model.pages.map((p) => p.title || "") });
  }

  /** A sheet's words as cells, in its view space, and its size as shown. */
  function sheetText(doc, i) {
    if (!texts.has(doc)) texts.set(doc, new Map());
    const read = texts.get(doc);
    if (!read.has(i)) read.set(i, doc.getPage(i + 1).then(readSheet));
    return read.get(i);
  }

  /** Each sheet's number and title from its title block, the open document unchanged meanwhile. */
  async function titleBlocks(doc = state.doc) {
    if (!doc) throw new Error("No document is open.");
    const found = [];
    for (let i = 0; i < doc.numPages; i++) {
      const { cells: list, size } = await sheetText(doc, i);
      found.push(titleBlock(list, size));
    }
    if (doc !== state.doc) throw new Error("The document changed while its sheets were read.");
    return found;
  }

  /** The sheets' numbers of a document: its labels where they name sheets, else the title blocks'. */
  async function numbers(doc, labels) {
    const out = [];
    for (let i = 0; i < doc.numPages; i++) {
      const label = labels && labels[i];
      if (named(label, i)) { out.push(String(label).trim()); continue; }
      const { cells: list, size } = await sheetText(doc, i);
      out.push(titleBlock(list, size).number);
    }
    return out;
  }

  /** Puts the sheets in a new order (old index for each place) as a new document: the outline and
   *  the labels go with their sheets (the model's sheets take their titles along); the program
   *  hears the labels in their new order. */
  async function reorder(order) {
    const pdf = await ctx.editable();
    const was = kept.get(model);
    // Written before the sheets move: its items name their sheets, which take them along.
    if (was && was.outline) writeOutline(pdf, was.outline);
    const pages = pdf.getPages();
    for (let i = pages.length - 1; i >= 0; i--) pdf.removePage(i);
    for (const i of order) pdf.addPage(pages[i]);
    writeLabels(pdf, order.map((i) => model.pages[i].label || ""));
    await ctx.replaceDocument(await pdf.save(), order, "sheetIndex");
    tellLabels();
  }

  /** A sheet of the document's as a PNG ({ png, width, height, pages }): at `dpi`, or `px` on its
   *  longer side; `clip` ({ x, y, width, height } in pixels from its top left) cuts a part. */
  async function picture(doc, index, o = {}) {
    if (!(index >= 0 && index < doc.numPages)) throw new Error("No such sheet: " + index);
    const page = await doc.getPage(index + 1);
    const whole = page.getViewport({ scale: 1 });
    const scale = o.px > 0 ? o.px / Math.max(whole.width, whole.height) : (Number(o.dpi) || 150) / 72;
    const c = o.clip || null;
    const viewport = page.getViewport({ scale, offsetX: c ? -c.x : 0, offsetY: c ? -c.y : 0 });
    const sheet = document.createElement("canvas");
    sheet.width = Math.max(1, Math.round(c ? c.width : viewport.width));
    sheet.height = Math.max(1, Math.round(c ? c.height : viewport.height));
    await page.render({ canvasContext: sheet.getContext("2d"), viewport, annotationMode: pdfjs.AnnotationMode.ENABLE_STORAGE }).promise;
    return { png: sheet.toDataURL("image/png"), width: whole.width, height: whole.height, pages: doc.numPages };
  }

  /** The open document's sheet as pictures (JPEG strips down it, no annotations) at `dpi`. */
  async function strips(index, dpi) {
    const page = await state.doc.getPage(index + 1);
    const scale = dpi / 72;
    const whole = page.getViewport({ scale });
    const width = Math.ceil(whole.width), height = Math.ceil(whole.height);
    const rows = Math.max(1, Math.floor(STRIP / width));
    const out = [];
    for (let top = 0; top < height; top += rows) {
      const strip = document.createElement("canvas");
      strip.width = width;
      strip.height = Math.min(rows, height - top);
      await page.render({ canvasContext: strip.getContext("2d"), viewport: page.getViewport({ scale, offsetY: -top }),
        annotationMode: pdfjs.AnnotationMode.DISABLE }).promise;
      const blob = await new Promise((resolve) => strip.toBlob(resolve, "image/jpeg", 0.92));
      out.push({ jpg: new Uint8Array(await blob.arrayBuffer()), top: top / scale, height: strip.height / scale });
    }
    return out;
  }

  /** The markups summary's lines: the document, then each markup of the printed sheets. */
  function summaryLines(sheets) {
    const lines = [{ text: "Markups - " + (state.name || "drawing"), bold: true }];
    for (const m of model.markups.filter((m) => !sheets || sheets.includes(m.page))) {
      lines.push({ text: [sheetTitle(m.page), m.type, m.subject, m.author, String(m.modified || "").slice(0, 10)].filter(Boolean).join(" · ") });
      if (m.contents) lines.push({ text: "    " + String(m.contents).replace(/\s+/g, " ") });
    }
    return lines;
  }

  /** The print copy's bytes; `track`: its progress kept for printProgress. Pictures are drawn at
   *  `most` dpi at most. A document pdf-lib can't read (an encrypted one) prints its drawing as
   *  pictures, under the markups written on blank sheets of its sizes. */
  async function printCopy(options, track, most) {
    const o = { ...options, raster: Math.min(Number(options.raster) || 0, most) };
    if (!state.doc) throw new Error("No document is open.");
    let pdf, dpi = 0;
    try {
      pdf = await PDFDocument.load(await writePdf(PDFDocument, await state.doc.getData(), model), { updateMetadata: false });
    } catch (error) {
      if (!/encrypted/i.test(error.message)) throw error;
      pdf = await PDFDocument.create();
      for (let i = 0; i < state.doc.numPages; i++) {
        const page = await state.doc.getPage(i + 1);
        const [x0, y0, x1, y1] = page.view;
        pdf.addPage([x1 - x0, y1 - y0]).setMediaBox(x0, y0, x1 - x0, y1 - y0);
        pdf.getPage(i).setRotation(ctx.pdflib.degrees(page.rotate));
      }
      writeMarkups(pdf, model);
      dpi = o.raster || Math.min(300, most);
    }
    if (track) progress = { done: 0, total: (o.sheets || model.pages).length };
    try {
      return await compose(pdf, o, {
        ids: new Set(model.markups.map((m) => m.id)), dpi, raster: strips,
        progress: track ? (done, total) => { progress = { done, total }; } : null,
        summary: o.summary ? summaryLines(o.sheets) : null,
      });
    } finally {
      if (track) progress = null;
    }
  }

  /** A PDF the document scheme serves, its bytes. */
  async function fetchPdf(url) {
    const answer = await fetch(url);
    if (!answer.ok) throw new Error(await answer.text() || "HTTP status " + answer.status);
    return new Uint8Array(await answer.arrayBuffer());
  }

  return {
    /** Recovery's own open of an autosaved copy (its address; the program's title and the
     *  autosave's own address go unused): checked against its SHA-256 (hex) when given, then
     *  opened as unsaved changes. */
    async openForRecovery(url, _title, _checkUrl, checksum) {
      if (checksum) {
        const bytes = await (await fetch(url)).arrayBuffer();
        const hash = [...new Uint8Array(await crypto.subtle.digest("SHA-256", bytes))].map((b) => b.toString(16).padStart(2, "0")).join("");
        if (hash !== String(checksum).toLowerCase()) throw new Error("The unsaved copy changed while it was read.");
      }
      await window.allelin.open(url, { recovered: true });
    },
    /** The program's message when recovery couldn't read the unsaved copy, as open tells a failure. */
    openEditedCheckFailed: (message) => post({ type: "openFailed", message: String(message) }),

    /** The document's bookmarks as the sidebar's items (a JSON string). */
    outline: outlineJson,
    outlineTree: outlineJson,
    /** The bookmarks as the sidebar edited them: the document's outline from now on, unsaved. */
    setOutline(items) {
      const was = kept.get(model);
      if (!state.doc || !was) return;
      was.outline = JSON.parse(JSON.stringify(Array.isArray(items) ? items : []));
      model.changed("outline", []);
    },
    /** Shows a bookmark's sheet, at its place and zoom where it has them; a markup's, selected. */
    async goToOutline(item) {
      const page = item && Number.isInteger(item.page) ? item.page : -1;
      if (page < 0 || page >= state.pageCount) return;
      if (item.markup && model.get(item.markup)) model.select([item.markup]);
      await ctx.goTo(page);
      const [fit, left, top, zoom] = Array.isArray(item.dest) ? item.dest : [];
      if (fit !== "XYZ") return;
      if (zoom > 0) await ctx.zoomTo(zoom);
      const [x, y] = ctx.toView([left ?? 0, top ?? 0]);
      const sheet = canvas.getBoundingClientRect(), box = view.getBoundingClientRect();
      if (left != null) view.scrollLeft += sheet.left + x - box.left;
      if (top != null) view.scrollTop += sheet.top + y - box.top;
    },
    /** A bookmark of the sheet shown, at the view's top left corner and zoom (a JSON string). */
    bookmarkHere() {
      if (!state.page) return "null";
      const box = view.getBoundingClientRect(), sheet = canvas.getBoundingClientRect();
      const [left, top] = state.viewport.convertToPdfPoint(Math.max(0, box.left - sheet.left), Math.max(0, box.top - sheet.top));
      const i = state.pageIndex;
      return JSON.stringify({ title: sheetTitle(i), page: i, dest: ["XYZ", Math.round(left), Math.round(top), state.zoom] });
    },
    /** A bookmark of a markup: its sheet at its top left, named by its words (a JSON string). */
    bookmarkForMarkup(id) {
      const m = model.get(id);
      if (!m) return "null";
      const g = m.geometry || {};
      const points = g.rect ? [[g.rect[0], g.rect[1]], [g.rect[2], g.rect[3]]] : g.points || [];
      const title = String(m.contents || "").split("\n")[0].trim() || m.subject || m.type;
      const item = { title, page: m.page, markup: m.id };
      if (points.length) item.dest = ["XYZ", Math.round(Math.min(...points.map((p) => p[0])) - 36), Math.round(Math.max(...points.map((p) => p[1])) + 36), null];
      return JSON.stringify(item);
    },
    /** A bookmark for each sheet, named by its label and title (a JSON string). */
    sheetBookmarks: () => JSON.stringify(model.pages.map((_, i) => ({ title: sheetTitle(i), page: i }))),

    /** Renames a sheet (a reference { index, id }); "" gives it its page number again. */
    setPageLabel(ref, label) {
      const i = sheetOf(ref);
      if (i >= 0 && i < model.pages.length) relabel([[i, { label: String(label ?? "").trim() }]]);
    },
    /** Each sheet takes the number in its title block; answers { renamed, same, notFound }. */
    async detectSheetNumbers() {
      const found = await titleBlocks();
      const counts = { renamed: 0, same: 0, notFound: 0 }, changes = [];
      found.forEach(({ number }, i) => {
        if (!number) counts.notFound++;
        else if ((model.pages[i].label || "") === number) counts.same++;
        else { counts.renamed++; changes.push([i, { label: number }]); }
      });
      relabel(changes);
      return JSON.stringify(counts);
    },
    /** The sheets without a name of their own take their title block's number; every sheet its
     *  title block's title. */
    async detectSheetLabels() {
      const found = await titleBlocks();
      relabel(found.map(({ number, title }, i) => [i, {
        ...(number && !named(model.pages[i].label, i) ? { label: number } : {}),
        ...(title ? { title } : {}),
      }]));
    },
    sheetIndex: {
      /** The drawing index in the document (a JSON string { rows: [{ number, title, rev }], page });
       *  the sheets the program knows ({ sheets: [{ number }] }) help tell it. */
      async detect(o = {}) {
        const doc = state.doc;
        if (!doc) throw new Error("No document is open.");
        const lists = [];
        for (let i = 0; i < doc.numPages; i++) lists.push((await sheetText(doc, i)).cells);
        return JSON.stringify(findIndex(lists, ((o && o.sheets) || []).map((s) => s.number || "")));
      },
      /** Applies the index's rows ({ rows: [{ number, title, rev, pages }], titles, reorder }):
       *  each row's sheets take its number (and title), and, asked, the sheets follow the index;
       *  answers { renumbered, retitled, failed: [numbers of rows whose sheets are gone] }. */
      async apply(o = {}) {
        if (!state.doc) throw new Error("No document is open.");
        const result = { renumbered: 0, retitled: 0, failed: [] }, changes = [], order = [];
        for (const row of o.rows || []) {
          const pages = row.pages || [];
          if (pages.some((p) => !(Number.isInteger(p) && p >= 0 && p < state.pageCount))) { result.failed.push(row.number); continue; }
          for (const p of pages) {
            const next = {};
            if ((model.pages[p].label || "") !== row.number) { next.label = row.number; result.renumbered++; }
            if (o.titles && (model.pages[p].title || "") !== (row.title || "")) { next.title = row.title || ""; result.retitled++; }
            changes.push([p, next]);
            if (!order.includes(p)) order.push(p);
          }
        }
        relabel(changes);
        for (let p = 0; p < state.pageCount; p++) if (!order.includes(p)) order.push(p);
        if (o.reorder && order.some((p, i) => p !== i)) await reorder(order);
        return JSON.stringify(result);
      },
    },
    /** The sheets of a newer issue (its address) that replace this document's, by number
     *  (a JSON string { matches: [{ from, to, label }], source: [its sheets' numbers] }). */
    async matchSheets(url) {
      if (!state.doc) throw new Error("No document is open.");
      // The newer issue Update Sheets slips in (review.js's slipSheet) is the one matched last.
      if (ctx.newerIssue) ctx.newerIssue(url);
      return ctx.withPdf(await fetchPdf(url), async (other) => {
        const source = await numbers(other, await other.getPageLabels().catch(() => null));
        const ours = await numbers(state.doc, model.pages.map((p) => p.label));
        return JSON.stringify({ matches: match(ours, source), source });
      });
    },

    /** Makes the print copy and PUTs it where the program takes it (?print); the program hears
     *  "printFailed" when it can't. */
    async exportForPrint(options) {
      try {
        const bytes = await printCopy(options || {}, true, 600);
        const answer = await fetch(state.url + "?print", { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
        if (answer.ok) return true;
        post({ type: "printFailed", status: answer.status, message: await answer.text() });
      } catch (error) {
        post({ type: "printFailed", status: 0, message: String((error && error.message) || error) });
      }
      return false;
    },
    /** The print copy's first paper as the dialog previews it, `maxPx` on its longer side
     *  ({ png, width, height, pages }); pictures drawn at 100 dpi at most. */
    async printPreview(options, maxPx) {
      return ctx.withPdf(await printCopy(options || {}, false, 100), (doc) => picture(doc, 0, { px: Number(maxPx) || 600 }));
    },
    /** The print copy's progress while it is made ({ done, total }), else null. */
    printProgress: () => progress,
    /** A page of a PDF (its address; the open document's own sheets as shown) as a PNG. */
    async printPageImage(url, index, options) {
      if (url === state.url && state.doc) return picture(state.doc, index, options || {});
      return ctx.withPdf(await fetchPdf(url), (doc) => picture(doc, index, options || {}));
    },
  };
}
