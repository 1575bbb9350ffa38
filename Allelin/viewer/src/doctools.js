// The document tools: split, combine, headers and footers, reduce size, PDF/A, compact,
// rasterize and sheet pictures, as the program's Document Tools call them. Each long run tells
// its progress ("docToolsProgress": done of total, the item it is at, or a line of its own) and
// stops between items when its cancel is called: split, combine and sheet pictures then answer
// { cancelled: true }, the others fail with "Cancelled".
//
// Where the written file goes: to the address the program registered for it (a PUT on the
// document scheme; "?file" for the files a split or an export makes, written as sent), or, for a
// change of the open document's sheets (headers drawn in, rasterize in place), through
// ctx.replaceDocument, so the markups stay markups and Save writes the new sheets. A file written
// elsewhere is the document as Save writes it (its markups as annotations). Headers and footers
// that can be taken off again are text markups (subject Header or Footer, `pagination` naming
// which), made and removed through the model.
// The rules and names: docplans.js; the writing with pdf-lib: docwrite.js; PDF/A: pdfa.js.

import * as saving from "./save.js";
import * as plans from "./docplans.js";
import * as write from "./docwrite.js";
import { writeLabels } from "./sheetops.js";
import { toPdfA } from "./pdfa.js";

/** A run stopped by its cancel. */
class Cancelled extends Error {
  constructor() { super("Cancelled"); }
}

