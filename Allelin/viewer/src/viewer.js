// The viewer's runtime: window.allelin as the programs call it. It opens a document the program
// serves (allelin-doc:// on Linux, https://allelin-doc.local/ on Windows; read in ranges, see
// range.js), shows one sheet at a time on a canvas, follows the user's zoom, saves with pdf-lib
// (save.js) and tells the program through the bridge: "ready" once, "page" when a sheet is shown,
// "view" when the zoom changes, "markups" when the model changes (marks.js) and "selection" when
// the selection does. The tour and tips: tour.js. Each area's module answers `api(ctx)`: the
// functions it adds to window.allelin (a nested object for a dotted name), joined below.

import * as pdfjs from "./vendor/pdfjs/build/pdf.mjs";
import * as pdflib from "./vendor/pdf-lib/pdf-lib.esm.js";
import { poster } from "./bridge.js";
import { Model } from "./marks.js";
import { stripMarkups } from "./annots.js";
import { writeSheets } from "./bookmarks.js";
import { picturePage } from "./sheetops.js";
import { CSS_UNITS, Views, canvasScale, clampZoom, fitWidthZoom, fitZoom, sheetIndex } from "./view.js";
import * as saving from "./save.js";
import { probe, readRange } from "./range.js";
import { domCard, guide } from "./tour.js";
import * as tools from "./tools.js";
import * as edits from "./edits.js";
import * as layers from "./layers.js";
import * as pen from "./pen.js";
import * as stencils from "./stencils.js";
import * as stamps from "./stamps.js";
import * as drafting from "./drafting.js";
import * as guides from "./guides.js";
import * as annots from "./annots.js";
import * as search from "./search.js";
import * as sync from "./sync.js";
import * as sheets from "./sheets.js";
import * as doctools from "./doctools.js";
import * as outline from "./outline.js";
import * as protect from "./protect.js";
import * as measure from "./measure.js";
import * as review from "./review.js";
import * as findings from "./findings.js";
import * as panes from "./panes.js";
import * as spaces from "./spaces.js";
import * as forms from "./forms.js";
import * as signing from "./signing.js";
import * as sets from "./sets.js";
import * as legends from "./legends.js";

const { PDFDocument } = pdflib;
pdfjs.GlobalWorkerOptions.workerSrc = new URL("vendor/pdfjs/build/pdf.worker.mjs", import.meta.url).href;
const vendor = (path) => new URL("vendor/pdfjs/" + path, import.meta.url).href;
/** What pdf.js needs beside a document's bytes to read and draw it: its fonts, maps and decoders. */
const pdfOptions = {
  cMapUrl: vendor("cmaps/"), cMapPacked: true,
  standardFontDataUrl: vendor("standard_fonts/"),
  wasmUrl: vendor("wasm/"), iccUrl: vendor("iccs/"),
};

const post = poster(window);
const view = document.getElementById("view");
const paper = document.getElementById("paper");
const canvas = document.getElementById("sheet");
const model = new Model();

/** What the program reads back (window.allelin.state.*). */
const state = {
  url: null, name: "", doc: null, page: null,
  pageIndex: 0, pageCount: 0, zoom: 1, fitZoom: 0,
  /** "page" or "width" while the zoom follows the view's size, else null. */
  fitting: "page",
  /** The shown sheet's pdf.js viewport at the zoom, in CSS pixels. */
  viewport: null,
  autosaveSeconds: 0,
  capabilities: {},
};

let opened = 0;        // counts opens, so a late answer to an older one is dropped
let renderTask = null;
let autosaveTimer = 0;
let pushDeltas = false; // the program took pushed model deltas (setShellCapabilities)
let pushedRev = null;   // the revision the last push (or load) left the program at
let views = new Views(); // the views gone through (previousView, nextView)
let moving = 0;         // moves under way: those that overlap (a link's sheet and fit) are one
let from = null;        // the view they left
let wheeled = null;     // the view the wheel's last zoom left shown: the wheel's zooms in a row are one

/** Named events between the areas: "open" (doc) once a document has loaded, before the program
 *  hears of it; "saved" after a Save wrote the file; "pages" ({ order, reason }) after a change of
 *  the sheets (undone or redone too), before the sheet is shown; "shown" ({ index, page, viewport }) after each render of the sheet, the viewport
 *  mapping PDF space to the sheet's CSS pixels. */
const events = {
  lists: new Map(),
  on(name, fn) {
    if (!this.lists.has(name)) this.lists.set(name, []);
    this.lists.get(name).push(fn);
  },
  async emit(name, data) {
    for (const fn of this.lists.get(name) || []) await fn(data);
  },
};

