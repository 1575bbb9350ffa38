// The files of a set as the set's work reads and writes them: each file ({ url, key, name } as the
// program hands it, read from the document scheme) opened with pdf.js beside the open document,
// its markups, layers, columns and sheets' fields read into a model of its own (annots.js: the
// file Save keeps in the PDF), kept by key until the program says the file changed (forget); each
// sheet read as the set check and the issue review read it; and a file written back with its
// markups (save.js's way: the annotations again, the kept file anew, its sheets' labels) by a PUT
// to its address.

import { Model } from "./marks.js";
import { extra, load, readKept, writeMarkups } from "./annots.js";
import { findIndex, named, readSheet, titleBlock } from "./labels.js";
import { loadPdf } from "./docwrite.js";
import { ownLabel, writeLabels } from "./sheetops.js";

/** A set file's model as the program reads it (getModel's JSON, parsed). */
export const modelJson = (model) => JSON.parse(model.json());

/** A short print of what a sheet draws (its operators and their numbers, its annotations left
 *  out; not the names pdf.js gives its fonts and pictures, which change with each load): equal
 *  prints, the same drawing. */
export function printOf({ fnArray, argsArray }) {
  let h = 0x811c9dc5;
  const mix = (n) => { h ^= n & 0xff; h = Math.imul(h, 0x01000193) >>> 0; h ^= (n >>> 8) & 0xff; h = Math.imul(h, 0x01000193) >>> 0; };
  const walk = (v, depth) => {
    if (typeof v === "number") mix(Math.round(v * 100));
    else if (v && depth < 4 && (Array.isArray(v) || ArrayBuffer.isView(v))) for (const x of v) walk(x, depth + 1);
  };
  fnArray.forEach((fn, i) => { mix(fn); walk(argsArray[i], 0); });
  return h.toString(16).padStart(8, "0") + "-" + fnArray.length;
}

export class SetFiles {
  constructor(ctx) {
    this.ctx = ctx;
    /** key → { key, name, url, model }. */
    this.cache = new Map();
  }

  /** A file's bytes, read from its address. */
  async bytes(file) {
    const answer = await fetch(file.url);
    if (!answer.ok) throw new Error((await answer.text()) || `“${file.name}” couldn't be read (HTTP ${answer.status}).`);
    return new Uint8Array(await answer.arrayBuffer());
  }

  /** A file opened with pdf.js: `fn(doc, entry, bytes)` with its model read, kept for the next time. */
  async open(file, fn = null) {
    const bytes = await this.bytes(file);
    return this.ctx.withPdf(bytes, async (doc) => {
      let entry = this.cache.get(file.key);
      if (!entry) {
        const model = new Model();
        model.reset(doc.numPages, await doc.getPageLabels().catch(() => null));
        const kept = await readKept(doc);
        if (kept) load(model, doc, kept);
        entry = { key: file.key, name: file.name, url: file.url, model };
        this.cache.set(file.key, entry);
      }
      return fn ? fn(doc, entry, bytes) : entry;
    });
  }

  /** The file's model, read once. */
  async model(file) {
    return (this.cache.get(file.key) || (await this.open(file))).model;
  }

  /** Forgets the files (keys; all without). */
  forget(keys) {
    if (!Array.isArray(keys)) this.cache.clear();
    else for (const k of keys) this.cache.delete(k);
  }

  /** A copy of a model to change: the file's own stays as it was until the change is written. */
  static copy(model) {
    const copy = new Model();
    copy.reset(0, null);
    const was = JSON.parse(JSON.stringify({ pages: model.pages, markups: model.markups, layers: model.layers, columns: model.columns, revisions: model.revisions, folders: model.folders }));
    copy.pages = was.pages;
    copy.load(was.markups, was.layers, was.columns, was.revisions, was.folders);
    if (extra.has(model)) extra.set(copy, JSON.parse(JSON.stringify(extra.get(model))));
    return copy;
  }

  /** The file (its bytes) with a model's markups, layers, columns and sheets' fields written in,
   *  as Save writes the open document. */
  static async written(bytes, model, name) {
    const pdf = await loadPdf(bytes, `“${name}”`);
    await writeMarkups(pdf, model);
    writeLabels(pdf, model.pages.map((p, i) => ownLabel(p.label, i)));
    return pdf.save();
  }

  /** Writes a file back with `model` (its changed copy) and keeps that model as the file's. */
  async write(file, bytes, model) {
    const out = await SetFiles.written(bytes, model, file.name);
    const answer = await fetch(file.url, { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: out });
    if (!answer.ok) throw new Error((await answer.text()) || `“${file.name}” couldn't be written (HTTP ${answer.status}).`);
    this.cache.set(file.key, { key: file.key, name: file.name, url: file.url, model });
    return out;
  }

  /** Each sheet of an open file as the set check reads it: { file, fileKey, page, number, title,
   *  rev, cells, hasText, index, scaled, markups, signed, print }, the number and title from the
   *  sheet's own fields, else its title block; each page let go after (`cleanup`: not the open
   *  document's, which the view draws). */
  static async sheets(doc, model, file, pdfjs, cleanup = true) {
    const out = [];
    const traced = new Set(model.layers.filter((l) => l.trace).map((l) => l.name));
    for (let i = 0; i < doc.numPages; i++) {
      const page = await doc.getPage(i + 1);
      const { cells, size } = await readSheet(page);
      const block = titleBlock(cells, size);
      const fields = model.pages[i] || {};
      const annots = await page.getAnnotations().catch(() => []);
      // A trace sheet's sketch is no comment on the drawing, nor a change of it.
      const markups = model.onPage(i).filter((m) => !traced.has(m.layer));
      const ops = await page.getOperatorList({ annotationMode: pdfjs.AnnotationMode.DISABLE });
      out.push({
        file: file.name, fileKey: file.key, page: i,
        number: named(fields.label, i) ? String(fields.label).trim() : block.number,
        title: fields.title || block.title, rev: fields.rev || "",
        cells, hasText: cells.length > 0, index: findIndex([cells]).rows.length >= 2,
        scaled: Array.isArray(fields.scales) && fields.scales.length > 0, markups,
        signed: annots.some((a) => a.fieldType === "Sig" && a.fieldValue) || markups.some((m) => m.seal || (m.type === "stamp" && /seal/i.test(m.subject || ""))),
        print: printOf(ops),
      });
      if (cleanup) page.cleanup();
    }
    return out;
  }
}
