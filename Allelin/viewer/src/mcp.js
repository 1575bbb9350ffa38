// The AI assistants' tools on the page (window.allelin.mcp), as McpHost asks for them: a
// document's sheets and markups (read_markups), a picture of one sheet (sheet_picture) and the
// markups an assistant proposed and the person allowed (add_markups: one undo step, on the Draft
// layer when asked). A document open in a window is read as it stands there, unsaved changes and
// all; the assistants' hidden page (viewer.html?mcp=1) reads the file it is given as saved, beside
// its own document, and tells the assistant how far it got (mcpProgress, mcpLog). Which tools the assistant gets, the mode and
// the person's say are the program's. Places are in points, in the sheet's PDF space (y up) from
// the lower left corner of the sheet as it is shown (its crop box), before the sheet's own turn.

import { writePdf } from "./save.js";
import { bounds } from "./geometry.js";
import { toolBase, typeOf } from "./tools.js";
import { LIBRARY, fieldValues, stampLines } from "./stamps.js";
import { newId } from "./marks.js";
import { readKept } from "./annots.js";

/** The layer an assistant's markups go on when the person takes them as drafts. */
export const DRAFT = "Draft";
/** A sheet's picture is no longer than this on its long side, in pixels. */
const LONGEST = 1600;

const corners = ([x0, y0], [x1, y1]) => [[x0, y0], [x1, y0], [x1, y1], [x0, y1]];

/** How a markup of each tool is made from the box an assistant gives (from its corner (x, y) to
 *  (x + width, y + height)). */
const SHAPES = {
  box: (a, b) => ({ rect: [Math.min(a[0], b[0]), Math.min(a[1], b[1]), Math.max(a[0], b[0]), Math.max(a[1], b[1])] }),
  line: (a, b) => ({ points: [a, b] }),
  closed: (a, b) => ({ points: corners(a, b) }),
  angle: (a, b) => ({ points: [[a[0], b[1]], a, [b[0], a[1]]] }),
  dot: (a) => ({ points: [a] }),
  callout: (a, b) => ({ ...SHAPES.box(a, b), leaders: [] }),
};
const TOOLS = {
  text: "box", rect: "box", ellipse: "box", redact: "box", stamp: "box",
  line: "line", arrow: "line", polyline: "line", pen: "line", highlight: "line",
  measureLength: "line", measurePolylength: "line", measureRadius: "line",
  polygon: "closed", cloud: "closed", revcloud: "closed", measureArea: "closed", measurePerimeter: "closed", measureVolume: "closed",
  measureAngle: "angle", measureCount: "dot", callout: "callout", cloudCallout: "callout",
};

/** A sheet as the assistant reads it: its number (from 1), label, size in points and turn. */
export const sheetOf = (page, index, label) => ({
  sheet: index + 1, label: label || String(index + 1),
  width: page.view[2] - page.view[0], height: page.view[3] - page.view[1], rotation: page.rotate || 0,
});

/** A markup as the assistant reads it: what the tool's schema promises (sheet from 1, type, text,
 *  x, y, width, height in points from the sheet's corner `origin`) and who made it when. */
export function markupRow(m, origin = [0, 0]) {
  const [x0, y0, x1, y1] = bounds({ ...m, style: { ...m.style, width: 0 } }) || [0, 0, 0, 0];
  const round = (n) => Math.round(n * 100) / 100;
  return {
    id: m.id, sheet: m.page + 1, type: m.type, text: m.contents || "",
    x: round(x0 - origin[0]), y: round(y0 - origin[1]), width: round(x1 - x0), height: round(y1 - y0),
    subject: m.subject || "", author: m.author || "", layer: m.layer || "", created: m.created, modified: m.modified,
    ...(m.status ? { status: m.status } : {}), ...(m.measureText ? { measure: m.measureText } : {}),
  };
}

/**
 * The model's markup for one the assistant proposed ({ sheet, type, text, x, y, width, height }):
 * `type` names a tool, or a tool chest entry or library stamp (then its tool and look); the look
 * is the tool's own with the person's default over it (`styles`). `sheets[i]` gives each sheet's
 * corner and label. Throws, naming the markup, what it can't be made of.
 */