/** What the areas share: the model, the bridge, the view's state and its mapping, and the hooks
 *  one area fills for the others. */
const ctx = {
  model, post, state, events, pdfjs, pdflib, PDFDocument, paper, canvas, view, pdfOptions,
  /** Shows a sheet; draws the shown one again; takes the document after a change of its sheets. */
  goTo: (index) => goTo(index),
  zoomTo: (zoom) => zoomTo(zoom),
  /** Runs a move of the view (fn) as one view gone through (a link followed). */
  moved: (fn) => moved(fn),
  render: () => render(),
  replaceDocument: (...args) => replaceDocument(...args),
  /** The open document loaded by pdf-lib for a change of its sheets, without what Save wrote for
   *  the markups (the model keeps them, and Save writes them again), so the sheets that come back
   *  draw none of them under the overlay. */
  async editable() {
    const pdf = await PDFDocument.load(await state.doc.getData(), { updateMetadata: false });
    stripMarkups(pdf, model);
    writeSheets(pdf, model);
    return pdf;
  },
  /** Another PDF (its bytes) opened with pdf.js beside the open one; the caller destroys it. Its
   *  pictures come to the page as pixels, not as bitmaps: WebKit draws a second document's shared
   *  bitmaps from memory other pictures took. */
  otherPdf: (bytes) => pdfjs.getDocument({ data: bytes.slice(), ...pdfOptions, isOffscreenCanvasSupported: false }).promise,
  /** Runs `fn(doc)` on another PDF (its bytes) opened beside the open one, then closes it. */
  async withPdf(bytes, fn) {
    const doc = await ctx.otherPdf(bytes);
    try {
      return await fn(doc);
    } finally {
      doc.destroy();
    }
  },
  /** The tools' looks by tool name (setStyle, toolStyleFrom, resetToolStyle). */
  toolStyles: new Map(),
  /** Pointer work of a tool another area owns: name → { down(pt, e), move(pt, e), up(pt, e), cancel() }. */
  toolHandlers: new Map(),
  /** Each drawn point passes these in order: fn(pt, { tool, start, last, event }) → pt (ortho, snap). */
  pointerFilters: [],
  /** The drawing's own layers' visibility (a pdf.js OptionalContentConfig), set by the layers area. */
  optionalContent: null,
  /** Whether a markup shows (its layer shown, markups shown); the layers area narrows it. */
  visible: () => true,
  /** Draws the markups again (the tools area sets it). */
  redraw: () => {},
  /** The shown sheet's PDF point under a pointer event (clientX, clientY). */
  toPdf(e) {
    const box = canvas.getBoundingClientRect();
    const [x, y] = state.viewport.convertToPdfPoint(e.clientX - box.left, e.clientY - box.top);
    return [x, y];
  },
  /** A PDF point of the shown sheet as CSS pixels from the sheet's top left. */
  toView([x, y]) {
    return state.viewport.convertToViewportPoint(x, y);
  },
};

/** pdf.js's range transport, fed by the page's own range reads. */
class RangeTransport extends pdfjs.PDFDataRangeTransport {
  constructor(url, source) {
    super(source.length, source.initial);
    this.url = url;
  }

  requestDataRange(begin, end) {
    readRange(fetch, this.url, begin, end).then(
      (data) => this.onDataRange(begin, data),
      (error) => post({ type: "log", text: "range " + begin + "-" + end + ": " + error.message }));
  }
}

const viewBox = () => ({ width: view.clientWidth, height: view.clientHeight });
const sheetSize = (page) => {
  const v = page.getViewport({ scale: 1 });
  return { width: v.width, height: v.height };
};

async function open(url, options = {}) {
  const token = ++opened;
  const previous = state.doc;
  Object.assign(state, { url, doc: null, page: null, pageIndex: 0, pageCount: 0, fitting: "page" });
  model.reset(0, null);
  views = new Views();
  paper.hidden = true;
  if (previous) previous.destroy();
  let doc, labels;
  try {
    const source = options.picture ? await pictureSource(url, options.dpi) : await probe(fetch, url);
    doc = await pdfjs.getDocument({
      ...(source.whole ? { data: source.initial } : { range: new RangeTransport(url, source) }),
      ...pdfOptions,
      disableAutoFetch: true,
    }).promise;
    labels = options.picture ? [String(options.name || "")] : await doc.getPageLabels().catch(() => null);
  } catch (error) {
    if (token === opened) post({ type: "openFailed", message: String((error && error.message) || error) });
    return;
  }
  if (token !== opened) { doc.destroy(); return; }
  state.doc = doc;
  state.pageCount = doc.numPages;
  model.reset(doc.numPages, labels);
  await events.emit("open", doc);
  if (token !== opened) return;
  // The autosave's copy (recovery) opens as unsaved changes.
  model.dirty = !!options.recovered;
  await show(0);
  pushedRev = model.rev;
  post({ type: "markups", dirty: model.dirty, reason: "load", ...(pushDeltas ? { delta: JSON.parse(model.json()) } : {}) });
}

