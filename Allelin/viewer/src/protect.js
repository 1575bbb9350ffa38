// Redaction and recognized text (OCR), as the program calls them:
// - redaction (window.allelin.redact): marks ("redact" markups) over the selected text of the
//   drawing (markText), over an area drawn with the Redact tool (markArea), over every text hit
//   of a search (markSearch); how many there are (count); what the document carries that marks
//   don't reach, read before applying (embeddedFiles, searches); and apply, which takes what lies
//   under the marks out of the PDF (redact.js), paints the marks in their places and writes the
//   document (replace) or a copy (through the document scheme's export PUT);
// - OCR (window.allelin.ocr): the sheets to read (candidates), the words the program's engine
//   read of them (setWords), kept beside the file (sidecar, handed back with preload), shown
//   over the sheet (showOverlay), found by the search (ctx.ocrWords) and selected as text
//   (ctx.ocrText, for the sheet's text layer), written into the PDF as an invisible text layer
//   (embed); with the automatic reading on (setAuto), the sheets without text are asked for
//   ("ocrWanted"); the program hears "ocrEdited" when words a run kept change here.

import { bounds } from "./geometry.js";
import { lineBoxes } from "./sheettext.js";
import { writePdf } from "./save.js";
import { attachments, finishImages, markOps, pageFont, paintOver, redactPage, removeAttachments, removeMetadata,
  removeSearchIndexes, searchIndexes, sweep } from "./redact.js";
import { cleanWords, readSidecar, sidecarText, textContent, textLayer, titleRegion, wordsOutside } from "./ocr.js";

const SVG = "http://www.w3.org/2000/svg";

const isMark = (m) => m.type === "redact" && m.geometry && Array.isArray(m.geometry.rect);
const holds = (a, b) => a && a[0] <= b[0] + 0.5 && a[1] <= b[1] + 0.5 && a[2] >= b[2] - 0.5 && a[3] >= b[3] - 0.5;

