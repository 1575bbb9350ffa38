// Seal Set's plain work (SealPage, SealPreset, SealSheets): the statement templates the presets
// start from, a statement's placeholders filled in, the sheets a seal goes on, where its pictures
// and statement sit on a sheet, and the verification page's lines.

/** Generic wording to start a statement from (the presets sheet says to check the rules). */
export const TEMPLATES = [
  { id: "responsible", name: "Prepared under my responsible charge",
    text: "I hereby certify that this document was prepared by me or under my responsible charge.\n{name}, License No. {license}, {state}\n{date}" },
  { id: "supervision", name: "Prepared under my direct supervision",
    text: "This sheet was prepared by me or under my direct supervision.\n{name} · {license} · {state}\n{firm}" },
  { id: "reviewed", name: "Reviewed and sealed",
    text: "Sheet {sheet} of {file}, reviewed and sealed by {name}, {firm}, on {date}." },
];

/** The date as seals write it: "13 December 2026". */
export const sealDate = (at) => at.toLocaleDateString("en-GB", { day: "numeric", month: "long", year: "numeric" });

/**
 * The statement with its placeholders filled in: {name} the licensee, {license}, {state}, {firm},
 * {file}, {sheet} and {date}; any other {word} stays as typed.
 */
export function resolveStatement(text, fields, { date, sheet }) {
  const values = { name: fields.licensee, license: fields.license, state: fields.state, firm: fields.firm, file: fields.file, sheet, date };
  return String(text || "").replace(/\{(\w+)\}/g, (all, key) => (key in values ? String(values[key] ?? "") : all));
}

/** A sheet number's discipline: its leading letters ("A" of "A-101", "FP" of "FP2.1"). */
const discipline = (label) => (/^[A-Za-z]+/.exec(label) || [""])[0].toUpperCase();

/** Cover and general sheets: numbers starting G, T, CS or 00, or a title that says cover or title sheet. */
const cover = (page) => /^(G|T|CS|00)/i.test(page.label || "") || /\b(cover|title sheet)\b/i.test(page.title || "");

/**
 * The indexes of the sheets a seal goes on (SealSheets): all, the sheet numbers listed, or the
 * disciplines listed; cover and general sheets left out when asked.
 */
export function sealSheets(pages, { mode = "all", names = [], skipCovers = false } = {}) {
  const wanted = new Set(names.map((n) => String(n).trim().toUpperCase()));
  return pages.filter((page) => {
    const label = String(page.label || page.index + 1).trim().toUpperCase();
    if (mode === "list" && !wanted.has(label)) return false;
    if (mode === "discipline" && !wanted.has(discipline(label))) return false;
    return !(skipCovers && cover(page));
  }).map((page) => page.index);
}

/** The lines of `text` no wider than `width`, `measure(line)` giving a line's width. */
export function wrap(text, width, measure) {
  const lines = [];
  for (const paragraph of String(text).split("\n")) {
    let line = "";
    for (const word of paragraph.split(/\s+/).filter(Boolean)) {
      const next = line ? line + " " + word : word;
      if (line && measure(next) > width) { lines.push(line); line = word; } else line = next;
    }
    lines.push(line);
  }
  return lines;
}

/** The gap between a seal's parts, in points. */
const GAP = 4;

/**
 * Where a seal's parts go on an upright sheet of `size` [width, height]: the seal picture, the
 * signature below it (no taller than half the width) and the statement `textHeight` tall, one
 * above the other `spec.width` wide, the block `dx`, `dy` in from the corner the spec names
 * (br, bl, tr, tl). Answers [{ part, box: [u0, v0, u1, v1] }] from the top down.
 */
export function sealLayout(spec, [width, height], textHeight) {
  const w = Number(spec.width) || 108, dx = Number(spec.dx) || 0, dy = Number(spec.dy) || 0;
  const parts = [];
  for (const part of ["seal", "signature"]) {
    const picture = spec[part];
    if (!picture || !picture.picture) continue;
    const aspect = Number(picture.aspect) || 1;
    const h = part === "signature" ? Math.min(w / aspect, w / 2) : w / aspect;
    parts.push({ part, width: Math.min(w, h * aspect), height: h });
  }
  if (textHeight > 0) parts.push({ part: "statement", width: w, height: textHeight });
  const total = parts.reduce((sum, p) => sum + p.height, 0) + GAP * Math.max(0, parts.length - 1);
  const corner = String(spec.corner || "br");
  const left = corner.endsWith("l") ? dx : width - dx - w;
  let top = corner.startsWith("t") ? height - dy : dy + total;
  return parts.map(({ part, width: pw, height: ph }) => {
    const u0 = left + (w - pw) / 2, box = [u0, top - ph, u0 + pw, top];
    top -= ph + GAP;
    return { part, box };
  });
}

/** The verification page's lines: what was sealed, by whom, on which sheets. */
export function verificationLines(info) {
  const line = (label, value) => (value ? [`${label}: ${value}`] : []);
  const sheets = info.sheets || [];
  return [
    ...line("File", info.file), ...line("Seal", info.preset), ...line("Licensee", info.licensee),
    ...line("License", [info.license, info.state].filter(Boolean).join(", ")), ...line("Firm", info.firm),
    info.signer ? `Signed digitally as ${info.signer}` : "Not signed digitally", ...line("Date", info.date),
    "", `Sheets sealed (${sheets.length}): ${sheets.join(", ")}`,
  ];
}

/** The box [x0, y0, x1, y1] of a picture's pixels that aren't clear (ImageData), null when all are. */
export function inkBounds({ data, width, height }) {
  let x0 = width, y0 = height, x1 = -1, y1 = -1;
  for (let y = 0; y < height; y++)
    for (let x = 0; x < width; x++)
      if (data[(y * width + x) * 4 + 3]) {
        x0 = Math.min(x0, x); x1 = Math.max(x1, x);
        y0 = Math.min(y0, y); y1 = Math.max(y1, y);
      }
  return x1 < 0 ? null : [x0, y0, x1 + 1, y1 + 1];
}
