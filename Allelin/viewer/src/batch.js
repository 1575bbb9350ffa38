// The set's batch work (window.allelin.batch): one operation run over the set's files, file by
// file (runAll: read their markups, summarize them, flatten copies, set markups' status, apply
// columns, apply the drawing index's numbers and titles, print, compare with another issue, seal),
// each file's answer as BatchResult reads it ({ key, file, ok, saved, cancelled, error, value });
// "batchProgress" ({ done, total, file }) before each file, and a cancel that stops after the file
// in hand. A file an operation changes is written back (save "changed"). Beside the runs: a
// file's model as read (entry), forgetting what was read (forget), the summary and the print put
// together after their runs (finishSummary, finishPrint), the transmittal, the seal verification
// page, Compare Sets, the resubmittal report, and Detect Revisions over the set's files.

import { SetFiles, modelJson } from "./setfiles.js";
import { addReport, reportPdf, xlsx } from "./setreport.js";
import { newId } from "./marks.js";
import { compose } from "./print.js";
import { dropAttachments, flattenAnnotations, loadPdf, MARKUPS_FILE } from "./docwrite.js";
import { named, readSheet, titleBlock, matchSheets, numberKey } from "./labels.js";
import { applyDetected, revisionRows, sameNumber } from "./revisions.js";
import { LAYER } from "./compare.js";
import { DEFAULT_SCALE, measureOf, readScale, totalsOf } from "./measure.js";
import { TITLES } from "./tools.js";

// pdf-lib: the page's vendored copy (the one viewer.js loads); the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");

/** The tools' names as the summary shows a markup with no subject (Tools.cs). */
const TOOLS = { ...TITLES, stamp: "Stamp", stencil: "Stencil", link: "Link", space: "Space" };

/** A file's sheets by name, as Detect Revisions names them: the label, else the number. */
const sheetNames = (model) => model.pages.map((p, i) => p.label || String(i + 1));

/** A markup's subject as lists show it: its own, else its tool's name. */
export const subjectOf = (m) => m.subject || TOOLS[m.type] || m.type;

/** The sheets a set's print takes from each file: all, or those typed ("1-3, 5", sheet numbers
 *  as the sheets' labels name them); none of a file that has none of them. */
export function sheetsFor(text, labels) {
  const t = String(text || "").trim();
  if (!t) return labels.map((_, i) => i);
  const out = new Set();
  for (const part of t.split(/[,;]/).map((p) => p.trim()).filter(Boolean)) {
    const range = part.match(/^(\d+)\s*-\s*(\d+)$/);
    if (range) {
      const [a, b] = [Number(range[1]), Number(range[2])].sort((x, y) => x - y);
      for (let n = a; n <= b; n++) if (n >= 1 && n <= labels.length) out.add(n - 1);
    } else if (/^\d+$/.test(part) && Number(part) >= 1 && Number(part) <= labels.length) out.add(Number(part) - 1);
    else labels.forEach((l, i) => { if (l && numberKey(l) === numberKey(part)) out.add(i); });
  }
  return [...out].sort((a, b) => a - b);
}

/** Runs over files one by one, telling the program how far it got, until cancelled. */
export class Runner {
  constructor(post) {
    this.post = post;
    this.stopped = false;
  }

  /** Stops the run after the file in hand. */
  cancel() {
    this.stopped = true;
  }

  /** `fn(file, i)` on each file in turn, answering { value, saved }; the files' results. */
  async each(files, fn) {
    this.stopped = false;
    const results = [];
    for (const [i, file] of files.entries()) {
      const head = { key: file.key || "", file: file.name || "" };
      if (this.stopped) { results.push({ ...head, ok: false, saved: false, cancelled: true }); continue; }
      this.post({ type: "batchProgress", done: i, total: files.length, file: file.name || "" });
      try {
        const { value = null, saved = false } = (await fn(file, i)) || {};
        results.push({ ...head, ok: true, saved, cancelled: false, value });
      } catch (error) {
        results.push({ ...head, ok: false, saved: false, cancelled: false, error: String((error && error.message) || error) });
      }
    }
    this.post({ type: "batchProgress", done: files.length, total: files.length, file: "" });
    return results;
  }
}