/** A picture the program opens as a document ({ picture: true, name, dpi }): one sheet holding it
 *  at its own resolution, else `dpi`, as Insert Image Pages makes one (sheetops.js). */
async function pictureSource(url, dpi) {
  const answer = await fetch(url);
  if (!answer.ok) throw new Error((await answer.text()) || `The picture couldn't be read (HTTP ${answer.status}).`);
  const pdf = await PDFDocument.create();
  pdf.addPage(await picturePage(pdf, new Uint8Array(await answer.arrayBuffer()), Number(dpi) || 150, () => null));
  return { whole: true, initial: await pdf.save() };
}

/** Shows sheet `index`, fitted while the view follows a fit, and says so. */
async function show(index) {
  const token = opened;
  const page = await state.doc.getPage(index + 1);
  if (token !== opened) return;
  state.page = page;
  state.pageIndex = index;
  const box = viewBox(), size = sheetSize(page);
  state.fitZoom = fitZoom(size, box);
  if (state.fitting) state.zoom = state.fitting === "page" ? state.fitZoom : fitWidthZoom(size, box);
  view.scrollTo(0, 0);
  paper.hidden = false;
  post({ type: "page", index, count: state.pageCount, label: model.pages[index].label || String(index + 1) });
  post({ type: "view", zoom: state.zoom });
  await render();
}

/** Draws the shown sheet at the current zoom. */
async function render() {
  const page = state.page;
  if (!page) return;
  if (renderTask) renderTask.cancel();
  const cssScale = state.zoom * CSS_UNITS;
  const scale = canvasScale(sheetSize(page), cssScale, window.devicePixelRatio || 1);
  const viewport = page.getViewport({ scale });
  const css = state.viewport = page.getViewport({ scale: cssScale });
  canvas.width = Math.floor(viewport.width);
  canvas.height = Math.floor(viewport.height);
  canvas.style.width = Math.floor(css.width) + "px";
  canvas.style.height = Math.floor(css.height) + "px";
  const task = renderTask = page.render({
    canvasContext: canvas.getContext("2d"), viewport, annotationMode: pdfjs.AnnotationMode.ENABLE_STORAGE,
    // The drawing's own layers as the Layers panel shows them (layers.js).
    ...(ctx.optionalContent ? { optionalContentConfigPromise: Promise.resolve(ctx.optionalContent) } : {}),
  });
  events.emit("shown", { index: state.pageIndex, page, viewport: css });
  try {
    await task.promise;
  } catch (error) {
    if (!(error instanceof pdfjs.RenderingCancelledException)) post({ type: "log", text: "render: " + error });
  } finally {
    if (renderTask === task) renderTask = null;
  }
}

/** Sets the zoom, keeping the point (clientX, clientY) of the view where it is. */
async function zoomTo(zoom, fitting = null, at = null) {
  if (!state.page) return;
  const before = state.zoom;
  state.fitting = fitting;
  state.zoom = clampZoom(Number(zoom) || before);
  const box = view.getBoundingClientRect();
  const x = at ? at.x : box.left + view.clientWidth / 2, y = at ? at.y : box.top + view.clientHeight / 2;
  const sheet = canvas.getBoundingClientRect();
  const px = (x - sheet.left) / before, py = (y - sheet.top) / before;
  const done = render();
  const moved = canvas.getBoundingClientRect();
  view.scrollLeft += moved.left + px * state.zoom - x;
  view.scrollTop += moved.top + py * state.zoom - y;
  post({ type: "view", zoom: state.zoom });
  await done;
}

function fit() {
  if (!state.page) return undefined;
  state.fitZoom = fitZoom(sheetSize(state.page), viewBox());
  return zoomTo(state.fitZoom, "page");
}

function fitWidth() {
  return state.page ? zoomTo(fitWidthZoom(sheetSize(state.page), viewBox()), "width") : undefined;
}

