// Reading a sheet for the spaces and links: its text as runs (read once for each document) and
// as lines, and its rooms: the sheet drawn without its annotations, each line of text that may
// name a room is a seed, and the white around it, filled up to the walls, is the room (one that
// runs out to the sheet's edge or over much of it is no room). The room's outline is traced round
// what was filled and thinned to its corners.

import { pageText, rectsFor, runFromItem } from "./hits.js";
import { drawSheet } from "./compare.js";
import { simplify } from "./fill.js";

const read = new WeakMap();

/** A sheet's text as runs (hits.js), read from pdf.js once for each document; the white space
 *  pdf.js puts for a gap is left out, so words far apart on a line read as lines of their own. */
export function sheetRuns(doc, index) {
  if (!read.has(doc)) read.set(doc, new Map());
  const sheets = read.get(doc);
  if (!sheets.has(index)) {
    sheets.set(index, doc.getPage(index + 1).then((page) => page.getTextContent())
      .then((content) => content.items.filter((item) => item.str && item.str.trim()).map((item) => runFromItem(item, content.styles))));
  }
  return sheets.get(index);
}

/** The runs read as lines: [{ text, box: [x0, y0, x1, y1] }] in PDF space. */
export function textLines(runs) {
  const { text, spans } = pageText(runs);
  const lines = [];
  let start = 0;
  for (const part of text.split("\n")) {
    const end = start + part.length;
    const rects = rectsFor(spans, start, end);
    if (part.trim() && rects.length) {
      lines.push({ text: part.trim().replace(/\s+/g, " "), box: [Math.min(...rects.map((r) => r[0])), Math.min(...rects.map((r) => r[1])),
        Math.max(...rects.map((r) => r[2])), Math.max(...rects.map((r) => r[3]))] });
    }
    start = end + 1;
  }
  return lines;
}

/** A line that can name a room: letters or a number, not a sheet reference ("SEE A-102", "3/A-201"). */
export const namesRoom = (text) => /[A-Za-z0-9]/.test(text) && text.length <= 40 && !/\bsee\b|\d\s*\/\s*[A-Za-z]/i.test(text);

// The eight neighbours clockwise from the west, y running down.
const AROUND = [[-1, 0], [-1, -1], [0, -1], [1, -1], [1, 0], [1, 1], [0, 1], [-1, 1]];

/** Fills the white (mask 0) reached from (x, y) with `id` in `owner`: answers how many pixels,
 *  the box round them, and whether the fill reached the edge. */
export function fill(mask, w, h, owner, id, x, y) {
  const stack = [y * w + x];
  owner[y * w + x] = id;
  let count = 0, edge = false;
  const box = [x, y, x, y];
  while (stack.length) {
    const i = stack.pop();
    count++;
    const px = i % w, py = (i - px) / w;
    if (px === 0 || py === 0 || px === w - 1 || py === h - 1) edge = true;
    if (px < box[0]) box[0] = px; else if (px > box[2]) box[2] = px;
    if (py < box[1]) box[1] = py; else if (py > box[3]) box[3] = py;
    for (const j of [px > 0 ? i - 1 : -1, px < w - 1 ? i + 1 : -1, py > 0 ? i - w : -1, py < h - 1 ? i + w : -1]) {
      if (j >= 0 && !mask[j] && !owner[j]) {
        owner[j] = id;
        stack.push(j);
      }
    }
  }
  return { count, box, edge };
}

/** The outline of the pixels `id` owns round their first one (Moore's tracing), pixel centres. */
export function trace(owner, w, h, id) {
  const first = owner.indexOf(id);
  const start = [first % w, Math.floor(first / w)];
  const own = (x, y) => x >= 0 && y >= 0 && x < w && y < h && owner[y * w + x] === id;
  const out = [start];
  let p = start, from = 0, firstTurn = -1;
  for (let steps = 0; steps < 4 * w * h; steps++) {
    let found = -1;
    for (let k = 1; k <= 8 && found < 0; k++) {
      const d = (from + k) % 8;
      if (own(p[0] + AROUND[d][0], p[1] + AROUND[d][1])) found = d;
    }
    if (found < 0) break;
    if (p === start && steps > 0 && found === firstTurn) break;
    if (steps === 0) firstTurn = found;
    const next = [p[0] + AROUND[found][0], p[1] + AROUND[found][1]];
    const back = AROUND[(found + 7) % 8];
    const b = [p[0] + back[0], p[1] + back[1]];
    from = AROUND.findIndex(([dx, dy]) => next[0] + dx === b[0] && next[1] + dy === b[1]);
    p = next[0] === start[0] && next[1] === start[1] ? start : next;
    if (p !== start) out.push(p);
  }
  return out.map(([x, y]) => [x + 0.5, y + 0.5]);
}

