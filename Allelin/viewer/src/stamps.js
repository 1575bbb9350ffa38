// Stamps (Stamps.cs): the library the page ships (stampLibrary), placing a stamp with the stamp
// tool, Update Fields (restamp) and a PDF page made into a stamp (pdfStampEntry).
//
// A tool entry is { type: "stamp", name, style, preset }, the preset one of
//   { stamp: { title, subtitle, fields, shape, colour } }             a text stamp,
//   { picture: "data:image/png;base64,…", aspect, date? }            a picture (a signature),
//   { picture, aspect, pdf: { data, page, width, height } }          a PDF page (data: a one-page
//                                                                    PDF as base64, for Save).
// A placed stamp is a markup of type "stamp" with geometry { rect } and, for a text stamp,
// `stamp` = its template and the `values` its fields were filled with when placed (restamp fills
// them again); for a picture, `picture` (and `pdf` for a PDF page). Its contents are its lines.

import { turn } from "./sheetops.js";

const vendor = (path) => new URL("vendor/pdfjs/" + path, import.meta.url).href;

/** The fields a stamp can carry, as Stamps.Fields names them. */
export const FIELDS = { date: "Date", time: "Time", author: "Author", file: "File", sheet: "Sheet", page: "Page" };

const GREEN = "#2E7D32", RED = "#D32F2F", BLUE = "#1565C0", ORANGE = "#EF6C00", BLACK = "#212121";
const BY = "by {author} on {date}";

/** The stamps the page ships, APPROVED first (the picker's fallback). */
export const LIBRARY = [
  ["APPROVED", GREEN, BY], ["APPROVED AS NOTED", GREEN, BY], ["REVISE AND RESUBMIT", ORANGE, BY],
  ["REJECTED", RED, BY], ["REVIEWED", BLUE, BY], ["RECEIVED", BLUE, "{date} {time}"],
  ["FOR CONSTRUCTION", BLUE, "", "double"], ["NOT FOR CONSTRUCTION", RED, "", "double"],
  ["PRELIMINARY", ORANGE, "", "box"], ["DRAFT", BLUE, "", "box"], ["AS BUILT", BLACK, "{date}"],
  ["VOID", RED, "", "oval"], ["CONFIDENTIAL", RED, "", "box"], ["COMPLETED", GREEN, "{date}"],
].map(([title, colour, subtitle, shape = "rounded"]) => ({
  type: "stamp", name: title, style: { stroke: colour, color: colour },
  preset: { stamp: { title, subtitle, fields: [], shape, colour } },
}));

/** The title size of a stamp placed without one, in points. */
export const TITLE_SIZE = 18;
/** A picture placed with a click is this wide, in points. */
export const PICTURE_WIDTH = 144;

/** The date as stamps write it: "13 Dec 2025". */
export const stampDate = (at) => at.toLocaleDateString("en-GB", { day: "numeric", month: "short", year: "numeric" });

/** What a stamp's fields are filled with now: the date, time, author, file, sheet and page. */
export function fieldValues(at, { author, file, sheet, page }) {
  const time = at.toLocaleTimeString("en-GB", { hour: "2-digit", minute: "2-digit" });
  return { date: stampDate(at), time, author: author || "", file: file || "", sheet: sheet || "", page: String(page) };
}

/** A text stamp's lines: its title, its subtitle with the fields filled in, one line a field. */
export function stampLines(stamp) {
  const values = stamp.values || {};
  const fill = (text) => String(text || "").replace(/\{(\w+)\}/g, (all, key) => (key in FIELDS ? values[key] || "" : all));
  const subtitle = fill(stamp.subtitle).replace(/\s+/g, " ").trim();
  return [String(stamp.title || ""), ...(subtitle ? [subtitle] : []),
    ...(stamp.fields || []).filter((f) => f in FIELDS).map((f) => `${FIELDS[f]}: ${values[f] || ""}`)];
}

/** The box [width, height] round a text stamp's lines, `measure(text, size, bold)` giving widths. */
export function stampBox(lines, size, measure) {
  const small = Math.max(7, size / 2), pad = size * 0.6;
  const widths = lines.map((line, i) => measure(line, i ? small : size, i === 0));
  return [Math.max(...widths) + 2 * pad, size * 1.2 + (lines.length - 1) * small * 1.25 + pad];
}

/** [x0, y0, x1, y1] of a box: the dragged one (its shape kept to `aspect` when given), else
 *  `size` centred on the click; size and aspect as seen on a sheet turned `rotation` degrees. */
export function placeRect(from, to, size, aspect, rotation = 0) {
  const turned = turn(rotation) % 180;
  const [w, h] = turned ? [size[1], size[0]] : size;
  if (Math.abs(to[0] - from[0]) < 4 && Math.abs(to[1] - from[1]) < 4)
    return [from[0] - w / 2, from[1] - h / 2, from[0] + w / 2, from[1] + h / 2];
  const x0 = Math.min(from[0], to[0]), x1 = Math.max(from[0], to[0]);
  let y0 = Math.min(from[1], to[1]), y1 = Math.max(from[1], to[1]);
  if (aspect) y0 = y1 - (x1 - x0) * (turned ? aspect : 1 / aspect);
  return [x0, y0, x1, y1];
}

