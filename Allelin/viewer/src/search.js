// The findings' search: the field's text looked for in the open document's sheets (their text,
// with the recognized words of OCR where the OCR area gives them through ctx.ocrWords) and
// markups, or across the files of a set (each file's text index built once, handed to the program
// to keep, and taken back from it); the hits highlighted on the sheet and gone to; and visual
// search: a symbol boxed on a sheet looked for on the rendered sheets, its likenesses counted or
// marked for redaction. The program hears "searchResults" (one file's hits), "searchProgress"
// (a set search's file by file), "searchIndex" (a file's text index), "visualSearchPicked" and
// "visualSearchProgress".

import { bounds } from "./geometry.js";
import { findHits, markupFields, matcher, makeIndex, readIndex, runFromItem } from "./hits.js";
import { crop, findAll, ink, variants } from "./visual.js";
import { TITLES } from "./tools.js";

const SVG = "http://www.w3.org/2000/svg";
/** How wide a symbol is looked at, in pixels: the sheets are rendered to give it this. */
const SYMBOL_PIXELS = 32;
const MAX_PIXELS = 1 << 24;

/** How far along a run its first i characters reach, measured in its font's family (the generic
 *  ones through the faces of the PDF's standard fonts, or faces sized like them). */
const meter = document.createElement("canvas").getContext("2d");
const FACES = { "sans-serif": "Helvetica, Arial, sans-serif", serif: "'Times New Roman', Times, serif",
  monospace: "'Courier New', Courier, monospace" };
function measured(run, i) {
  meter.font = `100px ${FACES[run.f || "sans-serif"] || run.f + ", sans-serif"}`;
  const whole = meter.measureText(run.s).width;
  return whole > 0 ? meter.measureText(run.s.slice(0, i)).width / whole : i / run.s.length;
}

const message = (error) => String((error && error.message) || error);
const r2 = (n) => Math.round(n * 100) / 100;

/** A markup as the search reads it: its words, and its bounds to highlight. */
const noteOf = (m, sheet) => ({ id: m.id, page: m.page, sheet, author: m.author, subject: m.subject,
  fields: markupFields(m), rects: [bounds(m)].filter(Boolean) });

/** The sheets of a pdf.js document as the search reads them: each one's text runs, and its
 *  annotations' comments (for a file that is not open, whose markups the model doesn't hold). */
async function readSheets(pdfjs, doc, labels, notes) {
  const sheets = [];
  for (let i = 0; i < doc.numPages; i++) {
    const page = await doc.getPage(i + 1);
    const text = await page.getTextContent();
    const sheet = (labels && labels[i]) || "";
    const annots = notes ? await page.getAnnotations() : [];
    sheets.push({
      page: i, sheet, viewport: page.getViewport({ scale: 1 }),
      runs: text.items.filter((item) => item.str).map((item) => runFromItem(item, text.styles)),
      notes: annots.filter((a) => a.contentsObj && a.contentsObj.str && a.rect && a.annotationType !== pdfjs.AnnotationType.POPUP)
        .map((a) => ({ page: i, sheet, author: (a.titleObj && a.titleObj.str) || "", fields: [a.contentsObj.str], rects: [a.rect] })),
    });
  }
  return sheets;
}

/** OCR words ({ text, x, y, w, h } in points from the sheet's top left) as runs in PDF space,
 *  the baseline a fifth of the box up from its foot (as the OCR text layer lays it), so that a
 *  hit's box covers the whole word. */
function ocrRuns(words, viewport) {
  return (words || []).filter((w) => w && w.text).map((w) => {
    const [x0, y0] = viewport.convertToPdfPoint(w.x, w.y + 0.8 * w.h);
    const [x1, y1] = viewport.convertToPdfPoint(w.x + w.w, w.y + 0.8 * w.h);
    return { s: String(w.text), x: x0, y: y0, w: Math.hypot(x1 - x0, y1 - y0), h: w.h, a: Math.atan2(y1 - y0, x1 - x0) };
  });
}