export function api(ctx) {
  const { model, post, state, events, pdfjs } = ctx;
  const jobs = new Map();
  /** What a run made for its write to take: the reduced file, the PDF/A copy, the rasterized copy. */
  const made = { optimize: null, pdfa: null, rasterize: null };
  /** The last split plan: file name → sheets. */
  let splitFiles = new Map();
  /** The document the headers preview copies its sheet from, loaded once per document. */
  let previewSource = null;
  /** The region pick under way: its stop(). */
  let picking = null;

  // ---- runs, progress and cancel ------------------------------------------------------------

  const begin = (tool) => { const job = { stopped: false }; jobs.set(tool, job); return job; };
  const cancel = (tool) => () => { const job = jobs.get(tool); if (job) job.stopped = true; };
  const check = (job) => { if (job.stopped) throw new Cancelled(); };
  const progress = (done, total, item = "", text = "") => post({ type: "docToolsProgress", done, total, item, text });

  // ---- the document, files, pictures --------------------------------------------------------

  const labels = () => model.pages.map((p) => p.label || "");
  const current = () => {
    if (!state.doc) throw new Error("No document is open.");
    return state.doc.getData();
  };
  /** The document as Save writes it: its markups as annotations. */
  const asSaved = async () => saving.writePdf(ctx.PDFDocument, await current(), model);

  async function read(url) {
    const answer = await fetch(url);
    if (!answer.ok) throw new Error((await answer.text()) || `A file couldn't be read (HTTP ${answer.status}).`);
    return new Uint8Array(await answer.arrayBuffer());
  }

  /** Writes bytes to a registered address; the program's reason when it refuses. */
  async function put(url, bytes, query = "", type = "application/pdf") {
    const answer = await fetch(url + query, { method: "PUT", headers: { "Content-Type": type }, body: bytes });
    if (!answer.ok) throw new Error((await answer.text()) || `The file couldn't be written (HTTP ${answer.status}).`);
  }

  /** One of pdf.js's own files (standard_fonts/…, iccs/…) as bytes. */
  const asset = (path) => read(new URL("../" + path, ctx.pdfOptions.standardFontDataUrl).href);

  /** Draws a sheet (its drawing; its annotations too when asked) at `scale` onto a new canvas:
   *  all of it, or `region` ({ x, y, width, height } in PDF space) only. */
  async function draw(page, scale, { annotations = false, rotation = page.rotate, region = null } = {}) {
    const viewport = page.getViewport({ scale, rotation });
    let width = viewport.width, height = viewport.height, transform;
    if (region) {
      const [ax, ay] = viewport.convertToViewportPoint(region.x, region.y);
      const [bx, by] = viewport.convertToViewportPoint(region.x + region.width, region.y + region.height);
      [width, height] = [Math.abs(bx - ax), Math.abs(by - ay)];
      transform = [1, 0, 0, 1, -Math.min(ax, bx), -Math.min(ay, by)];
    }
    const [w, h] = [Math.max(1, Math.round(width)), Math.max(1, Math.round(height))];
    if (w * h > plans.MAX_PIXELS || Math.max(w, h) > plans.MAX_SIDE) {
      throw new Error(`Sheet ${page.pageNumber} would be ${w} × ${h} pixels, more than a picture can hold. Choose a lower resolution.`);
    }
    const canvas = document.createElement("canvas");
    canvas.width = w;
    canvas.height = h;
    await page.render({
      canvasContext: canvas.getContext("2d"), viewport, transform,
      annotationMode: annotations ? pdfjs.AnnotationMode.ENABLE : pdfjs.AnnotationMode.DISABLE,
    }).promise;
    return canvas;
  }

  /** A canvas as PNG or JPEG bytes; the canvas is let go. */
  const encode = (canvas, type, quality) => new Promise((done, fail) => canvas.toBlob((blob) => {
    canvas.width = canvas.height = 0;
    if (blob) blob.arrayBuffer().then((b) => done(new Uint8Array(b)), fail);
    else fail(new Error("The picture couldn't be made."));
  }, type, quality));

  /** The open document takes new bytes with the same sheets (one undo step). */
  const replace = (bytes, reason) => ctx.replaceDocument(bytes, model.pages.map((_, i) => i), reason, { current: state.pageIndex });

  /** A bookmark's sheet (from 0), or -1. */
  async function pageOf(doc, dest) {
    try {
      const d = typeof dest === "string" ? await doc.getDestination(dest) : dest;
      if (!Array.isArray(d)) return -1;
      return typeof d[0] === "number" ? d[0] : await doc.getPageIndex(d[0]);
    } catch {
      return -1;
    }
  }

  /** A document's bookmarks as { title, page, items }. */
  async function outlineOf(doc, depth = Infinity) {
    const walk = (items, level) => Promise.all((items || []).map(async (item) => ({
      title: item.title, page: await pageOf(doc, item.dest), items: level < depth ? await walk(item.items, level + 1) : [],
    })));
    return walk(await doc.getOutline().catch(() => null), 1);
  }

  // The appended saves of each document opened, for the save plan. The whole file is read for
  // them: a small one is read before the program first asks, a large one isn't waited for.
  events.on("open", async (doc) => {
    Object.assign(saving.compaction, { updates: 0, overhead: 0 });
    const read = doc.getData().then((bytes) => { if (state.doc === doc) Object.assign(saving.compaction, plans.compactionOf(bytes)); }, () => {});
    await Promise.race([read, new Promise((done) => setTimeout(done, 250))]);
  });

  // ---- headers and footers ------------------------------------------------------------------

  /** The spec's size and margin in points, and each sheet's six zone texts (null off its sheets). */
  function headerParts(spec) {
    const date = new Date().toLocaleDateString();
    return {
      size: Number(spec.size) > 0 ? Number(spec.size) : 9,
      margin: Number.isFinite(Number(spec.margin)) ? Number(spec.margin) : 36,
      texts: (index) => plans.headerTexts(spec, index, model.pages[index] || {}, state.pageCount, state.name, date),
    };
  }

  /** Draws the spec's headers and footers into `sheets` ([page, index] of `pdf`); answers how
   *  many sheets took some. */
  async function drawHeaders(pdf, sheets, spec) {
    const font = await write.headerFont(pdf);
    const { size, margin, texts } = headerParts(spec);
    let count = 0;
    for (const [page, index] of sheets) {
      const zones = texts(index);
      const { x, y, width, height } = page.getCropBox();
      if (zones && write.drawHeaders(pdf, page, font, zones, { size, margin, box: [x, y, x + width, y + height], rotation: page.getRotation().angle })) count++;
    }
    return count;
  }

  /** The header and footer markups put on before, by sheet. */
  const headerMarkups = () => model.markups.filter((m) => m.pagination);

  /** Puts the spec's headers and footers on their sheets as text markups, in one step with taking
   *  off those put on before; answers how many sheets took some. */
  async function markHeaders(spec) {
    const { size, margin, texts } = headerParts(spec);
    const boxes = [];
    for (let index = 0; index < state.pageCount; index++) {
      const zones = texts(index);
      if (!zones) continue;
      const page = await state.doc.getPage(index + 1);
      for (const zone of write.zoneBoxes(zones, page.view, page.rotate, size, margin, (line) => write.textWidth(line, size))) boxes.push({ index, zone });
    }
    model.change("headers", () => {
      model.remove(headerMarkups().map((m) => m.id));
      for (const { index, zone } of boxes) {
        const footer = zone.zone >= 3;
        model.put(model.make("text", index, { rect: zone.rect },
          { font: "Helvetica", fontSize: size, color: "#000000", align: zone.align, valign: zone.valign, margin: 0, border: false },
          { subject: footer ? "Footer" : "Header", contents: zone.text, pagination: footer ? "footer" : "header" }));
      }
    });
    return new Set(boxes.map((b) => b.index)).size;
  }

  const headers = {
    /** The spec's first sheet with its headers and footers, `width` pixels wide, as a PNG data URL. */
    async preview(spec, width) {
      if (previewSource?.doc !== state.doc) previewSource = { doc: state.doc, pdf: write.loadPdf(await current()) };
      const source = await previewSource.pdf;
      const index = Math.min(Math.max(0, Number(spec.first) || 0), source.getPageCount() - 1);
      const one = await ctx.PDFDocument.create();
      const [page] = await one.copyPages(source, [index]);
      one.addPage(page);
      await drawHeaders(one, [[page, index]], spec);
      return ctx.withPdf(await one.save(), async (doc) => {
        const shown = await doc.getPage(1);
        const canvas = await draw(shown, (Number(width) || 480) / shown.getViewport({ scale: 1 }).width);
        const url = canvas.toDataURL("image/png");
        canvas.width = canvas.height = 0;
        return url;
      });
    },
    /** Puts the spec's headers and footers on its sheets, in place of the markups put on before:
     *  as markups, or drawn into the sheets (`intoContent`). Answers { sheets }. */
    async apply(spec) {
      previewSource = null;
      if (!spec.intoContent) return { sheets: await markHeaders(spec) };
      const pdf = await ctx.editable();
      const sheets = await drawHeaders(pdf, pdf.getPages().map((page, i) => [page, i]), spec);
      await replace(await write.savePdf(pdf), "headers");
      model.remove(headerMarkups().map((m) => m.id));
      return { sheets };
    },
    /** Takes off the headers and footers put on as markups; answers { removed: sheets }. */
    async remove() {
      const gone = headerMarkups();
      model.remove(gone.map((m) => m.id));
      return { removed: new Set(gone.map((m) => m.page)).size };
    },
  };

  // ---- rasterize ----------------------------------------------------------------------------

  /** Lets the user drag the region to rasterize over the shown sheet; Esc gives up. The program
   *  hears "rasterizeRegion" ({ page, rect } or { cancelled: true }). */
  function pickRegion() {
    if (!state.page) throw new Error("No sheet is shown.");
    if (picking) picking.stop();
    const band = document.createElement("div");
    band.style.cssText = "position:absolute;display:none;pointer-events:none;z-index:2;border:1px dashed #1a73e8;background:rgba(26,115,232,0.1)";
    ctx.paper.appendChild(band);
    let start = null;
    const inside = (e) => {
      const r = ctx.canvas.getBoundingClientRect();
      return e.clientX >= r.left && e.clientX <= r.right && e.clientY >= r.top && e.clientY <= r.bottom;
    };
    const swallow = (e) => { e.preventDefault(); e.stopImmediatePropagation(); };
    const show = (a, b) => {
      const [x0, y0] = ctx.toView(a), [x1, y1] = ctx.toView(b);
      Object.assign(band.style, {
        display: "block", left: ctx.canvas.offsetLeft + Math.min(x0, x1) + "px", top: ctx.canvas.offsetTop + Math.min(y0, y1) + "px",
        width: Math.abs(x1 - x0) + "px", height: Math.abs(y1 - y0) + "px",
      });
    };
    const finish = (message) => { stop(); post({ type: "rasterizeRegion", ...message }); };
    const handlers = {
      pointerdown(e) { if (e.button !== 0 || !inside(e)) return; swallow(e); start = ctx.toPdf(e); show(start, start); },
      pointermove(e) { if (!start) return; swallow(e); show(start, ctx.toPdf(e)); },
      pointerup(e) {
        if (!start) return;
        swallow(e);
        const [vx0, vy0, vx1, vy1] = state.page.view, end = ctx.toPdf(e);
        const clamp = (v, lo, hi) => Math.round(Math.min(hi, Math.max(lo, v)) * 100) / 100;
        const [x0, x1] = [start[0], end[0]].map((v) => clamp(v, vx0, vx1)).sort((a, b) => a - b);
        const [y0, y1] = [start[1], end[1]].map((v) => clamp(v, vy0, vy1)).sort((a, b) => a - b);
        start = null;
        if (x1 - x0 < 2 || y1 - y0 < 2) { band.style.display = "none"; return; }
        finish({ page: state.pageIndex, rect: { x: x0, y: y0, width: x1 - x0, height: y1 - y0 } });
      },
      keydown(e) { if (e.key === "Escape") { swallow(e); finish({ cancelled: true }); } },
    };
    for (const [type, fn] of Object.entries(handlers)) window.addEventListener(type, fn, true);
    const stop = () => {
      for (const [type, fn] of Object.entries(handlers)) window.removeEventListener(type, fn, true);
      band.remove();
      picking = null;
    };
    picking = { stop };
    return true;
  }

  /** The shown size of sheets `pages` (in points), by index. */
  async function sheetSizes(pages) {
    const sizes = new Array(state.pageCount).fill(null);
    for (const p of pages) {
      if (!(p >= 0 && p < state.pageCount)) continue;
      const page = await state.doc.getPage(p + 1);
      sizes[p] = [page.view[2] - page.view[0], page.view[3] - page.view[1]];
    }
    return sizes;
  }

  const rasterize = {
    /** What the choices would make ({ line, ok }). */
    async plan(o) {
      if (!state.doc) return { line: "No document is open.", ok: false };
      return plans.rasterizePlan(o, await sheetSizes(o.pages || []));
    },
    /** The sheets slow to draw, heaviest first ({ pages }). */
    async sheets() {
      const job = begin("rasterize");
      const doc = state.doc;
      if (!doc) throw new Error("No document is open.");
      const stats = [];
      for (let i = 0; i < doc.numPages; i++) {
        check(job);
        progress(i, doc.numPages);
        const page = await doc.getPage(i + 1);
        const started = performance.now();
        const ops = (await page.getOperatorList({ annotationMode: pdfjs.AnnotationMode.DISABLE })).fnArray.length;
        (await draw(page, 0.25)).width = 0;
        stats.push({ page: i, ms: performance.now() - started, ops });
      }
      return { pages: plans.heavySheets(stats) };
    },
      /** Makes the chosen sheets (or the region of one) pictures, their text kept searchable: in
     *  the open document when `o.replace`, else in a copy rasterize.write then writes. Answers
     *  { line }. */
    async run(o) {
      const job = begin("rasterize");
      const pages = o.pages || [], dpi = Number(o.dpi) || 150, quality = Number(o.quality) || 0;
      const planned = plans.rasterizePlan(o, await sheetSizes(pages));
      if (!planned.ok) throw new Error(planned.line);
      const bytes = o.replace ? null : await asSaved();
      const pdf = o.replace ? await ctx.editable() : await write.loadPdf(bytes);
      const font = o.region ? null : await write.headerFont(pdf);
      const raster = async (doc) => {
        for (const [i, index] of pages.entries()) {
          check(job);
          progress(i, pages.length);
          const page = await doc.getPage(index + 1);
          const texts = font ? (await page.getTextContent()).items : [];
          const canvas = await draw(page, dpi / 72, { rotation: 0, region: o.region || null });
          const picture = quality > 0 ? await pdf.embedJpg(await encode(canvas, "image/jpeg", quality / 100))
            : await pdf.embedPng(await encode(canvas, "image/png"));
          write.rasterSheet(pdf, pdf.getPage(index), picture, page.view, o.region || null, texts, font);
        }
      };
      if (o.replace) await raster(state.doc);
      else await ctx.withPdf(bytes, raster);
      check(job);
      write.dropUnused(pdf);
      const out = await write.savePdf(pdf);
      const line = o.region ? `The area on sheet ${pages[0] + 1} is a picture now (${dpi} dpi).`
        : `${pages.length === 1 ? `Sheet ${pages[0] + 1} is a picture` : `${pages.length} sheets are pictures`} now (${dpi} dpi).`;
      if (o.replace) await replace(out, "rasterize");
      else made.rasterize = out;
      return { line };
    },
    /** Writes the rasterized copy to the registered address. */
    async write(url) {
      if (!made.rasterize) throw new Error("Nothing is rasterized yet.");
      await put(url, made.rasterize);
      return { size: made.rasterize.length };
    },
    pickRegion,
    cancel: cancel("rasterize"),
  };

  // ---- reduce size --------------------------------------------------------------------------

  /** A picture of `pdf` drawn again at its new size, as JPEG bytes. */
  async function redrawPicture(pdf, picture, quality) {
    return ctx.withPdf(await write.pictureAlone(pdf, picture.ref, picture.width, picture.height), async (doc) =>
      encode(await draw(await doc.getPage(1), picture.to[0] / picture.width), "image/jpeg", quality / 100));
  }

  const optimize = {
    /** Makes the smaller file the options ask for and answers { size, pictures } (pictures made
     *  smaller); optimize.write writes it. */
    async run(options) {
      const job = begin("optimize");
      made.optimize = null;
      const pdf = await write.loadPdf(await asSaved());
      check(job);
      if (options.thumbnails) write.dropThumbnails(pdf);
      if (options.privateData) write.dropPrivateData(pdf);
      if (options.embedded) write.dropAttachments(pdf);
      // Markups drawn into the sheets are markups no more: their kept copy goes with them.
      if (options.flatten && write.flattenAnnotations(pdf)) write.dropAttachments(pdf, (name) => name !== write.MARKUPS_FILE);
      let pictures = 0;
      if (Number(options.dpi) > 0) {
        const fine = write.finePictures(pdf, Number(options.dpi));
        for (const [i, picture] of fine.entries()) {
          check(job);
          progress(i, fine.length, "", `Picture ${i + 1} of ${fine.length}`);
          if (await write.replacePicture(pdf, picture.ref, await redrawPicture(pdf, picture, Number(options.quality) || 75))) pictures++;
        }
      }
      if (options.dedupe) {
        write.mergeCopies(pdf);
        write.dropUnused(pdf);
      }
      write.compressStreams(pdf);
      check(job);
      const bytes = await write.savePdf(pdf);
      made.optimize = bytes;
      return { size: bytes.length, pictures };
    },
    /** Writes the smaller file to `url`, or over the document when null. */
    async write(url) {
      if (!made.optimize) throw new Error("Check the size first.");
      await put(url || state.url, made.optimize);
      return { size: made.optimize.length };
    },
    cancel: cancel("optimize"),
  };

  // ---- PDF/A --------------------------------------------------------------------------------

  const pdfa = {
    /** Makes the PDF/A copy and answers the check ({ ok, level, notes, problems, attachments });
     *  pdfa.write writes it. */
    async run(options) {
      const job = begin("pdfa");
      made.pdfa = null;
      progress(0, 2, "", "Reading the document…");
      let pdf;
      try {
        pdf = await write.loadPdf(await asSaved());
      } catch (error) {
        return { ok: false, level: "2b", notes: [], problems: [String(error.message || error)], attachments: 0 };
      }
      check(job);
      progress(1, 2, "", "Making the PDF/A copy…");
      const report = await toPdfA(pdf, { keepAttachments: !!(options && options.keepAttachments), asset });
      check(job);
      if (report.ok) made.pdfa = await write.savePdf(pdf);
      return report;
    },
    async write(url) {
      if (!made.pdfa) throw new Error("There is no PDF/A copy to write.");
      await put(url, made.pdfa);
      return { size: made.pdfa.length };
    },
    cancel: cancel("pdfa"),
  };

  // ---- split, combine, sheet pictures ---------------------------------------------------------

  const split = {
    /** The files a split makes: [{ name, sheets }]. */
    async plan(o) {
      if (!state.doc) throw new Error("No document is open.");
      const bookmarks = o.mode === "bookmarks" ? await outlineOf(state.doc, 1) : [];
      const files = plans.splitPlan(o, state.pageCount, labels(), bookmarks);
      splitFiles = new Map(files.map((f) => [f.name, f.pages]));
      return files.map(({ name, sheets }) => ({ name, sheets }));
    },
    /** Writes the last plan's files ([{ name, url }]); answers { files } or { cancelled }. */
    async run(files) {
      const job = begin("split");
      const source = await write.loadPdf(await asSaved());
      const marks = await outlineOf(state.doc);
      let written = 0;
      for (const file of files) {
        if (job.stopped) return { cancelled: true, files: written };
        const pages = splitFiles.get(file.name);
        if (!pages) throw new Error(`“${file.name}” isn't one of the split's files.`);
        progress(written, files.length, file.name);
        await put(file.url, await write.extractSheets(source, pages, labels(), plans.bookmarksWithin(marks, pages)), "?file");
        written++;
      }
      return { files: written };
    },
    cancel: cancel("split"),
  };

  const combine = {
    /** Combines the files at `sources` into options.target, with their sheets' labels (or
     *  numbered through), their bookmarks, and, when asked, a bookmark per file with its sheets
     *  under it; answers { pages } or { cancelled }. */
    async run(sources, options) {
      const job = begin("combine");
      const out = await ctx.PDFDocument.create();
      const sheetLabels = [], outline = [];
      for (const [i, url] of sources.entries()) {
        if (job.stopped) return { cancelled: true };
        progress(i, sources.length, "", `File ${i + 1} of ${sources.length}`);
        const bytes = await read(url);
        const source = await write.loadPdf(bytes, `File ${i + 1}`);
        if (options.flatten) write.flattenAnnotations(source);
        const at = await write.appendSheets(out, source);
        await ctx.withPdf(bytes, async (doc) => {
          const own = await doc.getPageLabels().catch(() => null);
          const shift = (items) => items.map((b) => ({ ...b, page: b.page < 0 ? -1 : b.page + at, items: shift(b.items) }));
          const marks = shift(await outlineOf(doc));
          for (let k = 0; k < doc.numPages; k++) sheetLabels[at + k] = options.labelsFromFiles && own ? own[k] || null : null;
          if (!options.bookmarks) { outline.push(...marks); return; }
          const sheets = Array.from({ length: doc.numPages }, (_, k) => ({ title: (own && own[k]) || `Sheet ${k + 1}`, page: at + k, items: [] }));
          outline.push({ title: source.getTitle() || `File ${i + 1}`, page: at, items: [...sheets, ...marks] });
        });
      }
      if (job.stopped) return { cancelled: true };
      progress(sources.length, sources.length, "", "Writing the combined file…");
      writeLabels(out, Array.from({ length: out.getPageCount() }, (_, i) => sheetLabels[i] || null));
      write.writeOutline(out, outline);
      write.gatherFieldsAndLayers(out);
      await put(options.target, await write.savePdf(out));
      return { pages: out.getPageCount() };
    },
    cancel: cancel("combine"),
  };

  const sheetImages = {
    /** The pictures' names: [{ page, name }]. */
    plan(o) {
      const pages = (o.pages || []).filter((p) => p >= 0 && p < state.pageCount);
      return plans.imageNames(pages, state.name, labels(), o.format);
    },
    /** Draws each item's sheet ({ page, name, url }) and writes it; answers { images } or
     *  { cancelled }. */
    async run(o) {
      const job = begin("sheetImages");
      const items = o.items || [];
      const type = o.format === "png" ? "image/png" : "image/jpeg";
      const pictures = async (doc) => {
        for (const [i, item] of items.entries()) {
          if (job.stopped) return { cancelled: true, images: i };
          progress(i, items.length, item.name);
          const canvas = await draw(await doc.getPage(item.page + 1), (Number(o.dpi) || 150) / 72, { annotations: !!o.markups });
          await put(item.url, await encode(canvas, type, 0.92), "?file", type);
        }
        return { images: items.length };
      };
      return o.markups ? ctx.withPdf(await asSaved(), pictures) : pictures(state.doc);
    },
    cancel: cancel("sheetImages"),
  };

  /** Compact: the document written again whole, its appended saves and unused objects gone;
   *  the program hears "saved" with compacted. */
  async function compact() {
    const pdf = await write.loadPdf(await asSaved());
    write.dropUnused(pdf);
    await put(state.url, await write.savePdf(pdf));
    model.dirty = false;
    Object.assign(saving.compaction, { updates: 0, overhead: 0 });
    post({ type: "saved", dirty: false, compacted: true, written: true });
  }

  return { split, combine, headers, optimize, pdfa, rasterize, sheetImages, compact };
}
