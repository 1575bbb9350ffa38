// The document's sheets: their thumbnails for the strip and the sheets list, and every change of
// them the sheet commands and sheet tools make (delete, move, turn, insert from a PDF, paste,
// blank sheets, pictures, a sheet like another, crop, resize, labels), each written with pdf-lib
// (sheetops.js) and taken by the page through ctx.replaceDocument, which tells the program
// ("pages"); Extract and Copy Sheets write their own PDF; stamps put on many sheets at once; the
// crop box drawn on the sheet ("cropDrawn"); the sizes the tools' dialogs offer.

import * as ops from "./sheetops.js";
import { ThumbnailQueue, thumbnailScale } from "./thumbnails.js";
import { writePdf } from "./save.js";
import { mapGeometry } from "./geometry.js";

/** A sheet whose small drawing takes longer than this (ms) is slow to draw: most of the time
 *  goes on reading its content, whatever the size it is drawn at. */
const SLOW_MS = 2000;

/** The bytes at a URL the program serves (a PDF, a picture). */
async function fetchBytes(url) {
  const answer = await fetch(url);
  if (!answer.ok) throw new Error((await answer.text()) || `A file couldn't be read (HTTP ${answer.status}).`);
  return new Uint8Array(await answer.arrayBuffer());
}

/** Writes a PDF where the program said (an export target on the document scheme). */
async function putPdf(url, bytes) {
  const answer = await fetch(url + "?export", { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
  if (!answer.ok) throw new Error((await answer.text()) || `The PDF couldn't be written (HTTP ${answer.status}).`);
}

/** A canvas made smaller to `pixels` in halving steps, so fine lines stay. */
function shrink(canvas, [w, h]) {
  let from = canvas;
  while (from.width !== w || from.height !== h) {
    const to = document.createElement("canvas");
    to.width = Math.max(w, Math.ceil(from.width / 2));
    to.height = Math.max(h, Math.ceil(from.height / 2));
    const g = to.getContext("2d");
    g.imageSmoothingQuality = "high";
    g.drawImage(from, 0, 0, to.width, to.height);
    from = to;
  }
  return from;
}

export function api(ctx) {
  const { model, post, state, events } = ctx;
  const queue = new ThumbnailQueue();
  let known = null;       // the document the frames and the slow sheets belong to
  let frames = [];        // each sheet's shown part: { box, rotation }
  let slow = new Set();
  let drawing = false;
  let stripSize = null;   // the strip's last size, for sheets whose picture changed in place
  let work = Promise.resolve();

  // A new document (opened, or after a change of its sheets): its sheets are read again. The
  // sheets still waiting for a thumbnail stay asked for: each is drawn from the document shown
  // when its turn comes, and the program may ask before the document is first drawn.
  function follow() {
    if (state.doc === known) return;
    known = state.doc;
    slow = new Set();
    frames = [];
    if (known) readFrames(known);
    drawThumbnails();
  }
  events.on("shown", follow);

  async function readFrames(doc) {
    for (let i = 0; i < doc.numPages && doc === known; i++) {
      const page = await doc.getPage(i + 1).catch(() => null);
      if (page && doc === known) frames[i] = { box: page.view, rotation: page.rotate };
    }
  }

  // ---- thumbnails ----------------------------------------------------------------------------

  async function drawThumbnails() {
    if (drawing) return;
    drawing = true;
    try {
      while (state.doc) {
        const next = queue.take();
        if (!next) break;
        await drawThumbnail(next.index, next.size);
      }
    } finally {
      drawing = false;
    }
  }

  async function drawThumbnail(index, size) {
    const doc = state.doc;
    if (!doc || index >= doc.numPages) return;
    const started = performance.now();
    try {
      const page = await doc.getPage(index + 1);
      const { scale, pixels } = thumbnailScale(ops.seenSize(page.view, page.rotate), size);
      const viewport = page.getViewport({ scale });
      const canvas = document.createElement("canvas");
      canvas.width = Math.ceil(viewport.width);
      canvas.height = Math.ceil(viewport.height);
      // As the sheet is drawn: the annotations of markups (which the overlay draws) left out.
      await page.render({ canvasContext: canvas.getContext("2d"), viewport, annotationMode: ctx.pdfjs.AnnotationMode.ENABLE_STORAGE }).promise;
      if (doc !== state.doc) return;
      post({ type: "thumbnail", index, image: shrink(canvas, pixels).toDataURL("image/png") });
    } catch (error) {
      if (doc === state.doc) post({ type: "log", text: `thumbnail ${index + 1}: ${(error && error.message) || error}` });
      return;
    }
    if (performance.now() - started > SLOW_MS && !slow.has(index)) {
      slow.add(index);
      post({ type: "slowSheet", page: index });
    }
  }

  // ---- changes of the sheets ----------------------------------------------------------------

  /** Runs page work one at a time, in the order asked. */
  function serial(fn) {
    const run = work.then(() => {
      if (!state.doc) throw new Error("No document is open.");
      return fn();
    });
    work = run.catch(() => {});
    return run;
  }

  /** Draws again the strip's thumbnails of sheets whose picture another area changed in place
   *  (redaction). */
  ctx.sheetsRedrawn = (indexes) => {
    if (!stripSize) return;
    queue.ask(indexes, stripSize);
    drawThumbnails();
  };

  // A change that keeps every sheet in its place may have changed what they show (turned,
  // cropped, headers, rasterized, or the undo or redo of one): the program keeps the strip's
  // pictures of sheets that stay, so they are drawn again here; a sheet command of this module
  // names the sheets it changed itself.
  let naming = false;
  events.on("pages", ({ order }) => {
    if (naming || !stripSize || order.length !== state.pageCount || order.some((from, i) => from !== i)) return;
    queue.ask(order, stripSize);
    drawThumbnails();
  });

  /**
   * One change of the sheets: `write(pdf, labels)` answers, from the document as pdf-lib loaded
   * it without Save's annotations (ctx.editable), the new document ({ bytes, order }) and what
   * else comes of it: `current` (the sheet to show), `changed` (sheets drawn anew in place),
   * `moved` (sheet → the matrix its content took), `fields` (per new sheet, fields the model's
   * sheet takes, as a pasted sheet's title). The sheets keep their own fields.
   */
  function change(reason, write) {
    return serial(async () => {
      const result = await write(await ops.loaded(ctx.editable()), model.pages.map((p) => p.label));
      naming = !!result.changed;
      try {
        await ctx.replaceDocument(result.bytes, result.order, reason, {
          current: result.current ?? null, fields: result.fields || [],
          adjust: result.moved ? () => moveMarkups(result.moved) : null,
        });
      } finally {
        naming = false;
      }
      if (result.changed && stripSize) {
        queue.ask(result.changed, stripSize);
        drawThumbnails();
      }
    });
  }

  /** The markups of resized sheets go where their content went, their lines and text scaled
   *  with it. */
  function moveMarkups(moved) {
    const list = model.markups.filter((m) => moved.has(m.page));
    if (list.length === 0) return;
    model.change("resize", () => {   // inside the sheets' own step (Model.reorderPages)
      for (const m of list) {
        const [s, , , , e, f] = moved.get(m.page);
        const style = { ...m.style };
        for (const key of ["width", "fontSize"]) if (typeof style[key] === "number") style[key] *= s;
        model.put({ ...m, style, geometry: mapGeometry(m.geometry, ([x, y]) => [s * x + e, s * y + f]) });
      }
    });
  }

  const count = () => state.pageCount;
  const seenOf = (page) => ops.seenSize(ops.boxesOf(page).shown, page.getRotation().angle);

  /** The page labels a PDF has, each as it travels (ownLabel). */
  async function labelsOf(bytes) {
    const doc = await ctx.pdfjs.getDocument({ data: bytes.slice(), ...ctx.pdfOptions }).promise;
    try {
      return ((await doc.getPageLabels()) || []).map(ops.ownLabel);
    } finally {
      doc.destroy();
    }
  }

  /** The document's sheets as a PDF with their markups (Save's writing), some sheets only. */
  async function sheetsPdf(sheets) {
    const whole = await writePdf(ctx.PDFDocument, await state.doc.getData(), model);
    return ops.sheetsOnly(await ops.load(whole), model.pages.map((p) => p.label), sheets, new Set(model.markups.map((m) => m.id)));
  }

  // ---- stamps on many sheets --------------------------------------------------------------

  const measurer = document.createElement("canvas").getContext("2d");
  const measure = (text, size, bold) => {
    measurer.font = `${bold ? "bold " : ""}${size}px Helvetica, Arial, sans-serif`;
    return measurer.measureText(text).width;
  };

  /** A stamp of the library (a tool entry's preset) made for a sheet, at the origin, as the stamp
   *  tool makes it (stamps.js). */
  async function stampFor(preset, page) {
    const stamps = await import("./stamps.js");
    if (!stamps.stampLines) throw new Error("Stamps aren't available on this page.");
    const look = ctx.toolStyles.get("stamp") || {};
    const opacity = look.opacity ?? 1;
    if (preset.stamp) {
      const colour = preset.stamp.colour || look.stroke || "#D32F2F";
      const values = stamps.fieldValues(new Date(), {
        author: model.author, file: state.name, sheet: model.pages[page].label || String(page + 1), page: page + 1,
      });
      const stamp = { ...preset.stamp, values };
      const lines = stamps.stampLines(stamp), size = look.fontSize || stamps.TITLE_SIZE;
      const [w, h] = stamps.stampBox(lines, size, measure);
      return model.make("stamp", page, { rect: [0, 0, w, h] }, { stroke: colour, color: colour, width: 2, opacity, fontSize: size },
        { subject: stamp.title, contents: lines.join("\n"), stamp });
    }
    const w = stamps.PICTURE_WIDTH, aspect = Number(preset.aspect) || 1;
    return model.make("stamp", page, { rect: [0, 0, w, w / aspect] }, { opacity },
      { subject: preset.signature ? "Signature" : "Stamp", picture: preset.picture, ...(preset.pdf ? { pdf: preset.pdf } : {}) });
  }

  /** A copy of a placed stamp for another sheet. */
  function copyFor(markup, page) {
    const { id, page: from, created, modified, author, group, type, style, geometry, ...rest } = JSON.parse(JSON.stringify(markup));
    return model.make(type, page, geometry, style, rest);
  }

  // ---- the crop box drawn on the sheet ------------------------------------------------------

  let cropBack = "select", cropFrom = null, band = null;
  const setTool = (name) => window.allelin.setTool(name);

  function showBand(a, b) {
    if (!band) {
      band = document.createElement("div");
      band.style.cssText = "position:fixed;border:1px dashed #1a73e8;background:rgba(26,115,232,0.08);pointer-events:none";
      document.body.append(band);
    }
    const sheet = ctx.canvas.getBoundingClientRect();
    const [ax, ay] = ctx.toView(a), [bx, by] = ctx.toView(b);
    Object.assign(band.style, {
      left: sheet.left + Math.min(ax, bx) + "px", top: sheet.top + Math.min(ay, by) + "px",
      width: Math.abs(bx - ax) + "px", height: Math.abs(by - ay) + "px",
    });
  }

  function hideBand() {
    if (band) band.remove();
    band = null;
  }

  // The crop tool: a box dragged on the sheet goes to the program, which asks how to crop with it.
  ctx.toolHandlers.set("crop", {
    down(pt) { cropFrom = pt; },
    move(pt) { if (cropFrom) showBand(cropFrom, pt); },
    up(pt) {
      const from = cropFrom;
      cropFrom = null;
      hideBand();
      if (!from || Math.abs(pt[0] - from[0]) < 4 || Math.abs(pt[1] - from[1]) < 4) return;
      post({ type: "cropDrawn", page: state.pageIndex, rect: { x0: from[0], y0: from[1], x1: pt[0], y1: pt[1] } });
      setTool(cropBack);
    },
    cancel() { cropFrom = null; hideBand(); },
  });

  return {
    /** Asks for sheets' thumbnails at a size (see thumbnails.js); each comes as "thumbnail". */
    requestThumbnails(indexes, width, options) {
      const size = { ...(options || {}), width: Number(width) || 0 };
      if (size.height > 0) stripSize = size;
      queue.ask([].concat(indexes ?? []), size);
      drawThumbnails();
    },
    /** The sheets in view come first. */
    prioritizeThumbnails: (indexes) => queue.prioritize([].concat(indexes ?? [])),
    /** The strip shows names only: no thumbnail is drawn any more. */
    stopPreviewRefresh: () => { stripSize = null; queue.clear(); },

    /** The papers the sheet tools offer: [{ key, title, width, height }] in points. */
    paperSizes: () => ops.PAPERS.map((p) => ({ ...p })),
    /** Each sheet's shown size, turned as shown: [{ width, height }] (null while not yet read). */
    pageFrames() {
      follow();
      return Array.from({ length: count() }, (_, i) => {
        const f = frames[i];
        if (!f) return null;
        const [width, height] = ops.seenSize(f.box, f.rotation);
        return { width, height };
      });
    },

    deletePages: (indexes) => change("delete", async (pdf, labels) => {
      const gone = ops.sheetsOf(indexes, count()), was = state.pageIndex;
      if (gone.length >= count()) throw new Error("A document needs at least one sheet.");
      const result = await ops.deleteSheets(pdf, labels, gone);
      const at = result.order.indexOf(was);
      return { ...result, current: at >= 0 ? at : Math.min(gone[0], result.order.length - 1) };
    }),
    movePages: (indexes, to) => change("move", (pdf, labels) => ops.moveSheets(pdf, labels, ops.sheetsOf(indexes, count()), to)),
    rotatePages: (indexes, degrees) => change("rotate", async (pdf, labels) => {
      const sheets = ops.sheetsOf(indexes, count());
      return { ...(await ops.rotateSheets(pdf, labels, sheets, degrees)), changed: sheets };
    }),

    /** Inserts every sheet of the PDF at `source` at a place; a paste brings the copied sheets'
     *  labels and titles along (opts). */
    insertPages: (source, at, opts = {}) => change("insert", async (pdf, labels) => {
      const place = ops.placeOf(at, count());
      const data = await fetchBytes(source);
      const own = Array.isArray(opts && opts.labels) ? opts.labels : await labelsOf(data);
      const result = await ops.insertSheets(pdf, labels, place, ops.copiedFrom(await ops.load(data), own));
      const titles = (opts && opts.titles) || [];
      const fields = result.order.map((from, i) => (from < 0 && titles[i - place] ? { title: titles[i - place] } : null));
      return { ...result, current: place, fields };
    }),
    /** Blank sheets: { at, count, size ("same": the open sheet's, or a paper), portrait, paper
     *  (the ruling) }. */
    insertBlankPage: (o = {}) => change("insert", async (pdf, labels) => {
      const at = ops.placeOf(o.at, count()), here = state.pageIndex;
      const many = Math.min(50, Math.max(1, Math.trunc(Number(o.count)) || 1));
      const result = await ops.insertSheets(pdf, labels, at, (pdf, pages) => {
        const size = o.size && o.size !== "same" ? ops.paperSize({ paper: o.size }, !!o.portrait) : seenOf(pages[here]);
        return Array.from({ length: many }, () => ({ page: ops.blankPage(pdf, size, o.paper) }));
      });
      return { ...result, current: at };
    }),
    /** A blank sheet like the one it follows ({ after }). */
    insertSheetLike: (o = {}) => change("insert", async (pdf, labels) => {
      const after = ops.sheetOf(o.after, count());
      const result = await ops.insertSheets(pdf, labels, after + 1, (pdf, pages) => [{ page: ops.likePage(pdf, pages[after]) }]);
      return { ...result, current: after + 1 };
    }),
    /** A sheet per picture ([{ url, name, dpi }]), named after it: { fit ("picture", "current" or
     *  a paper), orientation, dpi (for a picture that gives none), after (a sheet) or end }. */
    insertImagePages: (images, o = {}) => change("insert", async (pdf, labels) => {
      const here = o.after != null ? ops.sheetOf(o.after, count()) : state.pageIndex;
      const at = o.end || o.after == null ? count() : here + 1;
      const pictures = await Promise.all([].concat(images ?? []).map(async (item) => ({
        data: await fetchBytes(item.url), name: item.name || "", dpi: Number(item.dpi) || Number(o.dpi) || 150,
      })));
      if (pictures.length === 0) throw new Error("No pictures were given.");
      const result = await ops.insertSheets(pdf, labels, at, async (pdf, pages) => {
        const out = [];
        for (const p of pictures) {
          const sheet = (pw, ph) => {
            if (o.fit === "current") return seenOf(pages[here]);
            if (!o.fit || o.fit === "picture") return null;
            return ops.paperSize({ paper: o.fit }, o.orientation === "portrait" ? true : o.orientation === "landscape" ? false : ph >= pw);
          };
          out.push({ page: await ops.picturePage(pdf, p.data, p.dpi, sheet), label: p.name });
        }
        return out;
      });
      return { ...result, current: at };
    }),

    /** How far a drawn box ({ x0, y0, x1, y1 } in PDF space) sits inside the sheet's shown part,
     *  as seen: { top, bottom, left, right } in points. */
    async cropMargins(page, rect) {
      const p = await state.doc.getPage(ops.sheetOf(page, count()) + 1);
      return ops.marginsOf(p.view, rect || {}, p.rotate);
    },
    /** Crops sheets: { how: "margins" | "size" | "reset", … } (see sheetops.cropBox). */
    cropPages: (pages, spec = {}) => change("crop", async (pdf, labels) => {
      const sheets = ops.sheetsOf(pages, count());
      return { ...(await ops.cropSheets(pdf, labels, sheets, spec)), changed: sheets };
    }),
    /** Puts sheets on a paper: { paper, width, height, orientation, keep, topLeft }. */
    resizePages: (pages, spec = {}) => change("resize", async (pdf, labels) => {
      const sheets = ops.sheetsOf(pages, count());
      return { ...(await ops.resizeSheets(pdf, labels, sheets, spec)), changed: sheets };
    }),
    /** Starts drawing a crop box, or stops it when it is under way; then `back` is the tool. */
    drawCropBox(back) {
      if (ctx.tool && ctx.tool.name === "crop") { setTool(cropBack); return; }
      cropBack = back && back !== "crop" ? String(back) : "select";
      setTool("crop");
    },

    /** Writes some sheets (with their markups) as a PDF of their own to the document's export
     *  target. */
    extractPages: (indexes) => serial(async () => {
      const sheets = ops.sheetsOf(indexes, count());
      await putPdf(state.url, await sheetsPdf(sheets));
      return { pages: sheets.length };
    }),
    /** Copy Sheets: the sheets as a PDF written to `opts.url`; answers how many, with their labels
     *  and titles, for the paste. */
    copyPages: (indexes, opts = {}) => serial(async () => {
      const sheets = ops.sheetsOf(indexes, count());
      await putPdf(opts.url, await sheetsPdf(sheets));
      return {
        pages: sheets.length,
        labels: sheets.map((i) => ops.ownLabel(model.pages[i].label, i)),
        titles: sheets.map((i) => model.pages[i].title || null),
      };
    }),

    /** Puts a stamp on many sheets, as one step: the selected stamp ({ id }; its own sheet left
     *  out) or one of the library ({ markup: entry }), at { pages, position, margin }. */
    stampToSheets: (source = {}, options = {}) => serial(async () => {
      const original = source.id ? model.get(source.id) : null;
      if (source.id && !original) throw new Error("The stamp is no longer there.");
      const preset = source.markup && source.markup.preset;
      if (!original && !preset) throw new Error("No stamp was chosen.");
      const made = [];
      // The selected stamp's size as seen on its own sheet, which each copy keeps as seen on its.
      const from = original ? ops.turn((await state.doc.getPage(original.page + 1)).rotate) % 180 : 0;
      for (const i of ops.sheetsOf(options.pages, count())) {
        if (original && i === original.page) continue;
        const page = await state.doc.getPage(i + 1);
        const m = original ? copyFor(original, i) : await stampFor(preset, i);
        if (!(original && options.position === "same")) {
          const [x0, y0, x1, y1] = m.geometry.rect;
          const size = from ? [y1 - y0, x1 - x0] : [x1 - x0, y1 - y0];
          m.geometry = { rect: ops.stampRect(page.view, page.rotate, size, options.position, Number(options.margin) || 0) };
        }
        made.push(m);
      }
      if (made.length) model.change("stamp", () => made.forEach((m) => model.put(m, false)));
      return { added: made.length };
    }),

    /** Shows the sheet's top left corner. */
    sheetCorner: () => ctx.view.scrollTo(0, 0),
  };
}