export function proposed(model, item, n, { styles = {}, presets = [], author = "", draft = false, sheets, file = "" }) {
  const no = (why) => new Error(`Markup ${n}: ${why}`);
  const sheet = Number(item && item.sheet);
  if (!Number.isInteger(sheet) || sheet < 1 || sheet > sheets.length) throw no(`there is no sheet ${item && item.sheet} (the document has ${sheets.length}).`);
  const name = String(item.type || "").trim();
  const preset = [...presets, ...LIBRARY].find((p) => p && typeof p.name === "string" && p.name.toLowerCase() === name.toLowerCase());
  const tool = preset ? preset.type : name;
  if (!TOOLS[tool]) throw no(`“${name}” is no markup tool, tool chest entry or stamp.`);
  const [x, y, w, h] = [item.x, item.y, item.width ?? 0, item.height ?? 0].map(Number);
  if (![x, y, w, h].every(Number.isFinite)) throw no("x, y, width and height must be numbers (points).");
  const { origin, label } = sheets[sheet - 1];
  const a = [origin[0] + x, origin[1] + y], b = [a[0] + w, a[1] + h];
  const geometry = SHAPES[TOOLS[tool]](a, b);
  if (tool === "cloudCallout") geometry.cloud = corners([geometry.rect[0], geometry.rect[1]], [geometry.rect[2], geometry.rect[3]]);
  const style = { ...toolBase(tool), ...(styles[tool] || {}), ...((preset && preset.style) || {}) };
  const extra = { author, contents: String(item.text || ""), ...(preset ? { subject: preset.name } : {}), ...(draft ? { layer: DRAFT, draft: { layer: model.layer } } : {}) };
  const p = (preset && preset.preset) || {};
  if (p.stamp) {
    const stamp = { ...p.stamp, values: fieldValues(new Date(), { author, file, sheet: label, page: sheet }) };
    Object.assign(extra, { stamp, contents: stampLines(stamp).join("\n") });
  } else if (p.picture) Object.assign(extra, { picture: p.picture, ...(p.pdf ? { pdf: p.pdf } : {}) });
  return model.make(typeOf(tool), sheet - 1, geometry, style, extra);
}

/** The markups a saved document keeps (annots.js's embedded file); none when it keeps none. */
async function keptOf(doc) {
  const kept = (await readKept(doc)) || { markups: [] };
  return kept.markups.filter((m) => m.page < doc.numPages);
}

/** Every sheet of a pdf.js document as the assistant reads it, with its corner. */
async function sheetsOf(doc, labels) {
  const list = [];
  for (let i = 0; i < doc.numPages; i++) {
    const page = await doc.getPage(i + 1);
    list.push({ ...sheetOf(page, i, labels && labels[i]), origin: [page.view[0], page.view[1]] });
  }
  return list;
}

/** Sheet `n` (from 1) drawn as it prints, no longer than LONGEST pixels, as a PNG data URL.
 *  (Drawn for print, pdf.js draws at once, where the hidden page gets no animation frames.) */
async function draw(doc, n) {
  const page = await doc.getPage(n);
  const natural = page.getViewport({ scale: 1 });
  const viewport = page.getViewport({ scale: Math.min(2, LONGEST / Math.max(natural.width, natural.height)) });
  const canvas = document.createElement("canvas");
  canvas.width = Math.floor(viewport.width);
  canvas.height = Math.floor(viewport.height);
  const context = canvas.getContext("2d");
  context.fillStyle = "#fff";
  context.fillRect(0, 0, canvas.width, canvas.height);
  await page.render({ canvasContext: context, viewport, intent: "print" }).promise;
  return canvas.toDataURL("image/png");
}