export function api(ctx) {
  const { state, model, post, pdfjs, paper, canvas, view, pdfOptions } = ctx;
  /** The open document's hits highlighted, and the one last gone to. */
  let shown = [], current = null;
  /** Each kind of search counts its runs, so a newer (or a cancel) outdates an older. */
  let textRun = 0, setRun = 0, visualRun = 0;
  /** The open document's sheets' text, read once a document. */
  let openText = null;
  /** The set files' text indexes the page holds: key → { stamp, index }. */
  const indexes = new Map();
  /** The symbol the last visual search looked for: { page, rect }. */
  let source = null;
  /** While a pick waits for its box: the cover the box is dragged on, and what ends the pick
   *  (with the box, or null when it was given up). */
  let pickCover = null, endPick = null;

  const layer = document.createElementNS(SVG, "svg");
  layer.style.cssText = "position:absolute;pointer-events:none;z-index:5";
  paper.append(layer);

  /** Lays an element of ours over the shown sheet. */
  const cover = (el) => Object.assign(el.style, {
    left: canvas.offsetLeft + "px", top: canvas.offsetTop + "px", width: canvas.style.width, height: canvas.style.height,
  });

  /** The boxes [x0, y0, x1, y1] a hit covers on its sheet. */
  function boxes(hit) {
    if (hit.kind === "visual" && Array.isArray(hit.rect)) {
      const [x, y, w, h] = hit.rect;
      return [[x, y, x + w, y + h]];
    }
    const markup = hit.kind === "markup" && hit.id ? model.get(hit.id) : null;
    return markup ? [bounds(markup)].filter(Boolean) : hit.rects || [];
  }

  /** Draws the highlights of the shown sheet's hits, the one gone to the strongest. */
  function draw() {
    if (!state.viewport) return;
    cover(layer);
    const rects = [];
    const add = (hit, strong) => {
      for (const [x0, y0, x1, y1] of boxes(hit)) {
        const [ax, ay] = ctx.toView([x0, y0]), [bx, by] = ctx.toView([x1, y1]);
        const r = document.createElementNS(SVG, "rect");
        for (const [k, v] of Object.entries({ x: Math.min(ax, bx) - 1, y: Math.min(ay, by) - 1,
          width: Math.abs(bx - ax) + 2, height: Math.abs(by - ay) + 2,
          fill: strong ? "rgba(255,136,0,0.45)" : "rgba(255,214,0,0.35)", stroke: strong ? "#e06000" : "none", "stroke-width": 1.5 }))
          r.setAttribute(k, v);
        rects.push(r);
      }
    };
    for (const hit of shown) if (hit.page === state.pageIndex) add(hit, false);
    if (current && current.page === state.pageIndex) add(current, true);
    layer.replaceChildren(...rects);
  }

  function highlight(hits) {
    shown = hits;
    current = null;
    draw();
  }

  /** Scrolls the view so the hit's boxes stand in its middle. */
  function reveal(hit) {
    const list = boxes(hit);
    if (!list.length || !state.viewport) return;
    const pts = list.flatMap(([x0, y0, x1, y1]) => [ctx.toView([x0, y0]), ctx.toView([x1, y1])]);
    const cx = (Math.min(...pts.map((p) => p[0])) + Math.max(...pts.map((p) => p[0]))) / 2;
    const cy = (Math.min(...pts.map((p) => p[1])) + Math.max(...pts.map((p) => p[1]))) / 2;
    const sheet = canvas.getBoundingClientRect(), box = view.getBoundingClientRect();
    view.scrollLeft += sheet.left + cx - (box.left + view.clientWidth / 2);
    view.scrollTop += sheet.top + cy - (box.top + view.clientHeight / 2);
  }

  /** Goes to a hit of the open document: its sheet shown, its place in the middle of the view,
   *  highlighted as the one gone to; a markup's hit selects the markup. */
  async function goToHit(hit) {
    if (!hit || !state.doc) return;
    current = hit;
    if (hit.kind === "markup" && hit.id && model.get(hit.id)) model.select([hit.id]);
    if (hit.page !== state.pageIndex) await ctx.goTo(hit.page);
    draw();
    reveal(hit);
  }

  /** The open document's sheets: their text read once, the OCR words and the markups as now. */
  async function openSheets() {
    const doc = state.doc;
    if (!doc) return [];
    if (!openText || openText.doc !== doc) openText = { doc, sheets: readSheets(pdfjs, doc, null, false) };
    const sheets = await openText.sheets;
    const ocr = typeof ctx.ocrWords === "function" ? ctx.ocrWords : () => null;
    return sheets.map((s) => {
      const sheet = (model.pages[s.page] && model.pages[s.page].label) || "";
      return { page: s.page, sheet, runs: s.runs.concat(ocrRuns(ocr(s.page), s.viewport)),
        notes: model.onPage(s.page).map((m) => noteOf(m, sheet)) };
    });
  }

  /** A set file's sheets from the index held or handed over, or read from the file, its index
   *  then told to the program to keep. */
  async function fileSheets(file) {
    const held = indexes.get(file.key);
    if (held && held.stamp === file.stamp) return readIndex(held.index);
    if (file.index) {
      try {
        const sheets = readIndex(file.index);
        indexes.set(file.key, { stamp: file.stamp, index: file.index });
        return sheets;
      } catch { /* an index this page can't read is made again */ }
    }
    const answer = await fetch(file.url);
    if (!answer.ok) throw new Error(`The file couldn't be read (HTTP ${answer.status}).`);
    const doc = await pdfjs.getDocument({
      data: new Uint8Array(await answer.arrayBuffer()), ...pdfOptions,
    }).promise;
    let index;
    try {
      index = makeIndex(await readSheets(pdfjs, doc, await doc.getPageLabels().catch(() => null), true));
    } finally {
      doc.destroy();
    }
    indexes.set(file.key, { stamp: file.stamp, index });
    post({ type: "searchIndex", key: file.key, stamp: file.stamp || "", index });
    return readIndex(index);
  }

  /** Renders a sheet at a scale (no annotations: the drawing alone) and reads its ink. */
  async function inkOf(index, scale) {
    const page = await state.doc.getPage(index + 1);
    const viewport = page.getViewport({ scale });
    const c = document.createElement("canvas");
    c.width = Math.ceil(viewport.width);
    c.height = Math.ceil(viewport.height);
    const g = c.getContext("2d", { willReadFrequently: true });
    await page.render({ canvasContext: g, viewport, annotationMode: pdfjs.AnnotationMode.DISABLE }).promise;
    return { img: ink(g.getImageData(0, 0, c.width, c.height).data, c.width, c.height), viewport };
  }

  /** Looks for the symbol in o.rect ([x, y, width, height] in PDF space) of sheet o.page on that
   *  sheet or every sheet; { hits: [{ kind, page, sheet, rect, score }], error }, null once
   *  outdated. */
  async function lookFor(o, run) {
    if (!state.doc) throw new Error("No document is open.");
    const page = Math.min(state.pageCount - 1, Math.max(0, Math.trunc(Number(o.page) || 0)));
    const rect = Array.from(o.rect || [], Number);
    if (rect.length !== 4 || !rect.every(Number.isFinite) || rect[2] <= 0 || rect[3] <= 0) throw new Error("No symbol was boxed.");
    source = { page, rect };
    const threshold = Number.isFinite(o.threshold) ? Math.min(0.95, Math.max(0.6, o.threshold)) : 0.8;
    const size = (await state.doc.getPage(page + 1)).getViewport({ scale: 1 });
    const scale = Math.min(4, SYMBOL_PIXELS / Math.max(rect[2], rect[3]), Math.sqrt(MAX_PIXELS / (size.width * size.height)));
    const picked = await inkOf(page, scale);
    const [ax, ay, bx, by] = picked.viewport.convertToViewportRectangle([rect[0], rect[1], rect[0] + rect[2], rect[1] + rect[3]]);
    const symbol = crop(picked.img, Math.min(ax, bx), Math.min(ay, by), Math.abs(bx - ax), Math.abs(by - ay));
    if (!symbol.data.some((v) => v > 0.1)) return { hits: [], error: "The box holds nothing to look for." };
    const shapes = variants(symbol, o);
    const sheets = o.allSheets ? Array.from({ length: state.pageCount }, (_, i) => i) : [page];
    const hits = [];
    for (const [done, index] of sheets.entries()) {
      if (run !== visualRun) return null;
      post({ type: "visualSearchProgress", done, total: sheets.length });
      const { img, viewport } = index === page ? picked : await inkOf(index, scale);
      for (const p of findAll(img, shapes, threshold)) {
        const [x0, y0] = viewport.convertToPdfPoint(p.x, p.y), [x1, y1] = viewport.convertToPdfPoint(p.x + p.w, p.y + p.h);
        hits.push({ kind: "visual", page: index, sheet: (model.pages[index] && model.pages[index].label) || "",
          rect: [r2(Math.min(x0, x1)), r2(Math.min(y0, y1)), r2(Math.abs(x1 - x0)), r2(Math.abs(y1 - y0))], score: r2(p.score) });
      }
    }
    if (run !== visualRun) return null;
    highlight(hits);
    return { hits, error: "" };
  }

  /** Waits for a box dragged over the shown sheet: { page, rect } in PDF space, or null when
   *  Escape (or a cancel) gives it up. */
  function dragBox() {
    return new Promise((resolve) => {
      const over = document.createElement("div");
      over.style.cssText = "position:absolute;z-index:6;cursor:crosshair;touch-action:none";
      const band = document.createElement("div");
      band.style.cssText = "position:absolute;border:1px dashed #e06000;background:rgba(255,136,0,0.15);display:none";
      over.append(band);
      cover(over);
      paper.append(over);
      pickCover = over;
      const at = (e) => {
        const box = over.getBoundingClientRect();
        return [e.clientX - box.left, e.clientY - box.top];
      };
      let start = null;
      const move = (e) => {
        const [x0, y0] = at(start), [x1, y1] = at(e);
        Object.assign(band.style, { display: "block", left: Math.min(x0, x1) + "px", top: Math.min(y0, y1) + "px",
          width: Math.abs(x1 - x0) + "px", height: Math.abs(y1 - y0) + "px" });
      };
      const up = (e) => {
        window.removeEventListener("pointermove", move, true);
        window.removeEventListener("pointerup", up, true);
        e.stopPropagation();
        const [x0, y0] = at(start), [x1, y1] = at(e);
        const from = ctx.toPdf(start), to = ctx.toPdf(e);
        band.style.display = "none";
        if (Math.abs(x1 - x0) < 4 || Math.abs(y1 - y0) < 4) return;
        end({ page: state.pageIndex, rect: [Math.min(from[0], to[0]), Math.min(from[1], to[1]), Math.abs(to[0] - from[0]), Math.abs(to[1] - from[1])].map(r2) });
      };
      const end = (box) => {
        over.remove();
        window.removeEventListener("keydown", key, true);
        window.removeEventListener("pointermove", move, true);
        window.removeEventListener("pointerup", up, true);
        pickCover = endPick = null;
        resolve(box);
      };
      const key = (e) => {
        if (e.key !== "Escape") return;
        e.preventDefault();
        e.stopPropagation();
        end(null);
      };
      window.addEventListener("keydown", key, true);
      over.addEventListener("pointerdown", (e) => {
        e.preventDefault();
        e.stopPropagation();
        start = e;
        window.addEventListener("pointermove", move, true);
        window.addEventListener("pointerup", up, true);
      });
      endPick = end;
    });
  }

  /** The visual hits handed back ([{ page, rect }]) grouped by sheet. */
  function bySheet(hits) {
    const sheets = new Map();
    for (const hit of hits || []) {
      if (!hit || !Array.isArray(hit.rect) || !(hit.page >= 0 && hit.page < state.pageCount)) continue;
      if (!sheets.has(hit.page)) sheets.set(hit.page, []);
      sheets.get(hit.page).push(hit.rect);
    }
    return sheets;
  }

  /** The open document's hits of a query, found as the search finds them (the redaction marks
   *  them). */
  ctx.findText = async (q, o = {}) => findHits(await openSheets(), matcher(String(q ?? ""), o), o, measured);

  ctx.events.on("open", () => {
    if (endPick) endPick(null);
    textRun++;
    openText = null;
    source = null;
    highlight([]);
  });
  ctx.events.on("shown", () => {
    draw();
    if (pickCover) cover(pickCover);
  });

  return {
    /** Looks for the query in the open document; its hits highlighted and told as "searchResults"
     *  (key ""), or the error (a bad regular expression). */
    async search(q, o = {}) {
      const run = ++textRun, query = String(q ?? "");
      let hits = [], error = "";
      try {
        hits = findHits(await openSheets(), matcher(query, o), o, measured);
      } catch (e) {
        error = message(e);
      }
      if (run !== textRun) return;
      highlight(hits);
      post({ type: "searchResults", query, key: "", file: "", hits, ...(error ? { error } : {}) });
    },

    /** Takes the highlights away, drops a search of the open document still running, and gives
     *  up a pick waiting for its box. */
    clearSearch() {
      textRun++;
      if (endPick) endPick(null);
      highlight([]);
    },

    /** Stops a set search, a visual search, and a pick waiting for its box. */
    cancelSearch() {
      setRun++;
      visualRun++;
      if (endPick) endPick(null);
    },

    /** Looks for the query in each file of the set ({ url, key, name, stamp, index? }), in order:
     *  the open one (key openKey) as it is now, the others through their text index; tells each
     *  file's hits and how far it has got, and that it finished. A run cancelled says no more: the
     *  program that cancelled it has moved on, maybe to a search of the same words. */
    async searchSet(files, q, o = {}, openKey = null) {
      const run = ++setRun, query = String(q ?? ""), re = matcher(query, o);
      const list = Array.from(files || []), started = Date.now();
      const progress = (extra) => post({ type: "searchProgress", query, total: list.length, ms: Date.now() - started, ...extra });
      let done = 0;
      for (const file of list) {
        if (run !== setRun) break;
        progress({ done, file: file.name || "", key: file.key || "" });
        let hits = [], error = "";
        const open = file.key === openKey && state.doc;
        try {
          hits = findHits(open ? await openSheets() : await fileSheets(file), re, o, measured);
        } catch (e) {
          error = message(e);
        }
        if (run !== setRun) break;
        if (open) highlight(hits);
        post({ type: "searchResults", query, key: file.key || "", file: file.name || "", hits, ...(error ? { error } : {}) });
        done++;
      }
      if (run === setRun) progress({ done, finished: true, cancelled: false });
    },

    /** Forgets the text index held for a file (it changed). */
    forgetSearchIndex(key) {
      indexes.delete(key);
    },

    goToHit,

    /** Highlights the hits of a file of the set just opened and goes to the one picked. */
    showHits(hits, index) {
      shown = Array.from(hits || []);
      current = null;
      return shown.length ? goToHit(shown[Math.max(0, Math.min(shown.length - 1, index | 0))]) : draw();
    },

    visualSearch: {
      /** Lets the user box a symbol on the shown sheet, then looks for it (as run does). */
      async pick(o = {}) {
        if (endPick) endPick(null);
        const run = ++visualRun;
        const box = await dragBox();
        if (!box || run !== visualRun) return null;
        post({ type: "visualSearchPicked", page: box.page, rect: box.rect });
        return lookFor({ ...o, ...box }, run);
      },

      /** Looks for the symbol boxed by o.page and o.rect ([x, y, width, height], PDF space) on its
       *  sheet, or every sheet with o.allSheets, as alike as o.threshold, turned with o.rotations
       *  and resized with o.sizes. */
      run(o = {}) {
        return lookFor(o, ++visualRun);
      },

      /** The symbol the last search looked for: { page, rect }, or null. */
      last() {
        return source;
      },

      /** A count on every symbol found: one count markup a sheet, a point in each symbol's middle,
       *  in the count tool's look (or the one given); one undoable step. */
      placeCounts(hits, style) {
        const sheets = bySheet(hits);
        const look = style || ctx.toolLook("measureCount");
        model.change("add", () => {
          for (const [page, rects] of sheets)
            model.put(model.make("measureCount", page, { points: rects.map(([x, y, w, h]) => [r2(x + w / 2), r2(y + h / 2)]) }, look, { subject: TITLES.measureCount }));
        });
        return { placed: [...sheets.values()].reduce((n, r) => n + r.length, 0) };
      },

      /** A redaction mark over every symbol found, in the redaction tool's look (or the one given);
       *  one undoable step. */
      markForRedaction(hits, style) {
        const sheets = bySheet(hits);
        const look = style || ctx.toolStyles.get("redact") || {};
        let marked = 0;
        model.change("add", () => {
          for (const [page, rects] of sheets)
            for (const [x, y, w, h] of rects) {
              model.put(model.make("redact", page, { rect: [x, y, x + w, y + h] }, look));
              marked++;
            }
        });
        return { marked };
      },
    },
  };
}