function goTo(index) {
  const i = sheetIndex(index, state.pageCount);
  return i < 0 ? undefined : moved(() => show(i));
}

/** The view shown: its sheet, zoom (or the fit it follows) and scroll place. */
const here = () => ({ index: state.pageIndex, zoom: state.zoom, fitting: state.fitting, left: view.scrollLeft, top: view.scrollTop });

const same = (a, b) => !!a && !!b && ["index", "zoom", "left", "top"].every((key) => a[key] === b[key]);

/** Runs a move of the view; once the moves under way end, the view they left is kept when it
 *  changed (unless the wheel's zoom goes on from the wheel's last). */
async function moved(fn, wheel = false) {
  if (moving++ === 0) from = state.page && here();
  try {
    return await fn();
  } finally {
    if (--moving === 0) {
      const after = here();
      if (from && !same(from, after) && !(wheel && same(from, wheeled))) views.leave(from);
      wheeled = wheel ? after : null;
    }
  }
}

/** Steps the views back (a negative step) or on, adding none. */
async function stepView(by) {
  const v = state.page && views.step(by, here());
  if (!v) return;
  Object.assign(state, { fitting: null, zoom: v.zoom });
  await show(sheetIndex(v.index, state.pageCount));
  state.fitting = v.fitting;
  view.scrollTo(v.left, v.top);
}

// Alt+Left and Alt+Right reach the page while the view has the focus (the program leaves them).
window.addEventListener("keydown", (e) => {
  if (!e.altKey || e.ctrlKey || e.metaKey || e.shiftKey || !["ArrowLeft", "ArrowRight"].includes(e.key) || /^(INPUT|TEXTAREA|SELECT)$/.test(e.target.tagName || "")) return;
  e.preventDefault();
  stepView(e.key === "ArrowLeft" ? -1 : 1);
});

/**
 * The document after a change of its sheets, as `bytes` written by pdf-lib: `order` gives, for
 * each new sheet, the old sheet it was (-1 for a new one). `adjust()` writes what the change does
 * to markups besides; the markups follow their sheets, new sheets take `fields[i]`, the view shows
 * `current` (else the sheet shown before, where it went), and the program hears "pages"
 * ({ count, current, reason, order }). One undo step, which brings the document before back. Save
 * then writes these bytes.
 */
async function replaceDocument(bytes, order, reason, { current = null, fields = [], adjust = null } = {}) {
  const before = await state.doc.getData();
  const doc = await swapDocument(bytes);
  if (!doc) return;
  model.reorderPages(order, doc.labels, fields, adjust, { before: { bytes: before, current: state.pageIndex }, after: { bytes } });
  await showAfter(order, reason, current ?? Math.max(0, order.indexOf(state.pageIndex)));
}

/** Loads a document's bytes in place of the open one's; null when another open came first. */
async function swapDocument(bytes) {
  const token = ++opened;
  const doc = await pdfjs.getDocument({ data: bytes.slice(), ...pdfOptions }).promise;
  doc.labels = await doc.getPageLabels().catch(() => null);
  if (token !== opened) { doc.destroy(); return null; }
  const previous = state.doc;
  state.doc = doc;
  state.pageCount = doc.numPages;
  if (previous) previous.destroy();
  return doc;
}

async function showAfter(order, reason, current) {
  await events.emit("pages", { order, reason });
  await show(sheetIndex(current, state.pageCount));
  post({ type: "pages", count: state.pageCount, current: state.pageIndex, reason, order });
}

// Undo and redo of a change of the sheets: that side's document comes back, then its sheets and
// markups; the program hears "pages" with the order from the other side's sheets.
model.sheetsBack = async (step, side) => {
  const { order, before, after } = step.sheets;
  if (!(await swapDocument((side === "before" ? before : after).bytes))) return false;
  const was = state.pageIndex;
  model.restoreSheets(step, side);
  const back = side === "before" ? before.pages.map((_, old) => order.indexOf(old)) : order;
  await showAfter(back, side === "before" ? "undo" : "redo", side === "before" ? before.current : Math.max(0, order.indexOf(was)));
  return true;
};

const io = () => ({ PDFDocument, fetch, url: state.url, original: () => state.doc.getData(), model });

function setAutosave(seconds) {
  state.autosaveSeconds = Math.max(0, Number(seconds) || 0);
  clearInterval(autosaveTimer);
  if (state.autosaveSeconds > 0) {
    autosaveTimer = setInterval(() => {
      if (state.doc && model.dirty) saving.autosave(io(), post);
    }, state.autosaveSeconds * 1000);
  }
}

