// Sheet names read from the drawings: each sheet's number and title in its title block, the
// drawing index (a table of sheet numbers and titles, as on a cover sheet), and the sheets of two
// issues matched by number.
//
// A sheet's text comes as cells: { s, x0, x1, y, size }, a stretch of words on one line in the
// sheet's view space (points from its top left as it is shown, y down to the baseline), cut where
// the gap between words is wide, as between the columns of a table or the boxes of a title block.

import { runFromItem } from "./hits.js";

/** A sheet number: a discipline's letters and a number, "A-101", "A1.01", "S201", "FP-1". */
const NUMBER = /^[A-Z]{1,3}[-.]?\d{1,4}(?:[.-]\d{1,3}){0,2}[A-Z]?$/;
/** Words that look like sheet numbers and aren't ("NO.5", "REV 2"…). */
const NOT_NUMBER = /^(NO|NR|REV|DWG|SHT|PG|FIG|DET|SEC|ITEM|QTY|JOB|PROJ)\b/;
/** The title block's label over or before the sheet number. */
const NUMBER_KEY = /^(?:(?:SHEET|SHT|DWG|DRAWING)\.?\s*(?:NO|NUMBER|NUM|#)\.?:?|SHEET:?|DRAWING:?)$/i;
/** The title block's label over or before the sheet's title. */
const TITLE_KEY = /^(?:(?:SHEET|DRAWING|DWG\.?)\s+)?TITLE:?$/i;

/** Whether words are a sheet number. */
export const isNumber = (s) => {
  const t = String(s || "").trim().toUpperCase();
  return NUMBER.test(t) && !NOT_NUMBER.test(t);
};

/** A sheet number as numbers are compared: no case, spaces, dashes, dots or underscores (as the
 *  program's SheetIndexModel.Key). */
export const numberKey = (s) => String(s || "").replace(/[\s\-._]/g, "").toUpperCase();

/** Runs ({ s, x, y, w, size }, y down) as cells: lines by their baselines, cut at wide gaps. */
function cells(runs) {
  const sorted = runs.filter((r) => r.s && r.s.trim()).sort((a, b) => a.y - b.y || a.x - b.x);
  const lines = [];
  for (const run of sorted) {
    const line = lines.find((l) => Math.abs(l.y - run.y) < Math.max(l.size, run.size) / 2);
    if (line) { line.runs.push(run); line.size = Math.max(line.size, run.size); }
    else lines.push({ y: run.y, size: run.size, runs: [run] });
  }
  const out = [];
  for (const line of lines) {
    let cell = null;
    for (const run of line.runs.sort((a, b) => a.x - b.x)) {
      const gap = cell ? run.x - cell.x1 : Infinity;
      if (gap > 1.5 * Math.max(cell ? cell.size : 0, run.size)) {
        cell = { s: run.s, x0: run.x, x1: run.x + run.w, y: line.y, size: run.size };
        out.push(cell);
      } else {
        cell.s += gap < 0.15 * run.size || /\s$/.test(cell.s) || /^\s/.test(run.s) ? run.s : " " + run.s;
        cell.x1 = Math.max(cell.x1, run.x + run.w);
        cell.size = Math.max(cell.size, run.size);
      }
    }
  }
  for (const c of out) c.s = c.s.replace(/\s+/g, " ").trim();
  return out;
}

/** A pdf.js page's words as cells, and its size as shown ({ cells, size }); words set across the
 *  sheet as it is shown are left out. */
export async function readSheet(page) {
  const viewport = page.getViewport({ scale: 1 });
  const text = await page.getTextContent();
  const runs = [];
  for (const item of text.items) {
    if (!item.str || !item.str.trim()) continue;
    const r = runFromItem(item);
    const [x, y] = viewport.convertToViewportPoint(r.x, r.y);
    const [x1, y1] = viewport.convertToViewportPoint(r.x + r.w * Math.cos(r.a), r.y + r.w * Math.sin(r.a));
    if (x1 >= x && Math.abs(y1 - y) <= 0.1 * Math.max(1, x1 - x)) runs.push({ s: r.s, x, y, w: x1 - x, size: r.h });
  }
  return { cells: cells(runs), size: { width: viewport.width, height: viewport.height } };
}

/** How far into the title block's corner a cell stands: its share across the sheet plus its share
 *  down it (2 at the bottom right). */
const corner = (c, size) => ((c.x0 + c.x1) / 2) / size.width + c.y / size.height;

/** Whether cell `key` labels cell `c`: before it on its line, or over it in its column. */
function labels(key, c) {
  const size = Math.max(key.size, c.size);
  if (Math.abs(key.y - c.y) < size / 2) return key.x1 <= c.x0 + size && c.x0 - key.x1 < 12 * size;
  return c.y > key.y && c.y - key.y < 4 * size && c.x0 < key.x1 + 2 * size && c.x1 > key.x0 - 2 * size;
}

/**
 * A sheet's number and title in its title block, from its cells and its size ({ width, height }
 * as shown): the sheet number labelled as one, else the largest one in the title block's corner
 * (toward the bottom right); the title beside or under its label. Answers { number, title }, ""
 * where none was found.
 */
export function titleBlock(list, size) {
  const biggest = Math.max(1, ...list.map((c) => c.size));
  let best = null, score = -Infinity;
  for (const c of list) {
    if (!isNumber(c.s)) continue;
    const keyed = list.some((k) => k !== c && NUMBER_KEY.test(k.s) && labels(k, c));
    const place = corner(c, size);
    if (!keyed && place < 1.3) continue;
    const s = (keyed ? 2 : 0) + place + 1.5 * c.size / biggest;
    if (s > score) { best = c; score = s; }
  }
  return { number: best ? best.s.toUpperCase() : "", title: title(list, size) };
}

/** The sheet's title: the words beside its label, else the lines under it (up to three). */
function title(list, size) {
  const keys = list.filter((c) => TITLE_KEY.test(c.s)).sort((a, b) => corner(b, size) - corner(a, size));
  const key = keys[0];
  if (!key) return "";
  const beside = list.filter((c) => c !== key && Math.abs(c.y - key.y) < key.size / 2 && c.x0 >= key.x1)
    .sort((a, b) => a.x0 - b.x0);
  if (beside.length) return beside[0].s;
  const lines = [];
  let last = key;
  for (const c of list.filter((c) => c.y > key.y && c.x0 < key.x1 + 2 * key.size && c.x1 > key.x0 - key.size)
    .sort((a, b) => a.y - b.y || a.x0 - b.x0)) {
    if (lines.length === 3 || c.y - last.y > 3 * Math.max(c.size, last.size) || /:$/.test(c.s) || NUMBER_KEY.test(c.s) || isNumber(c.s)) break;
    lines.push(c.s);
    last = c;
  }
  return lines.join(" ");
}

/** The drawing index's rows on one sheet: each line's cells read as number, title and revision,
 *  a line holding several such rows side by side (as an index in columns). */
function indexRows(list) {
  const rows = [];
  const byLine = new Map();
  for (const c of list) {
    const line = [...byLine.keys()].find((y) => Math.abs(y - c.y) < c.size / 2) ?? c.y;
    if (!byLine.has(line)) byLine.set(line, []);
    byLine.get(line).push(c);
  }
  for (const line of [...byLine.keys()].sort((a, b) => a - b)) {
    const row = byLine.get(line).sort((a, b) => a.x0 - b.x0);
    for (let i = 0; i < row.length; i++) {
      if (!isNumber(row[i].s) || !row[i + 1] || isNumber(row[i + 1].s) || !/[A-Za-z]{2}/.test(row[i + 1].s)) continue;
      const rev = row[i + 2] && !isNumber(row[i + 2].s) && row[i + 2].s.length <= 4 ? row[i + 2].s : "";
      rows.push({ number: row[i].s.toUpperCase(), title: row[i + 1].s, rev });
    }
  }
  return rows;
}

/**
 * The drawing index among the sheets (each a list of cells): the sheet listing the most sheet
 * numbers with titles (two at least), the numbers the program knows (`known`) counting as well;
 * its rows, each number once. Answers { rows, page } (page null, no rows, when none lists two).
 */
export function findIndex(sheets, known = []) {
  const keys = new Set(known.map(numberKey).filter(Boolean));
  let best = { rows: [], page: null }, score = 0;
  sheets.forEach((list, page) => {
    const seen = new Set();
    const rows = indexRows(list).filter((r) => !seen.has(numberKey(r.number)) && seen.add(numberKey(r.number)));
    const s = rows.length + rows.filter((r) => keys.has(numberKey(r.number))).length;
    if (rows.length >= 2 && s > score) { best = { rows, page }; score = s; }
  });
  return best;
}

/** Whether a label names sheet `index`: any but none and its plain page number. */
export const named = (label, index) => !!label && String(label).trim() !== String(index + 1);

/**
 * The sheets of a newer issue (`from`: its sheets' numbers) that replace this document's (`to`),
 * by number: each sheet on either side once, the first of equal numbers. Answers
 * [{ from, to, label }], the label as the newer issue names the sheet.
 */
export function matchSheets(to, from) {
  const ours = new Map();
  to.forEach((label, i) => { if (named(label, i) && !ours.has(numberKey(label))) ours.set(numberKey(label), i); });
  const matches = [];
  from.forEach((label, i) => {
    const key = numberKey(label);
    if (!named(label, i) || !ours.has(key)) return;
    matches.push({ from: i, to: ours.get(key), label: String(label).trim() });
    ours.delete(key);
  });
  return matches;
}
