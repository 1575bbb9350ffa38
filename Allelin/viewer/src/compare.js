// Compare Documents and Compare With. compare.diff draws each pair of sheets of this document and
// another at one scale, finds what changed from their pixels (diff.js), tells the program how far
// it is ("compareProgress") and shows the regions on the sheet; compare.cloud clouds them as
// markups on layer "Compare", which removeClouds takes away. compare.open lays another issue over
// the sheet on screen (the linework both share dark, this document's red, the other's blue),
// setPage shows another of its pages, close ends it; the program hears "compare".

import { SENSITIVITY, blend, changes, inkOf, kindOf, pairSheets, regions, report } from "./diff.js";
import { newId } from "./marks.js";

const SVG = "http://www.w3.org/2000/svg";
/** The layer the clouds go on (CompareDocs.Layer). */
export const LAYER = "Compare";
/** Sheets are compared at this many pixels an inch, a sheet's picture at most this many pixels. */
const DPI = 100, MAX_PIXELS = 16e6;
/** Changes closer than this (points) are one region; a cloud stands this far (points) off it. */
const GAP = 24, PAD = 6;
const KINDS = { added: "Added", removed: "Removed", changed: "Changed" };
const COLOURS = { added: "#2e7d32", removed: "#c62828", changed: "#ef6c00" };

/** The bytes at a URL the program serves. */
export async function fetchBytes(url) {
  const answer = await fetch(url);
  if (!answer.ok) throw new Error((await answer.text()) || `The file couldn't be read (HTTP ${answer.status}).`);
  return new Uint8Array(await answer.arrayBuffer());
}

/** A sheet (a pdf.js page) drawn on white at `scale` on a canvas of its own, without its
 *  annotations (a saved document's markups are no part of its drawing). */
export async function drawSheet(pdfjs, page, scale) {
  const viewport = page.getViewport({ scale });
  const canvas = document.createElement("canvas");
  canvas.width = Math.max(1, Math.round(viewport.width));
  canvas.height = Math.max(1, Math.round(viewport.height));
  const g = canvas.getContext("2d", { willReadFrequently: true });
  g.fillStyle = "#fff";
  g.fillRect(0, 0, canvas.width, canvas.height);
  await page.render({ canvasContext: g, viewport, annotationMode: pdfjs.AnnotationMode.DISABLE }).promise;
  return { canvas, viewport };
}

/** A drawn sheet's pixels on a picture of `width` × `height` (white past its edges). */
function pixels({ canvas }, width, height) {
  let from = canvas;
  if (canvas.width !== width || canvas.height !== height) {
    from = document.createElement("canvas");
    from.width = width;
    from.height = height;
    const g = from.getContext("2d");
    g.fillStyle = "#fff";
    g.fillRect(0, 0, width, height);
    g.drawImage(canvas, 0, 0);
  }
  return from.getContext("2d", { willReadFrequently: true }).getImageData(0, 0, width, height).data;
}

/** The scale a sheet is compared at: `dpi`, less for a sheet whose picture would be too large. */
function compareScale(page, dpi) {
  const { width, height } = page.getViewport({ scale: 1 });
  return Math.min(dpi / 72, Math.sqrt(MAX_PIXELS / (width * height)));
}

/**
 * What changed between two sheets (pdf.js pages), as regions of this one's PDF space:
 * { rect: [x0, y0, x1, y1], kind } (kindOf). `level`: a SENSITIVITY; `minSize`: the smallest change
 * that counts (points); `thisNewer`: the first is the newer issue.
 */
async function compareSheets(pdfjs, mine, theirs, { level, minSize = 0, thisNewer = true, dpi = DPI }) {
  const scale = compareScale(mine, dpi);
  const a = await drawSheet(pdfjs, mine, scale), b = await drawSheet(pdfjs, theirs, scale);
  const { width, height } = a.canvas;
  const found = changes(inkOf(pixels(a, width, height), width, height, level.ink),
    inkOf(pixels(b, width, height), width, height, level.ink), width, height, level.tolerance);
  return regions(found, width, height, { gap: GAP * scale, noise: level.noise, minSize: (Number(minSize) || 0) * scale })
    .map((r) => ({ rect: pdfRect(a.viewport, r.box), kind: kindOf(r, thisNewer) }));
}

const round = (n) => Math.round(n * 10) / 10;