export function batchApi(ctx, files, runner) {
  /** The summary's files and the print's copies, gathered by their runs; the last seal run's
   *  signing, which its verification page takes too. */
  let summary = [], prints = [], sealSign = null;

  async function put(url, bytes, query = "?export", type = "application/pdf") {
    const answer = await fetch(url + query, { method: "PUT", headers: { "Content-Type": type }, body: bytes });
    if (!answer.ok) throw new Error((await answer.text()) || `The file couldn't be written (HTTP ${answer.status}).`);
  }

  /** A change of a file's model (a copy, `fn(copy)` answering what it did and whether anything
   *  changed), written back when the run saves changed files. */
  async function changing(file, how, fn) {
    const model = await files.model(file);
    const copy = SetFiles.copy(model);
    const { value, changed } = fn(copy);
    if (!changed || how.save === "never") return { value };
    await files.write(file, await files.bytes(file), copy);
    return { value, saved: true };
  }

  /** The file written with its markups drawn into its sheets (nothing left to edit). */
  async function flattened(file) {
    const bytes = await files.bytes(file);
    const pdf = await loadPdf(await SetFiles.written(bytes, await files.model(file), file.name), `“${file.name}”`);
    flattenAnnotations(pdf);
    dropAttachments(pdf, (name) => name !== MARKUPS_FILE);
    return pdf;
  }

  /** A sheet drawn as a JPEG at `dpi`, for a print of pictures: one strip down the sheet. */
  async function raster(bytes, index, dpi) {
    return ctx.withPdf(bytes, async (doc) => {
      const page = await doc.getPage(index + 1);
      const at = page.getViewport({ scale: 1 });
      const scale = Math.min(dpi / 72, Math.sqrt((1 << 24) / (at.width * at.height)));
      const viewport = page.getViewport({ scale });
      const canvas = document.createElement("canvas");
      canvas.width = Math.ceil(viewport.width);
      canvas.height = Math.ceil(viewport.height);
      await page.render({ canvasContext: canvas.getContext("2d"), viewport, annotationMode: ctx.pdfjs.AnnotationMode.DISABLE }).promise;
      const blob = await new Promise((done) => canvas.toBlob(done, "image/jpeg", 0.9));
      return [{ jpg: new Uint8Array(await blob.arrayBuffer()), top: 0, height: at.height }];
    });
  }

  /** The sheets of two documents paired by number ([{ from, to }]: a sheet of `older`, its
   *  counterpart in `newer`), else by place when neither is numbered. */
  async function pairs(older, newer, olderModel, newerModel) {
    const numbers = async (doc, m) => {
      const out = [];
      for (let i = 0; i < doc.numPages; i++) {
        if (named(m.pages[i] && m.pages[i].label, i)) { out.push(m.pages[i].label); continue; }
        const { cells, size } = await readSheet(await doc.getPage(i + 1));
        out.push(titleBlock(cells, size).number);
      }
      return out;
    };
    const [a, b] = [await numbers(older, olderModel), await numbers(newer, newerModel)];
    const matched = matchSheets(b, a);
    if (matched.length) return matched.map((p) => ({ from: p.from, to: p.to, label: p.label }));
    return Array.from({ length: Math.min(older.numPages, newer.numPages) }, (_, i) => ({ from: i, to: i, label: b[i] || String(i + 1) }));
  }

  /** One file against its counterpart ({ url, name }): its sheets paired and compared; answers
   *  [{ page, label, regions }] for the pairs that differ, and how many were paired. */
  async function compareFile(file, other, options) {
    const otherModel = await files.model({ ...other, key: other.key || other.url });
    const mine = await files.model(file);
    const otherBytes = await files.bytes(other);
    return files.open(file, (doc) => ctx.withPdf(otherBytes, async (odoc) => {
      const paired = await pairs(odoc, doc, otherModel, mine);
      const changed = [];
      for (const p of paired) {
        const regions = await ctx.compareSheets(await odoc.getPage(p.from + 1), await doc.getPage(p.to + 1), options);
        if (regions.length) changed.push({ page: p.to, label: p.label, regions });
      }
      return { paired: paired.length, changed };
    }));
  }

  /** Clouds on layer Compare round each region, in a file's model copy. */
  function cloud(model, changed) {
    if (!model.layers.some((l) => l.name === LAYER)) model.layers.push({ id: newId(), name: LAYER, locked: false });
    let n = 0;
    for (const { page, regions } of changed) {
      for (const r of regions) {
        const rect = r.rect || r;
        model.markups.push(model.make("cloud", page, { rect: [rect[0], rect[1], rect[2], rect[3]] }, { stroke: "#E00000", width: 2 }, { layer: LAYER, subject: "Compare" }));
        n++;
      }
    }
    model.load(model.markups, model.layers, model.columns, model.revisions);
    return n;
  }

  const ops = {
    /** The file's model, as getModel gives it. */
    markups: async (file) => ({ value: modelJson(await files.model(file)) }),
    /** Gathers the file's markups for the set's summary. */
    async summary(file) {
      const model = await files.model(file);
      summary.push({ file: file.name, model });
      return { value: { markups: model.markups.length } };
    },
    /** A copy of the file with its markups drawn in, to `target`. */
    async flatten(file) {
      const pdf = await flattened(file);
      const bytes = await pdf.save();
      await put(file.target, bytes);
      return { value: { pages: pdf.getPageCount(), bytes: bytes.length } };
    },
    /** Sets the status of the file's markups (`ids`) to `status` ("None" takes it off). */
    setStatus: (file, args, how) => changing(file, how, (m) => {
      let n = 0;
      for (const id of file.ids || []) {
        const markup = m.get(id);
        const next = args.status === "None" ? "" : String(args.status || "");
        if (!markup || (markup.status || "") === next) continue;
        if (next) markup.status = next; else delete markup.status;
        markup.modified = new Date().toISOString();
        n++;
      }
      return { value: { changed: n }, changed: n > 0 };
    }),
    /** Gives the file the open document's custom columns (each replacing its own of that key). */
    setColumns: (file, args, how) => changing(file, how, (m) => {
      const before = JSON.stringify(m.columns);
      const columns = args.columns || [];
      m.columns = [...m.columns.filter((c) => !columns.some((n) => n.key === c.key)), ...columns];
      return { value: { columns: columns.length }, changed: JSON.stringify(m.columns) !== before };
    }),
    /** Sets sheets' numbers, titles and revisions (`sheets`: [{ page, label, title, rev }]). */
    sheetInfo: (file, args, how) => changing(file, how, (m) => {
      let renumbered = 0, retitled = 0, changed = false;
      for (const s of file.sheets || []) {
        const page = m.pages[s.page];
        if (!page) continue;
        if (s.label != null && (page.label || "") !== s.label) { page.label = s.label; renumbered++; }
        if (s.title != null && (page.title || "") !== s.title) { page.title = s.title; retitled++; }
        if (s.rev != null && (page.rev || "") !== s.rev) { page.rev = s.rev; changed = true; }
      }
      return { value: { renumbered, retitled }, changed: changed || renumbered + retitled > 0 };
    }),
    /** The file's print copy (PrintModel's options, its sheets as typed): to the printer on its
     *  own (`own`), else kept for finishPrint. */
    async print(file, options) {
      const model = await files.model(file);
      const sheets = sheetsFor(options.sheetsText, model.pages.map((p) => p.label || ""));
      if (!sheets.length) return { value: { pages: 0 } };
      const bytes = await SetFiles.written(await files.bytes(file), model, file.name);
      const pdf = await loadPdf(bytes, `“${file.name}”`);
      const copy = await compose(pdf, { ...options, sheets, summary: false }, {
        ids: new Set(model.markups.map((m) => m.id)), raster: (index, dpi) => raster(bytes, index, dpi),
      });
      const pages = (await lib.PDFDocument.load(copy)).getPageCount();
      if (file.own) await put(file.url, copy, "?print");
      else prints.push({ file: file.name, copy });
      return { value: { pages } };
    },
    /** Compares the file with its counterpart in the other issue (`other`), clouding the changes
     *  on layer Compare ({ newer, sensitivity }). */
    async compare(file, args, how) {
      const { paired, changed } = await compareFile(file, file.other, { sensitivity: args.sensitivity });
      return changing(file, how, (m) => {
        const n = cloud(m, changed);
        return { value: { paired, changed: changed.length, clouds: n }, changed: n > 0 };
      });
    },
    /** Seals the file's sheets (the signing area's seal, `spec`), signed when asked (`sign`): the
     *  file written back, or its sealed copy to `output` (the file itself left as it is). */
    async seal(file, op, how) {
      if (typeof ctx.sealModel !== "function") throw new Error("Sealing a set's files isn't available in this page.");
      const model = SetFiles.copy(await files.model(file));
      const { picture, ...answer } = await files.open(file, (doc) => ctx.sealModel(model, op.spec, doc, file.name));
      if (answer.sealed === 0 || how.save === "never") return { value: answer };
      // Signed over the seal's picture, the signature shows it in its place, as Sign Digitally does.
      const over = op.sign && op.sign.appearance === "picture" && picture;
      if (over) model.load(model.markups.filter((m) => m.id !== over.id), model.layers, model.columns, model.revisions);
      let bytes = await SetFiles.written(await files.bytes(file), model, file.name);
      if (op.sign) {
        if (typeof ctx.signBytes !== "function") throw new Error("Signing a set's files isn't available in this page.");
        bytes = await ctx.signBytes(bytes, op.sign, picture);
      }
      await put(file.output || file.url, bytes, "");
      if (file.output) return { value: { ...answer, signed: !!op.sign } };
      files.cache.set(file.key, { key: file.key, name: file.name, url: file.url, model });
      return { value: { ...answer, signed: !!op.sign }, saved: true };
    },
  };

  const batch = {
    /** Runs an operation over the files: their results, as JSON text. */
    async runAll(list, op, args = {}, how = {}) {
      const run = ops[op];
      if (!run) throw new Error(`There is no batch operation “${op}”.`);
      if (op === "seal") sealSign = (args && args.sign) || null;
      const results = await runner.each(list || [], (file) => run(file, args || {}, how || {}));
      // Print's scripts read a file's answer as `result`.
      if (op === "print") for (const r of results) if (r.ok) r.result = r.value;
      return JSON.stringify(results);
    },
    /** A file's model as last read or written (getModel's JSON); null for one never read. */
    entry(key) {
      const entry = files.cache.get(key);
      return entry ? modelJson(entry.model) : null;
    },
    /** Forgets what was read of the files (keys; all without). */
    forget: (keys) => files.forget(keys),
    /** The sums of the measures among a set's listed markups (SetTotals, the list's workbook):
     *  `keys` "file|id", or an id alone of the file `open`, each read from its file's model as the
     *  set's list read it (the open file's from the page's own); [{ kind, value, unit }]. The set's
     *  files (the second argument) aren't needed: each key names its own. */
    totals(keys = [], _files = [], open = null) {
      const measures = [];
      for (const key of keys) {
        const at = String(key).lastIndexOf("|"), file = at < 0 ? open : key.slice(0, at);
        const model = file === open ? ctx.model : (files.cache.get(file) || {}).model;
        const m = model && model.get(String(key).slice(at + 1));
        const sheet = m && readScale(((model.pages[m.page] || {}).scales || [])[0]);
        if (m) measures.push(measureOf(m, readScale(m.scale) || sheet || ctx.defaultScale || DEFAULT_SCALE));
      }
      return totalsOf(measures);
    },
    /** Stops the run in hand after its file. */
    cancel: () => runner.cancel(),
    /** Detect Revisions over the set: the revisions the title blocks' tables list on each file's
     *  sheets ({ sheets (named by file and sheet), rows: [{ sheet, number, description, date }],
     *  schedule: each revision read that every file it was read on holds already }), as the
     *  page's detectRevisions answers. */
    async detectRevisions(list = []) {
      const sheets = [], rows = [], read = [];
      for (const file of list) {
        await files.open(file, async (doc, entry) => {
          const mine = await revisionRows(doc);
          for (const r of mine) rows.push({ ...r, sheet: sheets.length + r.sheet });
          sheets.push(...sheetNames(entry.model).map((name) => `${file.name} · ${name}`));
          read.push({ numbers: mine.map((r) => r.number), held: (entry.model.revisions || { list: [] }).list });
        });
      }
      const schedule = [];
      for (const { number } of rows) {
        if (schedule.some((r) => sameNumber(r.number, number))) continue;
        const holds = read.filter((f) => f.numbers.some((n) => sameNumber(n, number))).map((f) => f.held.find((r) => sameNumber(r.number, number)));
        if (holds.every(Boolean)) schedule.push({ number: holds[0].number, description: holds[0].description, date: holds[0].date });
      }
      return { sheets, rows, schedule };
    },
    /** Adds the revisions Detect Revisions ticked over the set (`o` as the page's
     *  applyDetectedRevisions takes it, its sheets those detectRevisions named) to the schedule of
     *  each file they were read on, written back; the files' results, as JSON text. */
    async applyDetectedRevisions(o = {}, list = []) {
      const firsts = [];
      for (let i = 0, at = 0; i < list.length; i++) { firsts.push(at); at += (await files.model(list[i])).pages.length; }
      const results = await runner.each(list, (file, i) => changing(file, {}, (m) => {
        const local = (s) => s - firsts[i];
        const revisions = (o.revisions || []).map((r) => ({ ...r, sheets: (r.sheets || []).map(local).filter((s) => s >= 0 && s < m.pages.length) }))
          .filter((r) => r.sheets.length);
        const s = m.revisions || { list: [], current: "" }, before = JSON.stringify(s);
        const { added, renamed } = applyDetected(s, { revisions, sheets: sheetNames(m) });
        for (const [from, to] of renamed) {
          for (const markup of m.markups) if (markup.revision && sameNumber(markup.revision.number, from)) markup.revision.number = to;
        }
        m.revisions = s.list.length ? s : null;
        return { value: { added }, changed: JSON.stringify(s) !== before || renamed.length > 0 };
      }));
      return JSON.stringify(results);
    },
    /** A new summary: the files the next summary run reads go into it. */
    beginSummary() {
      summary = [];
    },
    /** The summary of the files the run read, written to `target` (the program's export address)
     *  under `title`; answers its size in bytes. */
    async finishSummary(target, { title } = {}) {
      const blocks = summary.flatMap(({ file, model }) => [{
        heading: `${file} · ${model.markups.length} markup${model.markups.length === 1 ? "" : "s"}`,
        table: model.markups.length ? {
          columns: ["Sheet", "Markup", "Author", "Date", "Status", "Layer", "Comment"].map((head, i) => ({ head, width: [1, 1.4, 1.2, 1, 0.9, 1, 3.5][i] })),
          rows: model.markups.map((m) => [(model.pages[m.page] && model.pages[m.page].label) || String(m.page + 1), subjectOf(m), m.author,
            String(m.modified || m.created || "").slice(0, 10), m.status || "", m.layer, String(m.contents || "").trim()]),
        } : null,
      }]).map((b) => (b.table ? b : { heading: b.heading }));
      const count = summary.reduce((n, s) => n + s.model.markups.length, 0);
      const bytes = await reportPdf({ title: `${title || "Set"} markups summary`, lines: [`${summary.length} file${summary.length === 1 ? "" : "s"}, ${count} markup${count === 1 ? "" : "s"}`, new Date().toISOString().slice(0, 10)], blocks });
      await put(target, bytes);
      summary = [];
      return bytes.length;
    },
    /** A new print of the set as one document. */
    beginPrint() {
      prints = [];
    },
    /** The print copies the run made, one after another (after a cover with the drawing index
     *  when asked), sent to `target`: a PDF saved (`pdf`), else a copy for the printer. Answers
     *  { pages, files, cover } as JSON text. */
    async finishPrint(target, finish = {}) {
      const pdf = await lib.PDFDocument.create();
      pdf.setTitle(finish.title || "Set");
      const cover = finish.cover && Array.isArray(finish.index) && finish.index.length ? await addReport(pdf, {
        title: finish.title || "Set", lines: [finish.date, "Drawing index"],
        blocks: [{ table: { columns: [{ head: "Sheet", width: 1 }, { head: "Title", width: 4 }, { head: "Rev", width: 0.6 }], rows: finish.index.map((r) => [r.number, r.title, r.rev]) } }],
      }) : 0;
      for (const { copy } of prints) {
        const source = await lib.PDFDocument.load(copy);
        (await pdf.copyPages(source, source.getPageIndices())).forEach((p) => pdf.addPage(p));
      }
      const bytes = await pdf.save();
      await put(target, bytes, finish.pdf ? "?export" : "?print");
      const answer = { pages: pdf.getPageCount(), files: prints.length, cover: cover ? 1 : 0 };
      prints = [];
      return JSON.stringify(answer);
    },
    /** The transmittal ({ project, date, sheets: [{ file, page, number, title }], index }) written
     *  to `url`: every sheet with its number, title and revision, checked against the drawing
     *  index when there is one. Answers its size in bytes. */
    async transmittal(url, options = {}) {
      const byName = new Map([...files.cache.values()].map((e) => [e.name, e]));
      const sheets = (options.sheets || []).map((s) => ({ ...s }));
      const blocks = new Map();
      for (const s of sheets) {
        const entry = byName.get(s.file);
        if (entry) s.rev = (entry.model.pages[s.page] || {}).rev || "";
        if ((s.number && s.title) || !entry) continue;
        if (!blocks.has(s.file)) blocks.set(s.file, await files.open(entry, async (doc) => {
          const found = [];
          for (let i = 0; i < doc.numPages; i++) {
            const { cells, size } = await readSheet(await doc.getPage(i + 1));
            found.push(titleBlock(cells, size));
          }
          return found;
        }));
        const block = blocks.get(s.file)[s.page] || {};
        s.number ||= block.number || "";
        s.title ||= block.title || "";
      }
      const index = Array.isArray(options.index) ? options.index : null;
      const rows = new Map((index || []).map((r) => [numberKey(r.number), r]));
      const table = sheets.map((s, i) => {
        const row = rows.get(numberKey(s.number));
        return [String(i + 1), s.number, s.title || (row && row.title) || "", s.rev || (row && row.rev) || "", s.file,
          ...(index ? [row ? "Listed" : "Not in the index"] : [])];
      });
      const listed = new Set(sheets.map((s) => numberKey(s.number)));
      const missing = (index || []).filter((r) => !listed.has(numberKey(r.number)));
      const fileCount = new Set(sheets.map((s) => s.file)).size;
      const bytes = await reportPdf({
        title: "Transmittal", lines: [options.project, options.date, `${sheets.length} sheet${sheets.length === 1 ? "" : "s"} in ${fileCount} file${fileCount === 1 ? "" : "s"}`],
        blocks: [
          { table: { columns: ["No.", "Sheet", "Title", "Rev", "File", ...(index ? ["Drawing index"] : [])].map((head, i) => ({ head, width: [0.4, 1, 3, 0.5, 2, 1.2][i] })), rows: table } },
          ...(missing.length ? [{ heading: "In the drawing index with no sheet", table: { columns: [{ head: "Sheet", width: 1 }, { head: "Title", width: 4 }, { head: "Rev", width: 0.6 }], rows: missing.map((r) => [r.number, r.title, r.rev]) } }] : []),
        ],
      });
      await put(url, bytes);
      return bytes.length;
    },
    /** The seal verification page ({ url, info, results }): who sealed what, written to `url`,
     *  signed as the seal run signed its files. */
    async sealVerification({ url, info = {}, results = [] }) {
      const sealed = results.filter((r) => r.ok && r.value);
      const bytes = await reportPdf({
        title: "Seal verification", lines: [info.preset, [info.licensee, info.license, info.state].filter(Boolean).join(" · "), info.firm,
          info.signer ? `Signed as ${info.signer}` : "", info.date],
        blocks: [{ table: { columns: [{ head: "File", width: 3 }, { head: "Sheets sealed", width: 4 }, { head: "Signed", width: 0.8 }],
          rows: sealed.map((r) => [r.file, (r.value.sheets || []).join(", ") || String(r.value.sealed || 0), r.value.signed ? "Yes" : "–"]) } }],
      });
      const signed = sealSign ? await ctx.signBytes(bytes, sealSign) : bytes;
      await put(url, signed, "");
      return { bytes: signed.length, files: sealed.length };
    },
    /** Compare Sets: each file with its counterpart among the previous issue's (`previous`, paired
     *  by name), sheet by sheet; the open file's changes handed back for the program to cloud
     *  (`cloud`, `openKey`), a report written (`report`). */
    async compareSets(list, previous = [], args = {}) {
      const byName = (name) => String(name || "").replace(/\.pdf$/i, "").replace(/[\s_-]*(rev|r)[\s_-]*[a-z0-9]+$/i, "").toLowerCase();
      const others = new Map(previous.map((p) => [byName(p.name), p]));
      let paired = 0, changedSheets = 0, sheets = 0;
      const openRegions = [], lines = [];
      const results = await runner.each(list, async (file) => {
        sheets += (await files.model(file)).pages.length;
        const other = others.get(byName(file.name));
        if (!other) return { value: { paired: 0 } };
        const found = await compareFile(file, other, { sensitivity: args.sensitivity, dpi: args.dpi });
        paired += found.paired;
        changedSheets += found.changed.length;
        for (const c of found.changed) lines.push([file.name, c.label, String(c.regions.length)]);
        if (args.cloud && file.key === args.openKey) for (const c of found.changed) for (const r of c.regions) openRegions.push({ page: c.page, rect: r.rect || r });
        return { value: { paired: found.paired, changed: found.changed.length } };
      });
      const cancelled = results.some((r) => r.cancelled);
      if (args.report && !cancelled) await put(args.report, await reportPdf({
        title: "Compare report", lines: [`${args.currentName} against ${args.previousName}`, `${paired} sheets paired, ${changedSheets} changed`],
        blocks: [{ table: { columns: [{ head: "File", width: 3 }, { head: "Sheet", width: 1.5 }, { head: "Changes", width: 1 }], rows: lines } }],
      }));
      return JSON.stringify({ results, sheets, paired, changed: changedSheets, openRegions, cancelled });
    },
    /** The resubmittal report: each current sheet against the previous submission, each reviewer
     *  comment (typed, or read from a marked-up PDF) answered with the sheet it names and its
     *  changes; a PDF to `report`, an Excel workbook to `xlsx` when asked. */
    async resubmittalReport(list, previous = [], args = {}) {
      const byName = (name) => String(name || "").replace(/\.pdf$/i, "").toLowerCase();
      const others = previous.length === 1 && list.length === 1 ? [[byName(list[0].name), previous[0]]] : previous.map((p) => [byName(p.name), p]);
      const prior = new Map(others);
      let paired = 0;
      const sheets = [];
      const results = await runner.each(list, async (file) => {
        const other = prior.get(byName(file.name)) || (previous.length === 1 ? previous[0] : null);
        if (!other) return { value: { paired: 0 } };
        const found = await compareFile(file, other, { sensitivity: args.sensitivity, dpi: args.dpi });
        paired += found.paired;
        for (const c of found.changed) sheets.push({ file: file.name, label: c.label, changes: c.regions.length });
        return { value: { paired: found.paired, changed: found.changed.length } };
      });
      const cancelled = results.some((r) => r.cancelled);
      if (cancelled) return JSON.stringify({ results, cancelled });
      const comments = commentsOf(args.comments);
      if (args.reviewer) {
        const model = await files.model(args.reviewer);
        for (const m of model.markups) if (String(m.contents || "").trim()) comments.push({ number: String(comments.length + 1), text: String(m.contents).trim(), response: "", sheet: (model.pages[m.page] || {}).label || "" });
      }
      const answered = comments.map((c) => {
        const sheet = c.sheet || (c.text.match(/\b[A-Z]{1,3}[-.]?\d{1,4}(?:\.\d{1,3})?\b/) || [""])[0];
        const hit = sheets.find((s) => sheet && numberKey(s.label) === numberKey(sheet));
        return [c.number, c.text, sheet, hit ? `${hit.changes} change${hit.changes === 1 ? "" : "s"} on ${hit.label} (${hit.file})` : sheet ? "No change found on the sheet" : "", c.response];
      });
      const columns = ["No.", "Comment", "Sheet", "Changes", "Response"];
      const report = await reportPdf({
        title: "Resubmittal report", lines: [args.project, args.submission, [args.date, args.firm].filter(Boolean).join(" · "), `${args.currentName} reviewed against ${args.previousName}`],
        blocks: [
          { heading: "Sheets changed", table: { columns: [{ head: "File", width: 3 }, { head: "Sheet", width: 1.5 }, { head: "Changes", width: 1 }], rows: sheets.map((s) => [s.file, s.label, String(s.changes)]) } },
          ...(answered.length ? [{ heading: "Comments", table: { columns: columns.map((head, i) => ({ head, width: [0.4, 4, 0.8, 2, 3][i] })), rows: answered } }] : []),
        ],
      });
      await put(args.report, report);
      let xlsxBytes = 0;
      if (args.xlsx) {
        const book = xlsx("Responses", columns, answered);
        await put(args.xlsx, book, "?file", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        xlsxBytes = book.length;
      }
      return JSON.stringify({ results, paired, changed: sheets.length, comments: answered.length, reportBytes: report.length, xlsxBytes });
    },
  };

  return { batch };
}

/** The reviewer's comments as typed: one a line, numbered as the reviewer numbered them ("1.",
 *  "2)", "#3"); a line starting with ">" is the response to the comment above. */
export function commentsOf(text) {
  const out = [];
  for (const raw of String(text || "").split(/\r?\n/)) {
    const line = raw.trim();
    if (!line) continue;
    if (line.startsWith(">") && out.length) { const last = out[out.length - 1]; last.response = (last.response ? last.response + " " : "") + line.slice(1).trim(); continue; }
    const m = line.match(/^(?:#\s*)?(\d+)\s*[.)]?\s+(.*)$/);
    out.push(m ? { number: m[1], text: m[2], response: "", sheet: "" } : { number: String(out.length + 1), text: line, response: "", sheet: "" });
  }
  return out;
}
