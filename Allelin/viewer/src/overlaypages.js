// Overlay Pages: two to four sheets (of this document or other files) laid one over another, each
// drawn in its own colour, as a new sheet. Each sheet's page goes in as a form (its lines stay
// lines) in a group that turns its black into the colour and leaves its white (Screen); the groups
// are laid on the new sheet multiplied, so where the sheets agree the lines come out dark. They are
// aligned at the page corners, by the drawings' extents (automatic), or on points picked on each
// sheet. overlayPages.render makes the preview (a picture), inserts the sheet after the first one
// or writes it to a file; sourceImage draws one sheet to pick points on; "overlayProgress" tells
// how far a run is; cancel stops it, release lets the other files go.

import { SENSITIVITY, extentMatrix, extentOf, fitPoints, inkOf } from "./diff.js";
import { drawSheet, fetchBytes } from "./compare.js";
import { boxesOf, insertSheets, loaded } from "./sheetops.js";

/** The preview's longer side (pixels); the picture the automatic alignment reads (dpi). */
const PREVIEW_PX = 900, EXTENT_DPI = 36;

const colour = (hex) => {
  const m = /^#?([0-9a-f]{6})$/i.exec(String(hex || "").trim());
  const n = m ? parseInt(m[1], 16) : 0xe53935;
  return [(n >> 16) & 255, (n >> 8) & 255, n & 255].map((v) => +(v / 255).toFixed(4));
};

const num = (n) => String(+n.toFixed(4));

