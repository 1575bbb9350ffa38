// The document tools' plain rules (doctools.js runs them): which sheets go into which file of a
// split and what the files are called, the names of sheet pictures, the header and footer text of
// a sheet with its macros filled, the appended saves a file holds, the heavy sheets, and what a
// rasterize run would make. Sheets count from 0 here; the user's words count from 1.

/** Characters a file name can't hold, and control characters. */
const UNSAFE = /[/\\:*?"<>|\u0000-\u001f]/g;

/** Text made fit for a file name: the unsafe characters gone, spaces closed up, no dot or space
 *  at the end. */
const safeName = (text) => String(text ?? "").replace(UNSAFE, " ").replace(/\s+/g, " ").trim().replace(/[. ]+$/, "");

/** The names, each once: a name met before gets " (2)", " (3)"… before its extension. */
function uniqueNames(names) {
  const seen = new Set();
  return names.map((name) => {
    const dot = name.lastIndexOf(".");
    const [stem, ext] = dot > 0 ? [name.slice(0, dot), name.slice(dot)] : [name, ""];
    let out = name;
    for (let n = 2; seen.has(out.toLowerCase()); n++) out = `${stem} (${n})${ext}`;
    seen.add(out.toLowerCase());
    return out;
  });
}

/** Sheets (from 0) as the user reads them: "1-3, 5". */
function sheetsText(pages) {
  const runs = [];
  for (const p of [...pages].sort((a, b) => a - b)) {
    const last = runs[runs.length - 1];
    if (last && p === last[1] + 1) last[1] = p;
    else runs.push([p, p]);
  }
  return runs.map(([a, b]) => (a === b ? `${a + 1}` : `${a + 1}-${b + 1}`)).join(", ");
}

/** "1-3, 4-6, 7-" as groups of sheets, one a part; an Error in the split sheet's words when a
 *  part doesn't read or leaves sheets 1 to `count`. */
function parseRanges(text, count) {
  const parts = String(text ?? "").split(",").map((p) => p.trim()).filter(Boolean);
  if (parts.length === 0) throw new Error("Type the sheet ranges, such as 1-3, 4-6, 7-.");
  return parts.map((part) => {
    const m = /^(\d+)\s*(?:-\s*(\d*))?$/.exec(part);
    if (!m) throw new Error(`“${part}” isn't a sheet range.`);
    const from = Number(m[1]), to = m[2] === undefined ? from : m[2] === "" ? count : Number(m[2]);
    if (from < 1 || to > count || from > to) throw new Error(`“${part}” isn't within sheets 1 to ${count}.`);
    return Array.from({ length: to - from + 1 }, (_, i) => from - 1 + i);
  });
}

/** A sheet name's discipline prefix: its letters before the first digit, dash, dot or space
 *  ("A-101" → "A", "FP2.1" → "FP"); "" when it starts otherwise. */
const prefixOf = (label) => (/^\s*([A-Za-z]+)(?=[\d\s.\-_]|$)/.exec(String(label ?? "")) || [, ""])[1].toUpperCase();

/**
 * The files a split makes, in order: { name, sheets (the user's text), pages }.
 * `o` is the split sheet's choice ({ mode: "ranges" | "every" | "bookmarks" | "prefix", ranges,
 * every, base }); `labels` the sheets' labels ("" for none), `bookmarks` the top-level bookmarks
 * as { title, page } (page -1 where it points nowhere).
 */
export function splitPlan(o, count, labels = [], bookmarks = []) {
  const base = safeName(o.base) || "Sheets";
  let groups;
  if (o.mode === "ranges") {
    groups = parseRanges(o.ranges, count).map((pages) => ({ pages }));
  } else if (o.mode === "every") {
    const every = Math.floor(Number(o.every));
    if (!(every >= 1)) throw new Error("Type how many sheets go in each file.");
    groups = [];
    for (let at = 0; at < count; at += every) groups.push({ pages: range(at, Math.min(count, at + every)) });
  } else if (o.mode === "bookmarks") {
    const starts = [];
    for (const b of [...bookmarks].filter((b) => b.page >= 0 && b.page < count).sort((a, b) => a.page - b.page)) {
      if (!starts.length || starts[starts.length - 1].page !== b.page) starts.push(b);
    }
    if (starts.length === 0) throw new Error("This document has no top-level bookmarks that point at its sheets.");
    // The sheets before the first bookmark go with it.
    groups = starts.map((b, i) => ({ pages: range(i === 0 ? 0 : b.page, i + 1 < starts.length ? starts[i + 1].page : count), part: b.title }));
  } else if (o.mode === "prefix") {
    const byPrefix = new Map();
    for (let i = 0; i < count; i++) {
      const prefix = prefixOf(labels[i]);
      if (!byPrefix.has(prefix)) byPrefix.set(prefix, []);
      byPrefix.get(prefix).push(i);
    }
    if (byPrefix.size === 1 && byPrefix.has("")) throw new Error("No sheet has a name that starts with letters (such as A-101).");
    groups = [...byPrefix].map(([prefix, pages]) => ({ pages, part: prefix || "other" }));
  } else {
    throw new Error(`There is no split by “${o.mode}”.`);
  }
  const names = uniqueNames(groups.map((g) => `${base} ${safeName(g.part) || sheetsText(g.pages)}.pdf`));
  return groups.map((g, i) => ({ name: names[i], sheets: sheetsText(g.pages), pages: g.pages }));
}

/** The bookmarks ({ title, page, items }) that point at `pages`, pointing at their places among
 *  them; one pointing elsewhere gives way to those under it. */
export function bookmarksWithin(items, pages) {
  const at = new Map(pages.map((p, i) => [p, i]));
  const within = (list) => list.flatMap((b) => {
    const kids = within(b.items || []);
    return at.has(b.page) ? [{ title: b.title, page: at.get(b.page), items: kids }] : kids;
  });
  return within(items);
}

const range = (from, to) => Array.from({ length: Math.max(0, to - from) }, (_, i) => from + i);

/** A document's name without its extension. */
const baseName = (name) => safeName(String(name ?? "").replace(/\.[^.]*$/, "")) || "Sheet";

/** The pictures of sheets `pages`: { page, name }, named by the document and each sheet's label
 *  (its number where it has none). */
export function imageNames(pages, document, labels, format) {
  const ext = format === "png" ? ".png" : ".jpg";
  const base = baseName(document);
  const names = uniqueNames(pages.map((p) => `${base} ${safeName(labels[p]) || p + 1}${ext}`));
  return pages.map((page, i) => ({ page, name: names[i] }));
}

/** The macros a header or footer takes (<<word>> as the macro menu puts them, {word} as the
 *  sheet's note writes them), and the sheet's field each reads. */
const MACROS = { sheet: "sheet", label: "sheet", title: "title", page: "page", pages: "pages", file: "file", date: "date", bates: "bates" };

/** A zone's text with the sheet's fields in place of its macros; {bates:000123} counts from 123
 *  in six digits over the sheets the text goes on (`n` is the sheet's place among them). An
 *  unknown macro stays as typed. */
const fillMacros = (text, fields) => String(text ?? "").replace(/<<(\w+)>>|\{(\w+)(?::(\d+))?\}/g, (all, angled, braced, digits) => {
  if (braced === "bates" && digits) return String(Number(digits) + (fields.n || 0)).padStart(digits.length, "0");
  const word = angled || braced;
  return word in MACROS ? String(fields[MACROS[word]] ?? "") : all;
});

/**
 * What sheet `index` carries: six zones (header left, centre, right, footer left, centre,
 * right) with the macros filled, or null when the sheet is outside the spec's sheets.
 * `sheet` gives each sheet's { label, title }; `file` the document's name, `date` today's.
 */
export function headerTexts(spec, index, sheet, count, file, date) {
  const first = Number(spec.first ?? 0), last = Number(spec.last ?? count - 1);
  if (index < first || index > last) return null;
  const fields = {
    sheet: sheet.label || String(index + 1),
    title: sheet.title || "",
    page: index + 1,
    pages: count,
    file,
    date,
    bates: (spec.bates || [])[index - first] ?? "",
    n: index - first,
  };
  return Array.from({ length: 6 }, (_, z) => fillMacros((spec.zones || [])[z], fields).trim());
}

/** The appended saves a PDF holds after its first version: how many, and about how many bytes
 *  they take. A linearized file's first-page section is no appended save. */
export function compactionOf(bytes) {
  const ends = [];
  for (let i = bytes.indexOf(0x25); i >= 0 && i + 5 <= bytes.length; i = bytes.indexOf(0x25, i + 1)) {
    if (bytes[i + 1] !== 0x25 || bytes[i + 2] !== 0x45 || bytes[i + 3] !== 0x4f || bytes[i + 4] !== 0x46) continue;
    let end = i + 5;
    if (bytes[end] === 0x0d) end++;
    if (bytes[end] === 0x0a) end++;
    ends.push(end);
  }
  const head = new TextDecoder("latin1").decode(bytes.subarray(0, 1024));
  const first = /\/Linearized\b/.test(head) ? 1 : 0;
  if (ends.length <= first + 1) return { updates: 0, overhead: 0 };
  return { updates: ends.length - first - 1, overhead: bytes.length - ends[first] };
}

/** The sheets slow to draw, heaviest first: `stats` as { page, ms, ops } per sheet. */
export const heavySheets = (stats, { ms = 1000, ops = 100000 } = {}) =>
  stats.filter((s) => s.ms >= ms || s.ops >= ops).sort((a, b) => b.ms - a.ms || b.ops - a.ops).map((s) => s.page);

/** The largest picture the page can draw: its area and its longest side, in pixels. */
export const MAX_PIXELS = 16384 * 16384, MAX_SIDE = 32767;

/** A picture's size in pixels for `points` [w, h] at `dpi`. */
const pixelsOf = ([w, h], dpi) => [Math.max(1, Math.ceil((w / 72) * dpi)), Math.max(1, Math.ceil((h / 72) * dpi))];

/**
 * What rasterizing would make: { line, ok }. `o` is the rasterize choice ({ pages, dpi, quality,
 * region: { x, y, width, height } or null }); `sizes` each sheet's shown size in points.
 */
export function rasterizePlan(o, sizes) {
  const pages = o.pages || [];
  const dpi = Number(o.dpi);
  if (pages.length === 0) return { line: "No sheets are chosen.", ok: false };
  if (!(dpi > 0)) return { line: "Choose a resolution.", ok: false };
  const outside = pages.find((p) => !(p >= 0 && p < sizes.length));
  if (outside !== undefined) return { line: `The document has no sheet ${outside + 1}.`, ok: false };
  const largest = pages.map((p) => ({ p, px: pixelsOf(o.region ? [o.region.width, o.region.height] : sizes[p], dpi) }))
    .sort((a, b) => b.px[0] * b.px[1] - a.px[0] * a.px[1])[0];
  const [w, h] = largest.px;
  if (w * h > MAX_PIXELS || Math.max(w, h) > MAX_SIDE) {
    return { line: `Sheet ${largest.p + 1} would be ${w} × ${h} pixels, more than a picture can hold. Choose a lower resolution.`, ok: false };
  }
  const what = o.region ? "The area" : pages.length === 1 ? "1 sheet" : `${pages.length} sheets`;
  const kind = Number(o.quality) > 0 ? `JPEG ${o.quality}%` : "lossless";
  return { line: `${what} becomes a picture of ${pages.length > 1 && !o.region ? "up to " : ""}${w} × ${h} pixels (${kind}).`, ok: true };
}