export function mcpApi(ctx) {
  const { model, state } = ctx;
  const hidden = typeof location !== "undefined" && new URLSearchParams(location.search).get("mcp") === "1";
  const progress = (progress, total, message) => ctx.post({ type: "mcpProgress", progress, total, message });

  /** Runs `fn({ doc, markups, labels })` on the document the call is about: in a window, the one
   *  open there, its markups as they stand; in the hidden page, the file at `url` as it is on
   *  disk, read afresh beside the page's own (which stays as it is). */
  async function reading(url, fn) {
    if (!hidden) {
      if (!state.doc) throw new Error("No document is open.");
      return fn({ doc: state.doc, markups: model.markups, labels: model.pages.map((p) => p.label) });
    }
    progress(0, 2, "Opening the document");
    const answer = await fetch(url);
    if (!answer.ok) throw new Error(`The document couldn't be read (HTTP ${answer.status}).`);
    return ctx.withPdf(new Uint8Array(await answer.arrayBuffer()), async (doc) => {
      const markups = await keptOf(doc);
      ctx.post({ type: "mcpLog", level: "info", text: `Opened it: ${doc.numPages} sheets, ${markups.length} markups.` });
      progress(1, 2, "Reading it");
      const result = await fn({ doc, markups, labels: await doc.getPageLabels().catch(() => null) });
      progress(2, 2, "Done");
      return result;
    });
  }

  return {
    /** read_markups: the sheets and their markups. */
    markups: (url) => reading(url, async ({ doc, markups, labels }) => {
      const list = await sheetsOf(doc, labels);
      return {
        coordinates: "points, from each sheet's lower left corner, y up",
        sheets: list.map(({ origin, ...sheet }) => sheet),
        markups: markups.map((m) => markupRow(m, (list[m.page] || { origin: [0, 0] }).origin)),
      };
    }),

    /** sheet_picture: sheet `sheet` (from 1) drawn with its markups, as PNG in base64. */
    picture: (url, sheet) => reading(url, async ({ doc }) => {
      const n = Number(sheet);
      if (!Number.isInteger(n) || n < 1 || n > doc.numPages) throw new Error(`There is no sheet ${sheet}: the document has ${doc.numPages}.`);
      // A window's markups as they stand, written in as Save would.
      const png = hidden ? await draw(doc, n)
        : await ctx.withPdf(await writePdf(ctx.PDFDocument, await doc.getData(), model), (written) => draw(written, n));
      return png.slice(png.indexOf(",") + 1);
    }),

    /** add_markups, once the person allowed them: the markups made as one undo step, on the Draft
     *  layer when `draft`; answers their ids. */
    async addMarkups(markups, draft, author, styles, presets) {
      if (!state.doc) throw new Error("No document is open.");
      const sheets = await sheetsOf(state.doc, model.pages.map((p) => p.label));
      const options = { styles: styles || {}, presets: presets || [], author: String(author || model.author), draft: !!draft, sheets, file: state.name };
      const made = (markups || []).map((item, i) => proposed(model, item, i + 1, options));
      model.change("edit", () => {
        if (draft && !model.layers.some((l) => l.name === DRAFT)) model.layers.push({ id: newId(), name: DRAFT, locked: false });
        for (const m of made) model.put(m);
      });
      // The drafts to review: the program lists the Draft layer's markups.
      if (draft && made.length) ctx.post({ type: "draftReview", layer: DRAFT });
      return { added: made.map((m) => m.id) };
    },
  };
}

/** Accept Draft and Discard Draft (EditOps) on the selected drafts: accepted, a draft goes on the
 *  layer it would have gone on and is a draft no more; discarded, it is removed. The Draft layer
 *  goes once no markup is left on it. One undo step. */
export function draftApi({ model }) {
  const drafts = () => model.selected().filter((m) => m.draft && typeof m.draft === "object");
  const settle = (fn) => model.change("edit", () => {
    fn(drafts());
    if (!model.markups.some((m) => m.layer === DRAFT)) model.layers = model.layers.filter((l) => l.name !== DRAFT);
  });
  return {
    acceptDraft: () => settle((list) => list.forEach((m) => model.update(m.id, (c) => { c.layer = c.draft.layer || ""; delete c.draft; }))),
    discardDraft: () => settle((list) => model.remove(list.map((m) => m.id))),
  };
}
