// The revision schedule and the revision tables of title blocks. The schedule is the document's
// list of revisions ({ number, date, description, sheets? }: the sheets, by number, that list it)
// and the current one, which new revision clouds are tagged with; a markup is tagged with a
// revision by its `revision: { number, description, shape }`. The title blocks' tables are read
// from a sheet's text: the header row (No. / Rev, Description, Date) and the rows under or above
// it. The page keeps the schedule on the model (review.js).

/** Revision numbers match without case or surrounding spaces ("a" is revision "A"). */
export const sameNumber = (a, b) => String(a ?? "").trim().toUpperCase() === String(b ?? "").trim().toUpperCase();

/** The schedule's revisions in their natural order: numbers by value (2 before 10), then letters. */
export function ordered(list) {
  const whole = (n) => /^\d+$/.test(n.trim());
  return [...list].sort((a, b) => {
    const [x, y] = [a.number, b.number];
    if (whole(x) && whole(y)) return Number(x) - Number(y);
    if (whole(x) !== whole(y)) return whole(x) ? -1 : 1;
    return x.localeCompare(y, undefined, { sensitivity: "base", numeric: true });
  });
}

/** The number a new revision is offered: one past the highest number, or the letter after the
 *  highest letter (Z is followed by AA), and "1" for an empty schedule. */
export function nextNumber(list) {
  const numbers = list.map((r) => String(r.number).trim());
  const whole = numbers.filter((n) => /^\d+$/.test(n)).map(Number);
  if (whole.length) return String(Math.max(...whole) + 1);
  const letters = numbers.filter((n) => /^[A-Za-z]+$/.test(n)).map((n) => n.toUpperCase())
    .sort((a, b) => a.length - b.length || a.localeCompare(b));
  if (!letters.length) return "1";
  const last = letters[letters.length - 1];
  const next = [...last];
  let i = next.length - 1;
  while (i >= 0 && next[i] === "Z") next[i--] = "A";
  if (i < 0) next.unshift("A");
  else next[i] = String.fromCharCode(next[i].charCodeAt(0) + 1);
  return next.join("");
}

/** The schedule as the program reads it: each revision with the clouds tagged with it and whether
 *  it is current, the numbers clouds are tagged with that the schedule lacks, the next number. */
export function scheduleOf(schedule, markups) {
  const tags = markups.map((m) => (m.revision && String(m.revision.number || "").trim()) || "").filter(Boolean);
  const clouds = (number) => tags.filter((t) => sameNumber(t, number)).length;
  const orphans = [];
  for (const tag of tags) {
    if (!schedule.list.some((r) => sameNumber(r.number, tag)) && !orphans.some((o) => sameNumber(o.number, tag)))
      orphans.push({ number: tag, clouds: clouds(tag) });
  }
  return {
    revisions: ordered(schedule.list).map((r) => ({
      number: r.number, date: r.date || "", description: r.description || "",
      clouds: clouds(r.number), current: sameNumber(r.number, schedule.current),
    })),
    orphans,
    next: nextNumber(schedule.list),
  };
}

/** Adds a revision ({ number, date, description }; no number: the next) and makes it current;
 *  answers its number, or "" when the schedule has that number already. */
export function addRevision(schedule, entry) {
  const number = String((entry && entry.number) || "").trim() || nextNumber(schedule.list);
  if (schedule.list.some((r) => sameNumber(r.number, number))) return "";
  schedule.list.push({ number, date: String(entry.date || "").trim(), description: String(entry.description || "").trim() });
  schedule.current = number;
  return number;
}

/** Gives a revision another number, the current mark with it; refused (false) for an empty
 *  number, one the schedule has already, or a revision it lacks. */
export function renumber(schedule, from, to) {
  const number = String(to ?? "").trim();
  const entry = schedule.list.find((r) => sameNumber(r.number, from));
  if (!entry || !number || schedule.list.some((r) => r !== entry && sameNumber(r.number, number))) return false;
  if (sameNumber(schedule.current, entry.number)) schedule.current = number;
  entry.number = number;
  return true;
}

/** Takes a revision out of the schedule (its clouds keep their tag); the current mark goes to the
 *  highest one left. */
export function removeRevision(schedule, number) {
  schedule.list = schedule.list.filter((r) => !sameNumber(r.number, number));
  if (sameNumber(schedule.current, number)) {
    const left = ordered(schedule.list);
    schedule.current = left.length ? left[left.length - 1].number : "";
  }
}

/**
 * Adds the revisions Detect Revisions ticked ({ revisions: [{ number, description, date, sheets
 * (indexes into `sheets`), read? (the number as read, when edited) }], sheets }) to the schedule, or
 * brings those it holds up to date, each listing the sheets it was read on; with no current
 * revision the highest becomes current. Answers how many were added and the tags to change
 * ([as read, as edited]).
 */