export function overlayApi(ctx) {
  const { state, model, post, pdfjs, pdflib } = ctx;
  const { PDFDocument, PDFName, PDFPage } = pdflib;
  /** The other files read: address → { bytes, doc (pdf.js), labels }. */
  const files = new Map();
  let run = null;

  function file(url) {
    if (!files.has(url)) {
      const reading = (async () => {
        const bytes = await fetchBytes(url);
        const doc = await ctx.otherPdf(bytes);
        return { bytes, doc, labels: (await doc.getPageLabels().catch(() => null)) || [] };
      })();
      files.set(url, reading);
      reading.catch(() => files.delete(url));
    }
    return files.get(url);
  }

  /** A source's pdf.js document, its sheet (held to its pages) and the sheet's name. */
  async function sourceOf(source) {
    const f = source.url ? await file(source.url) : null;
    const doc = f ? f.doc : state.doc;
    const index = Math.min(Math.max(0, Math.trunc(source.page) || 0), doc.numPages - 1);
    const label = f ? f.labels[index] : model.pages[index] && model.pages[index].label;
    return { f, doc, index, name: label || String(index + 1) };
  }

  function step(r, text, done, total) {
    if (r.cancelled) throw new Error("The overlay was cancelled.");
    post({ type: "overlayProgress", text, done, total });
  }

  /** Each source's form matrix onto the first's, by the alignment asked for, and its note. */
  async function alignment(spec, read, boxes) {
    if (spec.align === "points" && spec.sources.every((s) => Array.isArray(s.points) && s.points.length >= 2)) {
      const own = spec.sources.map((s, k) => s.points.map(([x, y]) => [x - boxes[k][0], y - boxes[k][1]]));
      return { matrices: own.map((points) => fitPoints(points, own[0])), note: `Aligned on ${own[0].length} points picked on each sheet.` };
    }
    if (spec.align === "none") return { matrices: read.map(() => [1, 0, 0, 1, 0, 0]), note: "Aligned at the page corners." };
    const extents = [];
    for (const [k, s] of read.entries()) {
      const page = await s.doc.getPage(s.index + 1);
      const { canvas, viewport } = await drawSheet(pdfjs, page, EXTENT_DPI / 72);
      const { width, height } = canvas;
      const box = extentOf(inkOf(canvas.getContext("2d").getImageData(0, 0, width, height).data, width, height, SENSITIVITY.medium.ink), width, height);
      if (!box) { extents.push(null); continue; }
      const [ax, ay] = viewport.convertToPdfPoint(box[0], box[3]), [bx, by] = viewport.convertToPdfPoint(box[2], box[1]);
      extents.push([ax - boxes[k][0], ay - boxes[k][1], bx - boxes[k][0], by - boxes[k][1]]);
    }
    return { matrices: extents.map((e) => extentMatrix(e, extents[0])), note: "Aligned by the drawings' extents." };
  }

  /** The overlay sheet on `target` (pdf-lib): each embedded page in its colour group, multiplied. */
  function overlaySheet(target, page, embedded, colours, matrices) {
    const { context } = target;
    const [w, h] = [embedded[0].width, embedded[0].height];
    page.setSize(w, h);
    const screen = context.obj({ BM: "Screen" }), multiply = context.obj({ BM: "Multiply" });
    const groups = {};
    embedded.forEach((e, k) => {
      const [r, g, b] = colours[k];
      const ops = `1 1 1 rg 0 0 ${num(w)} ${num(h)} re f q ${matrices[k].map(num).join(" ")} cm /P Do Q /S gs ${r} ${g} ${b} rg 0 0 ${num(w)} ${num(h)} re f`;
      groups["G" + k] = context.register(context.flateStream(ops, {
        Type: "XObject", Subtype: "Form", BBox: [0, 0, w, h],
        Group: { S: "Transparency", CS: "DeviceRGB", I: true },
        Resources: { XObject: { P: e.ref }, ExtGState: { S: screen } },
      }));
    });
    page.node.set(PDFName.of("Resources"), context.obj({ XObject: groups, ExtGState: { M: multiply } }));
    const content = Object.keys(groups).map((g) => `q /M gs /${g} Do Q`).join("\n");
    page.node.set(PDFName.of("Contents"), context.register(context.flateStream(content)));
  }

  /**
   * Lays the spec's sources ({ page, color, file, url? (another file's address), points? }) over
   * one another on a new sheet of `target`, made by `place(page)`: answers its label and note.
   */
  async function compose(r, spec, target, mine, place) {
    const sources = (spec.sources || []).slice(0, 4);
    if (sources.length < 2) throw new Error("Two sheets or more are needed for an overlay.");
    const read = [], embedded = [], boxes = [];
    for (const [k, source] of sources.entries()) {
      step(r, "", k, sources.length);
      const s = await sourceOf(source);
      const lib = s.f ? await loaded(PDFDocument.load(s.f.bytes, { updateMetadata: false })) : await mine();
      const page = lib.getPage(s.index);
      const [left, bottom, right, top] = boxesOf(page).shown;
      embedded.push(await target.embedPage(page, { left, bottom, right, top }));
      boxes.push([left, bottom]);
      read.push(s);
    }
    step(r, "Aligning the sheets…", sources.length, sources.length);
    const { matrices, note } = await alignment({ ...spec, sources }, read, boxes);
    const names = read.map((s) => s.name);
    const label = "Overlay of " + (names.length > 2 ? names.slice(0, -1).join(", ") + " and " + names[names.length - 1] : names.join(" and "));
    overlaySheet(target, place(), embedded, sources.map((s) => colour(s.color)), matrices);
    return { label, note };
  }

  async function render(spec = {}, options = {}) {
    if (!state.doc) throw new Error("No document is open.");
    const r = run = { cancelled: false };
    let mine = null;
    const editable = () => (mine ??= loaded(ctx.editable()));
    try {
      if (options.preview || spec.output === "save") {
        const target = await PDFDocument.create();
        const made = await compose(r, spec, target, editable, () => target.addPage());
        const bytes = await target.save();
        if (r.cancelled) throw new Error("The overlay was cancelled.");
        if (!options.preview) {
          const answer = await fetch(spec.exportUrl + "?export", { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
          if (!answer.ok) throw new Error((await answer.text()) || `The overlay couldn't be written (HTTP ${answer.status}).`);
          return made;
        }
        const doc = await ctx.otherPdf(bytes);
        try {
          const page = await doc.getPage(1);
          const base = page.getViewport({ scale: 1 });
          const { canvas } = await drawSheet(pdfjs, page, PREVIEW_PX / Math.max(base.width, base.height));
          return { ...made, png: canvas.toDataURL("image/png") };
        } finally {
          doc.destroy();
        }
      }
      // Inserted after the first sheet, when it is one of this document's; else after the one shown.
      const first = spec.sources && spec.sources[0];
      const at = 1 + (first && !first.url ? Math.min(Math.max(0, Math.trunc(first.page) || 0), state.pageCount - 1) : state.pageIndex);
      const target = await editable();
      let made = null;
      const result = await insertSheets(target, model.pages.map((p) => p.label), at, async (pdf) => {
        let page = null;
        made = await compose(r, spec, pdf, editable, () => (page = PDFPage.create(pdf)));
        return [{ page, label: made.label }];
      });
      if (r.cancelled) throw new Error("The overlay was cancelled.");
      await ctx.replaceDocument(result.bytes, result.order, "overlay", { current: at });
      return made;
    } finally {
      if (run === r) run = null;
    }
  }

  return {
    overlayPages: {
      /** The overlay of spec ({ sources, align: "auto" | "none" | "points", output: "insert" |
       *  "save", exportUrl }): with { preview: true } its picture ({ png, label, note }), else
       *  inserted after the first sheet or written to exportUrl ({ label, note }). */
      render,
      /** One sheet ({ page, url? }) drawn `maxSize` pixels on its longer side, to pick points on:
       *  { png, width, height, transform (its pixels to the sheet's PDF space), name, pageCount }. */
      async sourceImage(source = {}, maxSize = 800) {
        if (!state.doc) throw new Error("No document is open.");
        const s = await sourceOf(source);
        const page = await s.doc.getPage(s.index + 1);
        const base = page.getViewport({ scale: 1 });
        const { canvas, viewport } = await drawSheet(pdfjs, page, Math.max(1, Number(maxSize) || 800) / Math.max(base.width, base.height));
        return { png: canvas.toDataURL("image/png"), width: canvas.width, height: canvas.height,
          transform: pdfjs.Util.inverseTransform(viewport.transform), name: s.name, pageCount: s.doc.numPages };
      },
      /** Stops the run under way. */
      cancel() {
        if (run) run.cancelled = true;
      },
      /** Lets the other files read for the overlay go. */
      release() {
        for (const reading of files.values()) reading.then((f) => f.doc.destroy(), () => {});
        files.clear();
      },
    },
  };
}
