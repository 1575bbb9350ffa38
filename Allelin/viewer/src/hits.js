// Finding text on the sheets: a sheet's text as runs (a string on its baseline in PDF space, from
// pdf.js's text content or the recognized words of OCR), the runs read as lines of text, a query
// matched in them as the search panel lists hits (TextHit: the line, where the match starts and
// how long it is, a snippet, the boxes it covers), the markups' words matched the same way, and
// the index a set file's text is kept in between searches.

/** A run: { s, x, y, w, h, a, f? }: its string, where its baseline starts, its length along the
 *  baseline, its size across it, and the baseline's angle (radians), in the sheet's PDF space; and
 *  its font's family when it is not a sans-serif (pdf.js's text styles name it). */
export function runFromItem(item, styles = {}) {
  const [a, b, c, d, e, f] = item.transform;
  const family = styles[item.fontName] && styles[item.fontName].fontFamily;
  return { s: item.str, x: e, y: f, w: item.width, h: Math.hypot(c, d) || item.height || 0, a: Math.atan2(b, a),
    ...(family && family !== "sans-serif" ? { f: family } : {}) };
}

/** How far along a run its first i characters reach, as a share of it: here each character
 *  alike; the page measures them in the run's font. */
export const evenShare = (run, i) => i / run.s.length;

const turn = (a) => Math.atan2(Math.sin(a), Math.cos(a));

/** What stands between two runs read in order: nothing (one word), a space (the same line), or a
 *  line break (another line, another direction, or too far along the line to belong to it). */
export function separator(prev, run) {
  const cos = Math.cos(prev.a), sin = Math.sin(prev.a);
  const dx = run.x - (prev.x + prev.w * cos), dy = run.y - (prev.y + prev.w * sin);
  const along = dx * cos + dy * sin, across = -dx * sin + dy * cos;
  const size = Math.max(prev.h, run.h, 1e-6);
  if (Math.abs(turn(run.a - prev.a)) > 0.05 || Math.abs(across) > size / 2 || along < -size || along > size * 3) return "\n";
  return /\s$/.test(prev.s) || /^\s/.test(run.s) || along < size * 0.15 ? "" : " ";
}

/** A sheet's runs as one text, and where each run's string stands in it. */
export function pageText(runs) {
  let text = "", prev = null;
  const spans = [];
  for (const run of runs) {
    if (!run.s) continue;
    if (prev) text += separator(prev, run);
    spans.push({ start: text.length, end: text.length + run.s.length, run });
    text += run.s;
    prev = run;
  }
  return { text, spans };
}

/** The expression the search's options make of the query ({ matchCase, wholeWord, regex }): as
 *  typed for a regular expression (a bad one throws), else the words as they are, any white space
 *  in them standing for any (a line break too). */
export function matcher(q, o = {}) {
  const source = o.regex ? q : q.trim().replace(/[\\^$.*+?()[\]{}|/]/g, "\\$&").replace(/\s+/g, "\\s+");
  return new RegExp(source, o.matchCase ? "g" : "gi");
}

const isWord = (c) => c !== undefined && /[\p{L}\p{N}_]/u.test(c);

/** Each [start, end] of the query in the text; with wholeWord, those not inside a longer word. */
export function matches(text, re, wholeWord) {
  const found = [];
  re.lastIndex = 0;
  for (let m; (m = re.exec(text));) {
    if (m[0].length === 0) { re.lastIndex++; continue; }
    const end = m.index + m[0].length;
    if (wholeWord && (isWord(text[m.index - 1]) || isWord(text[end]))) { re.lastIndex = m.index + 1; continue; }
    found.push([m.index, end]);
  }
  return found;
}

const round = (n) => Math.round(n * 100) / 100;
const AROUND = 60;

/** The hit's words: the line the match starts in (cut round a long line's match, with "…"), where
 *  the match starts in it and how much of it the match takes; and a snippet of the text round it. */
export function hitWords(text, start, end) {
  const from = text.lastIndexOf("\n", start - 1) + 1;
  const to = text.indexOf("\n", start) < 0 ? text.length : text.indexOf("\n", start);
  let line = text.slice(from, to), at = start - from;
  const length = Math.min(end, to) - start;
  if (line.length > at + length + AROUND) line = line.slice(0, at + length + AROUND) + "…";
  if (at > AROUND) { line = "…" + line.slice(at - AROUND); at = AROUND + 1; }
  const snippet = text.slice(Math.max(0, start - 2 * AROUND), end + 2 * AROUND).replace(/\s+/g, " ").trim();
  return { text: line, start: at, length, snippet };
}