/** A box of a viewport's pixels as [x0, y0, x1, y1] in the sheet's PDF space. */
function pdfRect(viewport, [x0, y0, x1, y1]) {
  const [ax, ay] = viewport.convertToPdfPoint(x0, y0), [bx, by] = viewport.convertToPdfPoint(x1, y1);
  return [round(Math.min(ax, bx)), round(Math.min(ay, by)), round(Math.max(ax, bx)), round(Math.max(ay, by))];
}

/** The four corners of a region's cloud, PAD points round it. */
const cloudPoints = ([x0, y0, x1, y1]) =>
  [[x0 - PAD, y0 - PAD], [x1 + PAD, y0 - PAD], [x1 + PAD, y1 + PAD], [x0 - PAD, y1 + PAD]];

export function compareApi(ctx) {
  const { state, model, post, pdfjs, paper, canvas } = ctx;
  /** The comparison under way ({ cancelled }), the last one's numbers, the regions shown. */
  let run = null, last = { pairs: 0, ms: 0 }, shown = [];
  /** Compare With: { url, doc, page, count, picture (the canvas over the sheet), drawn (a count) }. */
  let view = null;

  const layer = document.createElementNS(SVG, "svg");
  layer.style.cssText = "position:absolute;pointer-events:none;z-index:4";
  paper.append(layer);

  /** Lays an element of ours over the shown sheet. */
  const cover = (el) => Object.assign(el.style, {
    left: canvas.offsetLeft + "px", top: canvas.offsetTop + "px", width: canvas.style.width, height: canvas.style.height,
  });

  /** Draws the shown sheet's regions: a box in the colour of its kind. */
  function drawRegions() {
    if (!state.viewport) return;
    cover(layer);
    layer.replaceChildren(...shown.filter((r) => r.page === state.pageIndex).map((r) => {
      const [ax, ay] = ctx.toView([r.rect[0], r.rect[1]]), [bx, by] = ctx.toView([r.rect[2], r.rect[3]]);
      const box = document.createElementNS(SVG, "rect");
      for (const [k, v] of Object.entries({ x: Math.min(ax, bx) - 2, y: Math.min(ay, by) - 2, width: Math.abs(bx - ax) + 4,
        height: Math.abs(by - ay) + 4, fill: COLOURS[r.kind] + "22", stroke: COLOURS[r.kind], "stroke-width": 1.5, "stroke-dasharray": "5 3" }))
        box.setAttribute(k, v);
      return box;
    }));
  }

  /** Two sheets (pdf.js pages) compared for the set's work (batch.js): the changes on `newer`,
   *  [{ rect, kind }] in its PDF space, at the sensitivity's level. */
  ctx.compareSheets = (older, newer, { sensitivity, dpi } = {}) =>
    compareSheets(pdfjs, newer, older, { level: SENSITIVITY[sensitivity] || SENSITIVITY.medium, ...(dpi ? { dpi } : {}) });

  /** Another document, read whole. */
  const openOther = async (url) => ctx.otherPdf(await fetchBytes(url));

  /** Stops a comparison the user cancelled, telling the program where it stopped. */
  function stopIf(r, done, total, found) {
    if (!r.cancelled) return;
    post({ type: "compareProgress", done, total, changes: found, cancelled: true });
    throw new Error("The comparison was cancelled.");
  }

  // ---- Compare With: the other issue over the sheet ----------------------------------------------

  function say() {
    post(view ? { type: "compare", active: true, url: view.url, page: view.page, count: view.count }
      : { type: "compare", active: false, url: "", page: 0, count: 0 });
  }

  /** Draws the picture over the sheet anew: both sheets at the sheet's own pixels, blended. */
  async function drawView() {
    const v = view;
    if (!v || !state.page) return;
    const token = ++v.drawn;
    const base = state.page.getViewport({ scale: 1 });
    const scale = canvas.width / base.width;
    const [mine, theirs] = [await drawSheet(pdfjs, state.page, scale), await drawSheet(pdfjs, await v.doc.getPage(v.page + 1), scale)];
    if (view !== v || token !== v.drawn) return;
    const { width, height } = mine.canvas;
    v.picture.width = width;
    v.picture.height = height;
    v.picture.getContext("2d").putImageData(new ImageData(blend(pixels(mine, width, height), pixels(theirs, width, height)), width, height), 0, 0);
    cover(v.picture);
  }

  function endView() {
    if (!view) return false;
    view.picture.remove();
    view.doc.destroy();
    view = null;
    return true;
  }

  ctx.events.on("shown", () => {
    drawRegions();
    if (view) drawView().catch((error) => post({ type: "log", text: "compare: " + error.message }));
  });
  ctx.events.on("open", () => {
    shown = [];
    if (endView()) say();
  });

  return {
    compare: {
      /** Finds what changed between this document's sheets and another's (its address), paired
       *  by `map` (pairSheets), with options { newer: "newer" (this is the newer issue) or
       *  "older", sensitivity, minSize (points) }; shows them on the sheet and answers them,
       *  each { page, rect, kind, other (the other's sheet) }. */
      async diff(url, map, options = {}) {
        if (!state.doc) throw new Error("No document is open.");
        const r = run = { cancelled: false }, started = Date.now();
        const level = SENSITIVITY[options.sensitivity] || SENSITIVITY.medium;
        const doc = await openOther(url);
        try {
          const labels = (await doc.getPageLabels().catch(() => null)) || [];
          const pairs = pairSheets(map, state.pageIndex, model.pages.map((p) => p.label),
            Array.from({ length: doc.numPages }, (_, i) => labels[i] || ""));
          const found = [];
          for (const [done, [i, j]] of pairs.entries()) {
            stopIf(r, done, pairs.length, found.length);
            post({ type: "compareProgress", done, total: pairs.length, changes: found.length });
            const sheet = await compareSheets(pdfjs, await state.doc.getPage(i + 1), await doc.getPage(j + 1),
              { level, minSize: options.minSize, thisNewer: options.newer !== "older" });
            found.push(...sheet.map((region) => ({ page: i, ...region, other: j })));
          }
          stopIf(r, pairs.length, pairs.length, found.length);
          post({ type: "compareProgress", done: pairs.length, total: pairs.length, changes: found.length });
          last = { pairs: pairs.length, ms: Date.now() - started };
          shown = found;
          drawRegions();
          return found;
        } finally {
          doc.destroy();
          if (run === r) run = null;
        }
      },
      /** Stops the comparison under way. */
      cancelDiff() {
        if (run) run.cancelled = true;
      },
      /** The last comparison's sheets compared and time taken (ms). */
      lastDiff: () => ({ ...last }),
      /** The report of regions found. */
      report,
      /** Clouds regions ({ page, rect }) on layer Compare in the style's colour, as one step;
       *  answers the clouds' ids. */
      cloud(list, style = {}) {
        const ids = [];
        model.change("compare", () => {
          if (!model.layers.some((l) => l.name === LAYER)) model.layers.push({ id: newId(), name: LAYER, locked: false });
          for (const r of list || []) {
            if (!Array.isArray(r.rect) || !(r.page >= 0 && r.page < state.pageCount)) continue;
            const m = model.make("cloud", r.page, { points: cloudPoints(r.rect) },
              { stroke: style.stroke || "#E00000", width: Number(style.width) || 2, opacity: 1, cloud: true },
              { subject: KINDS[r.kind] || "Changed" });
            m.layer = LAYER;
            ids.push(model.put(m).id);
          }
        });
        ctx.redraw();
        return ids;
      },
      /** Takes away every markup on layer Compare (one step), and the regions shown. */
      removeClouds() {
        model.remove(model.markups.filter((m) => m.layer === LAYER).map((m) => m.id));
        shown = [];
        drawRegions();
        ctx.redraw();
      },
      /** Lays another document's `page` (its address) over the sheet on screen. */
      async open(url, page) {
        if (!state.doc) throw new Error("No document is open.");
        const doc = await openOther(url);
        endView();
        const picture = document.createElement("canvas");
        picture.style.position = "absolute";
        canvas.after(picture);
        view = { url, doc, page: Math.min(Math.max(0, Math.trunc(page) || 0), doc.numPages - 1), count: doc.numPages, picture, drawn: 0 };
        await drawView();
        say();
      },
      /** Shows another page of the document laid over the sheet. */
      async setPage(page) {
        if (!view) return;
        view.page = Math.min(Math.max(0, Math.trunc(page) || 0), view.count - 1);
        say();
        await drawView();
      },
      /** Ends the comparison on screen. */
      close() {
        if (endView()) say();
      },
    },
  };
}
