// Check Set's rules: what it finds on the sheets of a document or a set before they go out, each
// finding in the form the program reads (SetCheck.Parse): { key, check, severity ("error" or
// "check"), file, fileKey, page, sheet, sheetName, message, markups, ignored }. The key names the
// finding across runs (the check, the sheet and what it is about), so that an ignored one stays
// ignored. The sheets come read (batch.js): each one's number, title, revision, its words as cells
// (labels.js), its markups, whether it holds the drawing index, whether it is sealed or signed,
// and a print of its drawing.

import { isNumber, numberKey } from "./labels.js";

/** A detail's reference: its number over the sheet it is drawn on, "3/A-501". */
const DETAIL = /\b(\d{1,3})\s*\/\s*([A-Z]{1,3}[-.]?\d{1,4}(?:[.-]\d{1,3}){0,2})\b/g;
/** Words that send the reader to another sheet: "SEE A-501", "REFER TO S-201". */
const SEE = /\b(?:SEE|REFER\s+TO|REF\.?|ON)\s+(?:SHEET\s+|DWG\.?\s+)?([A-Z]{1,3}[-.]?\d{1,4}(?:[.-]\d{1,3}){0,2})\b/gi;
/** A scale as drawings note it: 1/4" = 1'-0", 1:100, SCALE: NTS. */
const SCALE_NOTE = /(\bSCALE\b|\d+\s*\/\s*\d+\s*"?\s*=\s*\d+\s*'|\b1\s*:\s*\d{1,5}\b|\bN\.?T\.?S\.?\b|\d+\s*"\s*=\s*\d+\s*'?)/i;
/** Statuses that close a markup; any other (none) leaves it to be resolved. */
const CLOSED = new Set(["accepted", "rejected", "cancelled", "completed"]);
/** Markups that aren't comments to resolve: measures, counts, revision clouds and what stands on
 *  the sheet. */
const NOT_COMMENTS = new Set(["measureLength", "measurePolylength", "measureArea", "measurePerimeter", "measureVolume", "measureCount", "measureAngle", "measureRadius", "calibrate", "revcloud", "stamp", "stencil", "link", "space", "redact"]);

/** A sheet number's discipline: its leading letters. */
const discipline = (s) => (numberKey(s).match(/^[A-Z]+/) || [""])[0];

/** Whether a markup is a comment still to be resolved. */
export const unresolved = (m) => !NOT_COMMENTS.has(m.type) && !CLOSED.has(String(m.status || "").toLowerCase());

/** Whether a markup is an RFI or submittal still open. */
export const openRfi = (m) => !!(m.rfi && typeof m.rfi === "object") && !CLOSED.has(String(m.status || "").toLowerCase());

/** A sheet's name in the report: its number and title. */
export const sheetName = (s) => [s.number, s.title].filter(Boolean).join(" ");

/** A sheet's key across the set: its file's key and its page. */
export const sheetKey = (s) => `${s.fileKey || ""}|${s.page}`;

/** Whether a sheet has a revision cloud. */
const clouded = (s) => s.markups.some((m) => m.type === "revcloud" || (m.revision && typeof m.revision === "object"));

/**
 * The findings on the sheets (in order), with `index` (the drawing index's rows { number, title,
 * rev }, or none), `ignored` (the keys left out of the report, which come back flagged) and
 * `baseline` (the issue last recorded: { name, sheets: { key: print } }, or none). Answers
 * { findings, index } where index is a line saying how the sheets stood against the index.
 */
export function checkSheets(sheets, { index = null, ignored = [], baseline = null } = {}) {
  const out = [];
  const skip = new Set(ignored);
  const add = (s, check, severity, about, message, markups = []) => out.push({
    key: [check, s.fileKey || "", s.page, about].join("|"), check, severity,
    file: s.file || "", fileKey: s.fileKey || "", page: s.page, sheet: s.number || "", sheetName: sheetName(s),
    message, markups, ignored: false,
  });
  const byNumber = new Map();
  for (const s of sheets) {
    if (!s.number) continue;
    const k = numberKey(s.number);
    if (!byNumber.has(k)) byNumber.set(k, []);
    byNumber.get(k).push(s);
  }
  const disciplines = new Set([...byNumber.keys()].map(discipline));
  const where = (s) => (s.file ? `${s.file}, sheet ${s.page + 1}` : `sheet ${s.page + 1}`);
  const signedAny = sheets.some((s) => s.signed);

  for (const s of sheets) {
    if (!s.hasText) add(s, "noText", "check", "", "The sheet has no text: it is a scan or drawn as lines, so its references can't be checked (run OCR).");
    if (!s.number) add(s, "unnumbered", "check", "", "No sheet number in the title block or the sheet's label.");
    else {
      const same = byNumber.get(numberKey(s.number));
      const first = same[0];
      if (first !== s) add(s, "duplicate", "error", numberKey(s.number), `${s.number} is also the number of ${where(first)}.`);
    }
    if (s.hasText && !s.index) references(s);
    if (s.hasText && !s.index && !s.scaled && !s.cells.some((c) => SCALE_NOTE.test(c.s))) add(s, "scale", "check", "", "No scale noted on the sheet.");
    const open = s.markups.filter(unresolved);
    if (open.length) add(s, "open", "check", "", `${open.length} unresolved markup${open.length === 1 ? "" : "s"} (no status that closes them).`, open.map((m) => m.id));
    const print = baseline && baseline.sheets && baseline.sheets[sheetKey(s)];
    if (print && s.print && print !== s.print && !clouded(s)) add(s, "unclouded", "check", "", `Changed since ${baseline.name || "the last issue"} without a revision cloud.`);
    if (signedAny && !s.signed) add(s, "unsigned", "check", "", "No seal or signature, where other sheets have one.");
  }
  gaps();
  const indexLine = index && index.length ? against(index) : "";

  function references(s) {
    const own = numberKey(s.number);
    const seen = new Set();
    const refer = (check, number, text) => {
      const k = numberKey(number);
      if (k === own || byNumber.has(k) || seen.has(check + k)) return;
      seen.add(check + k);
      if (!disciplines.has(discipline(number))) add(s, "discipline", "check", k, `${text}, a sheet of another discipline that isn't in the set.`);
      else add(s, check, "error", k, `${text}: there is no sheet ${number}.`);
    };
    for (const c of s.cells) {
      for (const [, detail, number] of c.s.matchAll(DETAIL)) if (isNumber(number)) refer("detail", number, `Detail ${detail}/${number.toUpperCase()}`);
      for (const [, number] of c.s.matchAll(SEE)) if (isNumber(number)) refer("ref", number, `“${c.s}” refers to ${number.toUpperCase()}`);
      if (isNumber(c.s)) refer("ref", c.s, `A reference to ${c.s.toUpperCase()}`);
    }
  }

  // Numbers of a series (the same letters and stem) that skip a few: the sheet after the gap.
  function gaps() {
    const series = new Map();
    for (const s of sheets) {
      const m = numberKey(s.number).match(/^(.*?)(\d+)$/);
      if (!m) continue;
      if (!series.has(m[1])) series.set(m[1], []);
      series.get(m[1]).push({ s, n: Number(m[2]), width: m[2].length });
    }
    for (const list of series.values()) {
      list.sort((a, b) => a.n - b.n);
      for (let i = 1; i < list.length; i++) {
        const { s, n } = list[i], before = list[i - 1];
        if (n - before.n < 2 || n - before.n > 5) continue;
        const missing = Array.from({ length: n - before.n - 1 }, (_, k) => String(before.n + 1 + k).padStart(before.width, "0"));
        add(s, "gap", "check", String(before.n), `${s.number} follows ${before.s.number}: ${missing.length === 1 ? "number " + missing[0] + " is" : "numbers " + missing.join(", ") + " are"} missing.`);
      }
    }
  }

  // The sheets against the drawing index: not in it, in it with no sheet, another revision.
  function against(rows) {
    const listed = new Map(rows.map((r) => [numberKey(r.number), r]));
    let missing = 0, extra = 0;
    for (const s of sheets) {
      if (!s.number) continue;
      const row = listed.get(numberKey(s.number));
      if (!row) { missing++; add(s, "indexMissing", "error", numberKey(s.number), `${s.number} isn't in the drawing index.`); continue; }
      if (row.rev && s.rev && String(row.rev).trim().toUpperCase() !== String(s.rev).trim().toUpperCase())
        add(s, "indexRev", "check", String(row.rev), `The index lists ${s.number} at revision ${row.rev}; the sheet is at ${s.rev}.`);
    }
    const host = sheets.find((s) => s.index) || sheets[0];
    for (const r of rows) {
      if (byNumber.has(numberKey(r.number))) continue;
      extra++;
      if (host) add(host, "indexExtra", "check", numberKey(r.number), `The index lists ${r.number}${r.title ? " " + r.title : ""}, which has no sheet.`);
    }
    return `Checked against the drawing index (${rows.length} row${rows.length === 1 ? "" : "s"}): ${missing} sheet${missing === 1 ? "" : "s"} not in it, ${extra} row${extra === 1 ? "" : "s"} with no sheet.`;
  }

  for (const f of out) f.ignored = skip.has(f.key);
  return { findings: out, index: indexLine };
}