/** The boxes [x0, y0, x1, y1] the characters start..end cover: each run's part of them, by the
 *  share of the run its characters reach, round its baseline. */
export function rectsFor(spans, start, end, share = evenShare) {
  const rects = [];
  for (const { start: s, end: e, run } of spans) {
    if (e <= start || s >= end) continue;
    const f0 = share(run, Math.max(start, s) - s), f1 = share(run, Math.min(end, e) - s);
    const cos = Math.cos(run.a), sin = Math.sin(run.a);
    const xs = [], ys = [];
    for (const along of [run.w * f0, run.w * f1])
      for (const across of [-0.25 * run.h, 0.85 * run.h]) {
        xs.push(run.x + along * cos - across * sin);
        ys.push(run.y + along * sin + across * cos);
      }
    rects.push([Math.min(...xs), Math.min(...ys), Math.max(...xs), Math.max(...ys)].map(round));
  }
  return rects;
}

/** The text hits of the sheets ([{ page, sheet, runs }]) for an expression, sheet by sheet. */
export function textHits(pages, re, wholeWord, share) {
  const hits = [];
  for (const { page, sheet, runs } of pages) {
    const { text, spans } = pageText(runs);
    for (const [start, end] of matches(text, re, wholeWord))
      hits.push({ kind: "text", page, sheet, ...hitWords(text, start, end), rects: rectsFor(spans, start, end, share) });
  }
  return hits;
}

/** The markup hits of notes ([{ id, page, sheet, author, subject, fields: [text…], rects }]):
 *  one a note, at the first of its fields the expression matches. */
export function noteHits(notes, re, wholeWord) {
  const hits = [];
  for (const note of notes) {
    for (const field of note.fields) {
      const [found] = matches(field, re, wholeWord);
      if (!found) continue;
      const { text, start, length } = hitWords(field, found[0], found[1]);
      hits.push({ kind: "markup", id: note.id || "", page: note.page, sheet: note.sheet, text, start, length,
        snippet: field.replace(/\s+/g, " ").trim(), author: note.author || "", subject: note.subject || "", rects: note.rects || [] });
      break;
    }
  }
  return hits;
}

/** A markup's words the search reads: its subject, comment, replies and column values. */
export function markupFields(m) {
  return [m.subject, m.contents, ...(m.replies || []).map((r) => r && r.contents),
    ...Object.values(m.columns || {})].filter((v) => typeof v === "string" || typeof v === "number").map(String).filter(Boolean);
}

/** The hits of the sheets ([{ page, sheet, runs, notes }]) in the panel's order, sheet by sheet,
 *  the text's before the markups': the text's unless the options say `text: false`, the notes'
 *  when they say `markups`; text boxes by `share` (see evenShare). */
export function findHits(pages, re, o = {}, share = evenShare) {
  const hits = [
    ...(o.text !== false ? textHits(pages, re, o.wholeWord, share) : []),
    ...(o.markups ? noteHits(pages.flatMap((p) => p.notes || []), re, o.wholeWord) : []),
  ];
  return hits.map((h, i) => [h, i])
    .sort(([a, i], [b, j]) => a.page - b.page || (a.kind === "markup") - (b.kind === "markup") || i - j)
    .map(([h]) => h);
}

const r1 = (n) => Math.round(n * 10) / 10;

/** A file's text index as the program keeps it: each sheet's label, runs and annotation notes. */
export function makeIndex(pages) {
  return {
    v: 1,
    pages: pages.map((p) => ({
      label: p.sheet,
      runs: p.runs.map((r) => [r.s, r1(r.x), r1(r.y), r1(r.w), r1(r.h), Math.round(r.a * 1000) / 1000, ...(r.f ? [r.f] : [])]),
      notes: p.notes.map((n) => [n.fields[0], n.author, ...n.rects[0].map(r1)]),
    })),
  };
}

/** The sheets an index holds ([{ page, sheet, runs, notes }]); it may come as its JSON text. */
export function readIndex(index) {
  const o = typeof index === "string" ? JSON.parse(index) : index;
  if (!o || o.v !== 1 || !Array.isArray(o.pages)) throw new Error("Not a text index.");
  return o.pages.map((p, page) => ({
    page,
    sheet: p.label || "",
    runs: p.runs.map(([s, x, y, w, h, a, f]) => ({ s, x, y, w, h, a, ...(f ? { f } : {}) })),
    notes: p.notes.map(([text, author, ...rect]) => ({ page, sheet: p.label || "", author, fields: [text], rects: [rect] })),
  }));
}