export function api(ctx) {
  const { model, state } = ctx;
  let from = null;
  const measurer = document.createElement("canvas").getContext("2d");
  const measure = (text, size, bold) => {
    measurer.font = `${bold ? "bold " : ""}${size}px Helvetica, Arial, sans-serif`;
    return measurer.measureText(text).width;
  };
  const values = (page) => fieldValues(new Date(), {
    author: model.author, file: state.name, sheet: (model.pages[page] || {}).label || String(page + 1), page: page + 1,
  });
  const text = (m) => stampLines(m.stamp).join("\n");

  /** The markups a stamp puts down, from `from` to `to` (the same point for a click). */
  function made(p, to) {
    const page = state.pageIndex, look = ctx.toolLook("stamp");
    const opacity = look.opacity ?? 1;
    if (p.stamp) {
      const colour = p.stamp.colour || look.stroke || "#D32F2F";
      const stamp = { ...p.stamp, values: values(page) };
      const lines = stampLines(stamp), size = look.fontSize || TITLE_SIZE;
      const rect = placeRect(from, to, stampBox(lines, size, measure), 0, state.page.rotate);
      return [model.make("stamp", page, { rect }, { stroke: colour, color: colour, width: 2, opacity, fontSize: size },
        { subject: stamp.title, contents: lines.join("\n"), stamp })];
    }
    const aspect = Number(p.aspect) || 1;
    const rect = placeRect(from, to, [PICTURE_WIDTH, PICTURE_WIDTH / aspect], aspect, state.page.rotate);
    const extra = { subject: p.signature ? "Signature" : "Stamp", picture: p.picture, ...(p.pdf ? { pdf: p.pdf } : {}) };
    const out = [model.make("stamp", page, { rect }, { opacity }, extra)];
    if (p.date) {
      const size = 10, h = rect[3] - rect[1], w = measure(p.date, size) + 4;
      const box = [rect[2] + 6, rect[1] + h / 2 - size * 0.7, rect[2] + 6 + w, rect[1] + h / 2 + size * 0.7];
      out.push(model.make("text", page, { rect: box },
        { color: p.ink || "#000000", fontSize: size, align: "left", valign: "middle", margin: 0, border: false },
        { contents: p.date }));
    }
    return out;
  }

  // The stamp the tool was put up with (setTool's preset), else the library's first.
  ctx.toolHandlers.set("stamp", {
    down(pt) { from = pt; },
    move() {},
    up(pt) {
      if (!from || !state.page) return;
      const p = ctx.tool && ctx.tool.options && ctx.tool.options.preset;
      const marks = made(p && (p.stamp || p.picture) ? p : LIBRARY[0].preset, pt);
      from = null;
      model.change("edit", () => marks.forEach((m) => model.put(m)));
    },
    cancel() { from = null; },
  });

  /** Opens a PDF and makes one of its pages a stamp: a one-page PDF for Save, a picture of it
   *  no bigger than the stamp box for the screen. */
  async function pdfStampEntry(url, options = {}) {
    const answer = await fetch(url);
    if (!answer.ok) throw new Error(`That PDF couldn't be read (HTTP ${answer.status}).`);
    const bytes = new Uint8Array(await answer.arrayBuffer());
    const doc = await ctx.pdfjs.getDocument({ data: bytes.slice(), cMapUrl: vendor("cmaps/"), cMapPacked: true,
      standardFontDataUrl: vendor("standard_fonts/"), wasmUrl: vendor("wasm/"), iccUrl: vendor("iccs/") }).promise;
    try {
      const pages = doc.numPages;
      const number = Math.min(Math.max(1, Math.floor(Number(options.page)) || 1), pages);
      const page = await doc.getPage(number);
      const natural = page.getViewport({ scale: 1 });
      const viewport = page.getViewport({ scale: Math.min(900 / natural.width, 600 / natural.height) });
      const canvas = document.createElement("canvas");
      canvas.width = Math.max(1, Math.round(viewport.width));
      canvas.height = Math.max(1, Math.round(viewport.height));
      await page.render({ canvasContext: canvas.getContext("2d"), viewport, background: "rgba(0,0,0,0)" }).promise;
      const picture = canvas.toDataURL("image/png");
      const source = await ctx.PDFDocument.load(bytes, { ignoreEncryption: true });
      const one = await ctx.PDFDocument.create();
      const [copied] = await one.copyPages(source, [number - 1]);
      one.addPage(copied);
      const pdf = { data: await one.saveAsBase64(), page: number, width: natural.width, height: natural.height };
      const entry = { type: "stamp", name: String(options.name || "PDF Stamp"),
        preset: { picture, aspect: natural.width / natural.height, pdf } };
      return { entry, page: number, pages, picture };
    } finally {
      doc.destroy();
    }
  }

  return {
    /** The library as JSON text (the programs read a string). */
    stampLibrary: () => JSON.stringify(LIBRARY),
    pdfStampEntry,
    /** Update Fields: fills the selected stamps' fields in again, now, as one step. */
    restamp() {
      const stamps = model.selected().filter((m) => m.stamp && !m.locked);
      model.change("edit", () => {
        for (const m of stamps) model.update(m.id, (s) => { s.stamp.values = values(s.page); s.contents = text(s); });
      });
    },
  };
}