/**
 * The rooms of a drawn sheet as a mask (1 where there is ink, w by h pixels) and the lines of
 * text that may name them (boxes in pixels, y down): for each room, the names of the lines in it
 * (top to bottom) and its outline. A fill that reaches the edge, takes more than `most` of the
 * sheet, is less than `least` times the area of its lines or less than `across` lines high or
 * wide (a title block's cell) is no room.
 */
export function rooms(mask, w, h, labels, { most = 0.4, least = 8, across = 5 } = {}) {
  const owner = new Int32Array(w * h);
  const found = new Map();
  labels.forEach((label, n) => {
    const [x0, y0, x1, y1] = label.box.map(Math.round);
    const cx = Math.round((x0 + x1) / 2), cy = Math.round((y0 + y1) / 2);
    const seeds = [[x0 - 2, cy], [x1 + 2, cy], [cx, y0 - 2], [cx, y1 + 2], [cx, cy]];
    const seed = seeds.find(([x, y]) => x >= 0 && y >= 0 && x < w && y < h && !mask[y * w + x]);
    if (!seed) return;
    const at = seed[1] * w + seed[0];
    let id = owner[at];
    if (!id) {
      id = n + 1;
      found.set(id, { ...fill(mask, w, h, owner, id, seed[0], seed[1]), labels: [] });
    }
    found.get(id).labels.push(label);
  });
  const out = [];
  for (const [id, room] of found) {
    const text = room.labels.reduce((sum, l) => sum + (l.box[2] - l.box[0]) * (l.box[3] - l.box[1]), 0);
    const high = Math.max(...room.labels.map((l) => l.box[3] - l.box[1]));
    const small = Math.min(room.box[2] - room.box[0], room.box[3] - room.box[1]) < across * high;
    if (room.edge || room.count > most * w * h || room.count < least * text || small) continue;
    const names = room.labels.sort((a, b) => a.box[1] - b.box[1] || a.box[0] - b.box[0]).map((l) => l.text);
    out.push({ name: names.join(" "), outline: simplify(trace(owner, w, h, id), 1.5), pixels: room.count });
  }
  return out;
}

/** The rooms of a sheet (rooms()), their outlines in PDF space. */
export async function findRooms(ctx, index) {
  const page = await ctx.state.doc.getPage(index + 1);
  const base = page.getViewport({ scale: 1 });
  const { canvas, viewport: view } = await drawSheet(ctx.pdfjs, page, Math.min(2, 1600 / Math.max(base.width, base.height)));
  const w = canvas.width, h = canvas.height;
  const pixels = canvas.getContext("2d").getImageData(0, 0, w, h).data;
  const mask = new Uint8Array(w * h);
  for (let i = 0; i < mask.length; i++) mask[i] = pixels[4 * i] + pixels[4 * i + 1] + pixels[4 * i + 2] < 480 ? 1 : 0;
  const labels = textLines(await sheetRuns(ctx.state.doc, index)).filter((l) => namesRoom(l.text)).map((l) => {
    const [a, b] = [view.convertToViewportPoint(l.box[0], l.box[1]), view.convertToViewportPoint(l.box[2], l.box[3])];
    return { text: l.text, box: [Math.min(a[0], b[0]), Math.min(a[1], b[1]), Math.max(a[0], b[0]), Math.max(a[1], b[1])] };
  });
  return rooms(mask, w, h, labels).map((room) => ({ name: room.name, points: room.outline.map(([x, y]) => view.convertToPdfPoint(x, y)) }));
}