export function api(ctx) {
  const { model, post, state, events, pdflib, PDFDocument, paper, canvas } = ctx;
  /** Each document's sheets' own text, as read: doc → Map(index → Promise<string>), and the
   *  texts read so far: doc → Map(index → string). */
  const reading = new WeakMap(), texts = new WeakMap();
  /** What the document carries beside its sheets, read once a mark is made: { doc, files, searches }. */
  let extras = { doc: null, files: [], searches: [] };
  let pending = null, auto = false, overlayOn = false;
  /** The recognized words of the sheets read: sheet → { words, engine, dpi, region, keep }. */
  let read = new Map();

  const entry = (i) => read.get(i) || null;
  const identity = () => Array.from({ length: state.pageCount }, (_, i) => i);

  /** A sheet's own text (its words as pdf.js reads them), read once a document. */
  function ownText(doc, i) {
    if (!reading.has(doc)) { reading.set(doc, new Map()); texts.set(doc, new Map()); }
    const list = reading.get(doc);
    if (!list.has(i)) {
      list.set(i, doc.getPage(i + 1).then((p) => p.getTextContent()).then((t) => {
        const text = t.items.map((item) => item.str || "").join(" ");
        texts.get(doc).set(i, text);
        return text;
      }));
    }
    return list.get(i);
  }

  /** Reads the own text of the sheets with recognized words, so the search knows at once which
   *  of them the PDF holds. */
  const readWorded = (doc) => Promise.all([...read.keys()].map((i) => ownText(doc, i)));

  /** Whether the sheet's own text already holds its recognized words (written in by embed). */
  const written = (text, words) => {
    const own = new Set(text.split(/\s+/).filter(Boolean));
    return words.length > 0 && words.filter((w) => own.has(w.text)).length >= 0.8 * words.length;
  };

  /** The recognized words the search and the text layer take: none where the PDF holds them. */
  ctx.ocrWords = (i) => {
    const sheet = entry(i);
    if (!sheet || !state.doc) return null;
    const text = texts.has(state.doc) ? texts.get(state.doc).get(i) : undefined;
    if (text === undefined) { ownText(state.doc, i); return sheet.words; }
    return written(text, sheet.words) ? null : sheet.words;
  };

  /** The recognized words as text content for the sheet's text layer ({ items, styles }), in
   *  the shown viewport's mapping. */
  ctx.ocrText = (i, viewport) => {
    const words = ctx.ocrWords(i);
    return words && words.length ? textContent(words, ([x, y]) => viewport.convertToPdfPoint(x * viewport.scale, y * viewport.scale)) : null;
  };

  /** A sheet's mapping from its top-left points (as drawn) to PDF space. */
  async function mapping(i) {
    const viewport = (await state.doc.getPage(i + 1)).getViewport({ scale: 1 });
    return ([x, y]) => viewport.convertToPdfPoint(x, y);
  }

  // ---- the overlay of recognized words ----
  const layer = document.createElementNS(SVG, "svg");
  layer.style.cssText = "position:absolute;pointer-events:none;z-index:4";
  paper.append(layer);
  function drawOverlay() {
    const sheet = overlayOn && state.viewport ? entry(state.pageIndex) : null;
    Object.assign(layer.style, { left: canvas.offsetLeft + "px", top: canvas.offsetTop + "px", width: canvas.style.width, height: canvas.style.height });
    const k = state.viewport ? state.viewport.scale : 1;
    layer.replaceChildren(...(sheet ? sheet.words : []).map((w) => {
      const r = document.createElementNS(SVG, "rect");
      for (const [key, v] of Object.entries({ x: w.x * k, y: w.y * k, width: w.w * k, height: w.h * k,
        fill: "rgba(0,120,255,0.12)", stroke: "#0078ff", "stroke-width": 1 })) r.setAttribute(key, v);
      const title = document.createElementNS(SVG, "title");
      title.textContent = w.text;
      r.append(title);
      return r;
    }));
  }
  events.on("shown", drawOverlay);

  /** The sheets with no text of their own and none recognized, for the automatic reading. */
  async function askForReading() {
    const doc = state.doc;
    const pages = [];
    for (let i = 0; doc && i < doc.numPages; i++) {
      if (entry(i)) continue;
      const text = await ownText(doc, i);
      if (doc !== state.doc) return;
      if (!text.trim()) pages.push(i);
    }
    if (auto && pages.length) post({ type: "ocrWanted", pages });
  }

  /** Reads what the document carries beside its sheets, for the question before applying. */
  async function readExtras() {
    const doc = state.doc;
    extras = { doc, files: [], searches: [] };
    try {
      const pdf = await PDFDocument.load(await doc.getData(), { updateMetadata: false });
      if (doc !== state.doc) return;
      const label = (i) => "sheet " + ((model.pages[i] && model.pages[i].label) || String(i + 1));
      extras = { doc, files: attachments(pdf, label), searches: searchIndexes(pdf) };
    } catch (error) {
      post({ type: "log", text: "redaction: " + ((error && error.message) || error) });
    }
  }

  events.on("open", async (doc) => {
    extras = { doc: null, files: [], searches: [] };
    read = new Map([...(pending || [])].filter(([i]) => i < doc.numPages));
    pending = null;
    await readWorded(doc);
    if (model.markups.some(isMark)) readExtras();
    if (auto) askForReading();
  });

  // The words follow their sheets when the sheets change (and back on undo).
  events.on("pages", ({ order }) => {
    const was = read;
    read = new Map(order.flatMap((from, i) => (was.has(from) ? [[i, was.get(from)]] : [])));
    readWorded(state.doc);
  });

  model.on(() => {
    if (state.doc && extras.doc !== state.doc && model.markups.some(isMark)) readExtras();
  });

  /** A picture's pixels, drawn by pdf.js from a one-page PDF that shows only it, one pixel a
   *  point ({ width, height, data: RGBA }). */
  async function decodeImage(pdf, stream) {
    const size = (key) => stream.dict.lookup(pdflib.PDFName.of(key)).asNumber();
    const width = size("Width"), height = size("Height");
    const mini = await PDFDocument.create();
    const ref = mini.context.register(pdflib.PDFObjectCopier.for(pdf.context, mini.context).copy(stream));
    const page = mini.addPage([width, height]);
    const name = page.node.newXObject("Im", ref);
    page.node.addContentStream(mini.context.register(mini.context.stream(`q ${width} 0 0 ${height} 0 0 cm ${name.asString()} Do Q`)));
    return ctx.withPdf(await mini.save(), async (doc) => {
      const sheet = await doc.getPage(1);
      const c = document.createElement("canvas");
      c.width = width;
      c.height = height;
      const g = c.getContext("2d", { willReadFrequently: true });
      await sheet.render({ canvasContext: g, viewport: sheet.getViewport({ scale: 1 }), background: "rgba(0,0,0,0)" }).promise;
      return { width, height, data: g.getImageData(0, 0, width, height).data };
    });
  }

  /** The marks' look: the Redact tool's, what the program gives laid over it. */
  const markLook = (style) => ({ ...(ctx.toolStyles.get("redact") || {}), ...(style && typeof style === "object" ? style : {}) });

  return {
    redact: {
      /** How many redaction marks the document has. */
      count: () => model.markups.filter(isMark).length,

      /** Marks the selected text of the drawing, a mark a line, as one step; the selection goes.
       *  Answers the marks' ids (none with no text selected). */
      markText(style) {
        const selection = document.getSelection();
        if (!state.viewport || !ctx.selectedText || !ctx.selectedText()) return [];
        const rects = [];
        for (let i = 0; i < selection.rangeCount; i++) rects.push(...selection.getRangeAt(i).getClientRects());
        const look = markLook(style);
        const made = model.change("add", () => lineBoxes(rects).map((r) => {
          const pts = [[r.left, r.top], [r.right, r.top], [r.right, r.bottom], [r.left, r.bottom]].map(([x, y]) => ctx.toPdf({ clientX: x, clientY: y }));
          const xs = pts.map((p) => p[0]), ys = pts.map((p) => p[1]);
          return model.put(model.make("redact", state.pageIndex, { rect: [Math.min(...xs), Math.min(...ys), Math.max(...xs), Math.max(...ys)] }, look));
        }));
        selection.removeAllRanges();
        return made.map((m) => m.id);
      },

      /** Puts the Redact tool up, its marks in `style`: an area dragged on the sheet is marked. */
      markArea(style) {
        ctx.toolStyles.set("redact", markLook(style));
        window.allelin.setTool("redact");
      },

      /** A mark over every text hit of the search (query q, options o), in `style`, where no mark
       *  covers it yet; one step. Answers { marked }. */
      async markSearch(q, o = {}, style = null) {
        if (!state.doc || typeof ctx.findText !== "function") return { marked: 0 };
        const hits = (await ctx.findText(q, o || {})).filter((h) => h.kind === "text");
        const look = markLook(style);
        let marked = 0;
        model.change("add", () => {
          for (const hit of hits)
            for (const rect of hit.rects || []) {
              if (model.markups.some((m) => isMark(m) && m.page === hit.page && holds(bounds(m), rect))) continue;
              model.put(model.make("redact", hit.page, { rect }, look));
              marked++;
            }
        });
        return { marked };
      },

      /** The document's embedded files ([{ name, size, where }], JSON), as read once a mark was made. */
      embeddedFiles: () => JSON.stringify(extras.doc === state.doc ? extras.files : []),

      /** The search indexes the document keeps of its words (their names, JSON). */
      searches: () => JSON.stringify(extras.doc === state.doc ? extras.searches : []),

      /**
       * Applies the marks (o: { replace, removeMetadata, removeEmbeddedFiles }): what lies under
       * them taken out of the PDF and the marks painted in their places; the document's search
       * indexes go too, its metadata and embedded files when asked. With `replace` the open
       * document becomes the redacted one (one undo step, the marks gone from the model) and is
       * saved; else the redacted copy, with the other markups, is written where the program set
       * the export. Answers what was done ({ marks, sheets, text, images, paths, metadata, files }).
       */
      async apply(o = {}) {
        if (!state.doc) throw new Error("No document is open.");
        const marks = model.markups.filter((m) => isMark(m) && m.page < state.pageCount);
        if (!marks.length) throw new Error("There are no redaction marks to apply.");
        const pdf = await ctx.editable();
        const pages = pdf.getPages();
        const font = await pdf.embedFont(pdflib.StandardFonts.Helvetica);
        const sheets = new Map();
        for (const m of marks) sheets.set(m.page, [...(sheets.get(m.page) || []), m]);
        const report = { marks: marks.length, sheets: sheets.size, text: 0, images: 0, paths: 0, metadata: false, files: 0 };
        const jobs = [];
        for (const [index, list] of sheets) {
          const done = redactPage(pdf, pages[index], list.map(bounds));
          report.text += done.text;
          report.images += done.images;
          report.paths += done.paths;
          jobs.push(...done.jobs);
          paintOver(pdf, pages[index], markOps(list, font, pageFont(pdf, pages[index], font.ref)));
        }
        await finishImages(pdf, jobs, (stream) => decodeImage(pdf, stream));
        if (o.removeMetadata) report.metadata = removeMetadata(pdf);
        if (o.removeEmbeddedFiles) report.files = removeAttachments(pdf);
        removeSearchIndexes(pdf);
        sweep(pdf);
        const bytes = await pdf.save();
        if (!o.replace) {
          // The copy keeps the other markups, as Save writes them.
          const copy = await writePdf(PDFDocument, bytes, Object.assign(Object.create(model), { markups: model.markups.filter((m) => !isMark(m)) }));
          const answer = await fetch(state.url + "?export", { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: copy });
          if (!answer.ok) throw new Error((await answer.text()) || `The copy couldn't be written (HTTP ${answer.status}).`);
          return report;
        }
        const kept = new Map(read);
        await ctx.replaceDocument(bytes, identity(), "redact", { adjust: () => model.remove(marks.map((m) => m.id)) });
        if (ctx.sheetsRedrawn) ctx.sheetsRedrawn([...sheets.keys()]);
        let edited = false;
        for (const [index, list] of sheets) {
          const sheet = entry(index);
          if (!sheet) continue;
          const words = wordsOutside(sheet.words, list.map(bounds), await mapping(index));
          if (words.length !== sheet.words.length) { read.set(index, { ...sheet, words }); edited = true; }
        }
        await readWorded(state.doc);
        if (!(await window.allelin.save())) {
          await model.undo();
          read = kept;
          throw new Error("The redacted document couldn't be written.");
        }
        if (edited) post({ type: "ocrEdited" });
        return report;
      },
    },

    ocr: {
      /** The sheets to read ([{ index, name, width, height, region }], sizes in points as drawn,
       *  the title block's region from the top left): "untexted" those with no text of their
       *  own and no whole sheet recognized, "current" sheet i (else the one shown), "all" every one. */
      async candidates(s, i) {
        const doc = state.doc;
        if (!doc) throw new Error("No document is open.");
        const list = s === "current" ? [Number.isInteger(i) && i >= 0 && i < doc.numPages ? i : state.pageIndex] : Array.from({ length: doc.numPages }, (_, k) => k);
        const out = [];
        for (const index of list) {
          const sheet = entry(index);
          if (s === "untexted" && ((sheet && !sheet.region) || (await ownText(doc, index)).trim())) continue;
          const v = (await doc.getPage(index + 1)).getViewport({ scale: 1 });
          out.push({ index, name: (model.pages[index] && model.pages[index].label) || "", width: v.width, height: v.height, region: titleRegion(v.width, v.height) });
        }
        return out;
      },

      /** Takes the words read of sheet s (o: { engine, region, dpi, keep }); a title block's
       *  words don't replace a whole sheet's. Answers { words }. */
      setWords(s, w, o = {}) {
        const index = Number(s);
        if (!(Number.isInteger(index) && index >= 0 && index < state.pageCount)) throw new Error("No such sheet: " + s);
        const had = entry(index);
        const words = cleanWords(w);
        if (!(o.region && had && !had.region)) {
          read.set(index, { words, engine: String(o.engine || ""), dpi: Number(o.dpi) || 0, region: !!o.region, keep: o.keep !== false });
          if (index === state.pageIndex) ctx.render();
        }
        return { words: words.length };
      },

      /** Writes the words of sheets p into the PDF as an invisible text layer (one undo step);
       *  the program saves it. Answers { sheets, words }. */
      async embed(p) {
        const list = [...new Set(Array.from(p || [], Number))].filter((i) => Number.isInteger(i) && i >= 0 && i < state.pageCount && entry(i));
        if (!list.length) return { sheets: 0, words: 0 };
        const pdf = await ctx.editable();
        const font = await pdf.embedFont(pdflib.StandardFonts.Helvetica);
        const pages = pdf.getPages();
        let count = 0;
        for (const i of list) {
          const { words } = entry(i);
          paintOver(pdf, pages[i], textLayer(words, await mapping(i), font, pageFont(pdf, pages[i], font.ref)));
          count += words.length;
        }
        await ctx.replaceDocument(await pdf.save(), identity(), "ocr");
        await readWorded(state.doc);
        return { sheets: list.length, words: count };
      },

      /** The sidecar's text for the document named n (the words kept), "" with none. */
      sidecar: (n) => sidecarText(n, read),

      /** The sidecar kept beside the document about to open: its words go on its sheets. */
      preload(text) {
        pending = readSidecar(text);
      },

      /** Shows the recognized words over the sheet, or not. */
      showOverlay(on) {
        overlayOn = !!on;
        drawOverlay();
      },

      /** Reads sheets without text as they open (on), asking the program for them ("ocrWanted"). */
      setAuto(on) {
        auto = !!on;
        if (auto && state.doc) askForReading();
      },
    },
  };
}