/** Zooms for a wheel event, about the pointer. */
function wheelZoom(e) {
  e.preventDefault();
  return moved(() => zoomTo(state.zoom * Math.exp(-e.deltaY / 300), null, { x: e.clientX, y: e.clientY }), true);
}
ctx.wheelZoom = wheelZoom;

// A pinch, or the wheel with Ctrl, zooms about the pointer; the plain wheel scrolls.
view.addEventListener("wheel", (e) => {
  if (e.ctrlKey && state.page) wheelZoom(e);
}, { passive: false });

// A view that follows a fit follows the window's size too.
new ResizeObserver(() => {
  if (state.fitting === "page") fit();
  else if (state.fitting === "width") fitWidth();
}).observe(view);

// The program hears of each change of the model: the reason, whether it is unsaved, and, when it
// took pushed deltas, what changed since the last push; and of each change of the selection, or
// of a selected markup.
const postSelection = () => post({ type: "selection", ids: model.selection, ...(summaryParts.length ? { summary: selectionSummary() } : {}) });
model.on((event) => {
  if (event.reason === "selection") {
    postSelection();
    return;
  }
  const message = { type: "markups", reason: event.reason, dirty: model.dirty };
  if (pushDeltas && pushedRev !== null) message.delta = JSON.parse(model.delta(pushedRev));
  pushedRev = model.rev;
  post(message);
  // A selected markup changed (from the table, an undo, a move, its sheet's scale…): the program
  // hears the selection again, so Properties and the options row show it as it now is.
  if ((event.ids || []).some((id) => model.selection.includes(id))) postSelection();
});

/** The selection's summary the program reads: each area adds its part (the tools area the type
 *  and style, measuring the measure…), fn() → an object of fields, the parts laid together. */
const summaryParts = [];
ctx.addSummary = (fn) => summaryParts.push(fn);
const selectionSummary = () => Object.assign({}, ...summaryParts.map((fn) => fn()));

/** Lays an area's functions into window.allelin, nested objects merged. */
function join(target, source) {
  for (const [key, value] of Object.entries(source)) {
    if (value && typeof value === "object" && !Array.isArray(value) && target[key] && typeof target[key] === "object") join(target[key], value);
    else target[key] = value;
  }
  return target;
}

window.allelin = {
  state,
  model,
  open,
  goTo,
  fit: () => moved(fit),
  fitWidth: () => moved(fitWidth),
  /** Fits again when the view follows the fit, as after a panel opened beside it. */
  keepFit: () => (state.fitting === "page" ? fit() : undefined),
  zoomTo: (zoom) => moved(() => zoomTo(zoom)),
  zoomBy: (factor) => moved(() => zoomTo(state.zoom * factor)),
  previousView: () => stepView(-1),
  nextView: () => stepView(1),
  setDocumentName: (name) => { state.name = String(name); document.title = state.name; },
  setAuthor: (name) => { model.author = String(name); },
  setAutosave,
  /** The program offers model deltas and chunked loading; this page pushes deltas and loads a
   *  document whole. */
  setShellCapabilities: (offer) => {
    state.capabilities = offer || {};
    pushDeltas = !!state.capabilities.modelDeltas;
    return JSON.stringify({ modelDeltas: pushDeltas, chunkedLoad: false });
  },
  getModel: () => model.json(),
  getModelDelta: (rev) => model.delta(rev),
  applyEdits: (ops) => model.applyOps(ops),
  applyOps: (ops) => model.applyOps(ops),
  undo: () => model.undo(),
  redo: () => model.redo(),
  /** Save; `options.signed` ("anyway", "copy") goes ahead over a signed document's signatures. */
  save: async (options) => {
    if (!state.doc) throw new Error("No document is open.");
    const ok = await saving.save(io(), post, options || {});
    if (ok) await events.emit("saved");
    return ok;
  },
  savePlan: saving.savePlan,
  ...guide(post, domCard(document)),
};
// An area that fails to join is told in the log; the others still join.
for (const [name, area] of Object.entries({ tools, edits, layers, pen, stencils, stamps, drafting, guides, annots, search, sync,
  sheets, doctools, outline, protect, measure, review, findings, panes, spaces, forms, signing, sets, legends })) {
  try {
    join(window.allelin, area.api(ctx));
  } catch (error) {
    post({ type: "log", text: name + ": " + ((error && error.stack) || error) });
  }
}

post({ type: "ready" });