export function applyDetected(schedule, o) {
  const names = o.sheets || [], renamed = [];
  let added = 0;
  for (const r of o.revisions || []) {
    const number = String(r.number || "").trim();
    if (!number) continue;
    let entry = schedule.list.find((e) => sameNumber(e.number, number));
    if (!entry) {
      entry = { number, date: "", description: "" };
      schedule.list.push(entry);
      added++;
    }
    if (r.description) entry.description = String(r.description).trim();
    if (r.date) entry.date = String(r.date).trim();
    entry.sheets = [...new Set([...(entry.sheets || []), ...(r.sheets || []).map((i) => names[i]).filter(Boolean)])];
    if (r.read && !sameNumber(r.read, number)) renamed.push([String(r.read).trim(), number]);
  }
  if (schedule.list.length && !schedule.list.some((e) => sameNumber(e.number, schedule.current)))
    schedule.current = ordered(schedule.list).at(-1).number;
  return { added, renamed };
}

// ---- the title blocks' revision tables ------------------------------------------------------

const NUMBER_HEAD = /^(REV(ISION)?\.?( ?(NO|#)\.?)?|NO\.?|#|MARK|ISSUE)$/;
const DESCRIPTION_HEAD = /^(DESCRIPTION|DESC\.?|REVISION DESCRIPTION|REMARKS)$/;
const DATE_HEAD = /^DATE$/;
/** A revision number as tables write them: 1, 12, A, P1, C02, 1.1. */
const REVISION_NUMBER = /^[A-Z]{0,2}\d{0,3}(\.\d{1,2})?[A-Z]?$/i;

/**
 * The sheet's text items ({ str, x, y, w, h }, PDF space, y up) as lines of cells, top first: items
 * on one baseline, side by side closer than a letter's height, are one cell.
 */
function linesOf(items) {
  const lines = [];
  for (const item of [...items].filter((i) => i.str.trim()).sort((a, b) => b.y - a.y || a.x - b.x)) {
    const line = lines.find((l) => Math.abs(l.y - item.y) < Math.max(l.h, item.h) * 0.4);
    if (line) line.items.push(item);
    else lines.push({ y: item.y, h: item.h, items: [item] });
  }
  for (const line of lines) {
    line.items.sort((a, b) => a.x - b.x);
    line.cells = [];
    for (const item of line.items) {
      const last = line.cells[line.cells.length - 1];
      if (last && item.x - (last.x + last.w) < line.h) {
        last.str += (item.x - (last.x + last.w) > line.h * 0.15 ? " " : "") + item.str.trim();
        last.w = item.x + item.w - last.x;
      } else line.cells.push({ str: item.str.trim(), x: item.x, w: item.w });
    }
  }
  return lines.sort((a, b) => b.y - a.y);
}

/** The revisions a sheet's revision tables list ({ number, description, date }), from its text
 *  items: under (or above) each header row, the rows whose No. column holds a revision number;
 *  a row's description running on to the next line is joined to it. */
export function tableRows(items) {
  const lines = linesOf(items);
  const out = [];
  lines.forEach((head, at) => {
    const heads = head.cells.map((c) => c.str.toUpperCase().replace(/:$/, "").trim());
    const n = heads.findIndex((s) => NUMBER_HEAD.test(s)), d = heads.findIndex((s) => DESCRIPTION_HEAD.test(s));
    if (n < 0 || d < 0) return;
    const t = heads.findIndex((s) => DATE_HEAD.test(s));
    const columns = [[n, "number"], [d, "description"], [t, "date"]].filter(([i]) => i >= 0)
      .map(([i, field]) => ({ field, x: head.cells[i].x })).sort((a, b) => a.x - b.x);
    const left = columns[0].x - head.h * 2;
    const columnOf = (cell) => [...columns].reverse().find((c) => c.x <= cell.x + head.h * 2) || columns[0];
    for (const step of [1, -1]) {
      let last = head, row = null;
      for (let i = at + step; i >= 0 && i < lines.length; i += step) {
        const line = lines[i];
        if (Math.abs(line.y - last.y) > Math.max(line.h, head.h) * 3) break;
        const cells = line.cells.filter((c) => c.x + c.w >= left);
        const fields = {};
        for (const cell of cells) {
          const field = columnOf(cell).field;
          fields[field] = fields[field] ? fields[field] + " " + cell.str : cell.str;
        }
        if (fields.number && REVISION_NUMBER.test(fields.number)) {
          row = { number: fields.number, description: fields.description || "", date: fields.date || "" };
          out.push(row);
        } else if (row && step === 1 && !fields.number && fields.description && !fields.date) {
          row.description += " " + fields.description;
        } else break;
        last = line;
      }
    }
  });
  return out;
}

/** The revisions each sheet's tables list in a pdf.js document: [{ sheet, number, description,
 *  date }], from its upright text. */
export async function revisionRows(doc) {
  const rows = [];
  for (let i = 0; i < doc.numPages; i++) {
    const text = await (await doc.getPage(i + 1)).getTextContent();
    const items = text.items.filter((t) => t.str && Math.abs(t.transform[1]) < 1e-3 && Math.abs(t.transform[2]) < 1e-3)
      .map((t) => ({ str: t.str, x: t.transform[4], y: t.transform[5], w: t.width, h: t.height || Math.abs(t.transform[3]) }));
    for (const row of tableRows(items)) rows.push({ sheet: i, ...row });
  }
  return rows;
}
