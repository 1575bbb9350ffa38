// RFIs and submittals (window.allelin.rfi, RfiPage.cs): a callout, text box or note made into an
// RFI or a submittal carries `rfi: { kind, number, question, assignedTo, due, location }` (as
// RfiFields reads it), its status in the markup's `status`, and shows "RFI 3" over its question
// as its text. The RFI tool's callout is numbered as the next RFI as it is drawn. The log is the
// document's RFIs and submittals by kind and number; it exports as a PDF of its own (with each
// RFI's replies after the table) and as a workbook. The selection's summary carries the one
// selected markup's `rfi` fields and whether it can become one (`rfiMakeable`).

import { Report, base64, putExport, today } from "./report.js";
import { workbook } from "./xlsx.js";

/** The markup kinds an RFI can be made of. */
export const MAKEABLE = new Set(["callout", "text", "note"]);

const KIND_NAMES = { rfi: "RFI", submittal: "Submittal" };
const kindOf = (kind) => (kind === "submittal" ? "submittal" : "rfi");
const str = (v) => (typeof v === "string" ? v : "");

/** A markup's RFI fields as RfiFields.From reads them; null when it carries none. */
export function fieldsOf(m) {
  const r = m && m.rfi;
  if (!r || typeof r !== "object" || Array.isArray(r)) return null;
  return { kind: kindOf(r.kind), number: str(r.number), question: str(r.question), assignedTo: str(r.assignedTo), due: str(r.due), location: str(r.location) };
}

/** A blank status, "None" or "Open" is open (RfiRules.IsOpen). */
export const isOpen = (status) => ["", "none", "open"].includes(str(status).trim().toLowerCase());

/** A due date as yyyy-mm-dd that is a day of the calendar; null else. */
export function dueDate(due) {
  const text = str(due).trim();
  const m = /^(\d{4})-(\d{2})-(\d{2})$/.exec(text);
  if (!m) return null;
  const at = new Date(Date.UTC(+m[1], +m[2] - 1, +m[3]));
  return at.getUTCMonth() === +m[2] - 1 && at.getUTCDate() === +m[3] ? text : null;
}

/** Open and due before `day` (yyyy-mm-dd). */
export const isOverdue = (status, due, day) => isOpen(status) && dueDate(due) !== null && dueDate(due) < day;

/** Texts in natural order: runs of digits by their value ("RFI 9" before "RFI 10"). */
export function natural(a, b) {
  const split = (s) => str(s).toLowerCase().match(/\d+|\D+/g) || [];
  const x = split(a), y = split(b);
  for (let i = 0; i < Math.min(x.length, y.length); i++) {
    const dx = /^\d/.test(x[i]), dy = /^\d/.test(y[i]);
    const c = dx && dy ? Number(x[i]) - Number(y[i]) : x[i] < y[i] ? -1 : x[i] > y[i] ? 1 : 0;
    if (c) return c;
  }
  return x.length - y.length;
}

/** The number the next of a kind takes: one past the highest number its kind's numbers end in. */
export function nextNumber(markups, kind) {
  let high = 0;
  for (const m of markups) {
    const f = fieldsOf(m);
    const digits = f && f.kind === kind && /(\d+)\D*$/.exec(f.number);
    if (digits) high = Math.max(high, Number(digits[1]));
  }
  return String(high + 1);
}

/** "RFI 3", "Submittal 12". */
export const heading = (kind, number) => `${KIND_NAMES[kindOf(kind)]} ${number}`;

/** The text an RFI's markup shows: its heading over its question. */
export const textOf = (kind, number, question) => heading(kind, number) + (question ? "\n" + question : "");

/** The question a markup's text asks: its text without a heading line an RFI gave it. */
export const questionOf = (contents) => str(contents).replace(/^(RFI|Submittal) [^\n]*(\n|$)/, "").trim();

/** A markup made the RFI or submittal `kind` (a new number of that kind unless it was one already). */
export function made(m, kind, markups) {
  const was = fieldsOf(m), k = kindOf(kind);
  if (was && was.kind === k) return m;
  const number = nextNumber(markups, k);
  const question = was ? was.question : questionOf(m.contents);
  // A box taking its heading line grows down by one line for it.
  const rect = m.geometry && m.geometry.rect;
  const st = m.style || {}, line = (Number(st.fontSize) || 12) * (Number(st.lineHeight) || 1.2);
  const geometry = rect && !was && questionOf(m.contents) === String(m.contents || "").trim() ? { ...m.geometry, rect: [rect[0], rect[1] - line, rect[2], rect[3]] } : m.geometry;
  return {
    ...m, geometry, status: m.status || "Open", contents: textOf(k, number, question),
    rfi: { kind: k, number, question, assignedTo: was ? was.assignedTo : "", due: was ? was.due : "", location: was ? was.location : "" },
  };
}

/**
 * A markup with the fields an RFI's details set (RfiEdit: kind, question, assignedTo, due,
 * status, location, and number unless the kind changed with it left as it was): { markup } or
 * { reason } when they can't be set.
 */
export function withFields(m, fields, markups) {
  const f = fieldsOf(m);
  if (!f) return { reason: "That markup isn't an RFI or submittal." };
  if (m.locked) return { reason: "The markup is locked." };
  const o = fields || {};
  const kind = o.kind === undefined ? f.kind : kindOf(o.kind);
  const given = typeof o.number === "string" ? o.number.trim() : null;
  const number = given !== null ? given : kind === f.kind ? f.number : nextNumber(markups, kind);
  if (!number) return { reason: `The ${KIND_NAMES[kind]} needs a number.` };
  if (markups.some((x) => x.id !== m.id && (fieldsOf(x) || {}).kind === kind && fieldsOf(x).number === number)) {
    return { reason: `${heading(kind, number)} is in the log already.` };
  }
  const due = o.due === undefined ? f.due : str(o.due).trim();
  if (due && !dueDate(due)) return { reason: "The due date isn't a date (yyyy-mm-dd)." };
  const question = o.question === undefined ? f.question : str(o.question).trim();
  const rfi = {
    kind, number, question, due,
    assignedTo: o.assignedTo === undefined ? f.assignedTo : str(o.assignedTo).trim(),
    location: o.location === undefined ? f.location : str(o.location).trim(),
  };
  return { markup: { ...m, rfi, status: o.status === undefined ? m.status : str(o.status), contents: textOf(kind, number, question) } };
}

/** One RFI as the log and the details read it (RfiLogRow.Parse). */
export function row(m, pages, day) {
  const f = fieldsOf(m), page = pages[m.page] || {};
  return {
    id: m.id, ...f, status: m.status || "Open", overdue: isOverdue(m.status, f.due, day), page: m.page,
    sheet: page.label || String(m.page + 1), locked: !!m.locked,
    replies: Array.isArray(m.replies) ? m.replies : [],
  };
}

/** The log: the RFIs (not the assistant's drafts) of a kind ("rfi", "submittal", "all"),
 *  closed ones left out unless asked, RFIs before submittals, by number. */
export function log(markups, pages, { kind = "all", includeClosed = true } = {}, day = today()) {
  return markups.filter((m) => fieldsOf(m) && !(m.draft && typeof m.draft === "object"))
    .filter((m) => kind === "all" || fieldsOf(m).kind === kind)
    .filter((m) => includeClosed || isOpen(m.status))
    .map((m) => row(m, pages, day))
    .sort((a, b) => (a.kind === b.kind ? natural(a.number, b.number) : a.kind === "rfi" ? -1 : 1));
}

/** How many RFIs and submittals, open and overdue ones (RfiCounts.Parse). */
export function counts(markups, pages, day = today()) {
  const rows = log(markups, pages, {}, day);
  return {
    rfi: rows.filter((r) => r.kind === "rfi").length, submittal: rows.filter((r) => r.kind === "submittal").length,
    open: rows.filter((r) => isOpen(r.status)).length, overdue: rows.filter((r) => r.overdue).length,
  };
}

/** The log's title for the kinds it holds (RfiText.LogTitle). */
export const logTitle = (kind) => (kind === "submittal" ? "Submittal Log" : kind === "all" ? "RFI and Submittal Log" : "RFI Log");

/** Where an RFI is: the location given, else the space it lies in (RfiRules.Location); the
 *  exports' rows carry the space. */
const where = (r) => (r.location.trim() ? r.location : r.space || "");

/** The log's columns, and each row's cells, as both exports write them. */
export function table(rows, kind) {
  const columns = [["No.", 0.7], ...(kind === "all" ? [["Type", 0.9]] : []), ["Sheet", 0.8], ["Location", 1.3], ["Question", 3.2],
    ["Assigned To", 1.3], ["Due", 0.9], ["Status", 0.9], ["Replies", 0.6]];
  return {
    columns: columns.map(([title, share]) => ({ title, share })),
    cells: rows.map((r) => [r.number, ...(kind === "all" ? [KIND_NAMES[r.kind]] : []), r.sheet, where(r), r.question,
      r.assignedTo, r.due + (r.overdue ? " (overdue)" : ""), r.status, String(r.replies.length)]),
  };
}

/** The log as a PDF of its own: its title, who and when, the table, then each RFI's replies. */
export async function logPdf(lib, rows, o, name, day) {
  const pdf = await lib.PDFDocument.create();
  const title = logTitle(o.kind);
  pdf.setTitle(title);
  if (o.author) pdf.setAuthor(o.author);
  const r = await new Report(lib, pdf, { paper: o.pageSize, landscape: true, footer: [name, title].filter(Boolean).join(" · ") }).start();
  r.text(title, { size: 18, bold: true });
  r.text([name, "Exported " + day + (o.author ? " by " + o.author : ""), o.firm].filter(Boolean).join(" · "), { size: 9, color: [0.3, 0.3, 0.3], after: 10 });
  const { columns, cells } = table(rows, o.kind);
  if (rows.length) r.table(columns, cells, { colour: (i, c) => (rows[i].overdue && columns[c].title === "Due" ? [0.78, 0.16, 0.16] : null) });
  else r.text(`No ${o.kind === "submittal" ? "submittals" : "RFIs"} to list.`);
  const threads = o.thread ? rows.filter((x) => x.replies.length) : [];
  if (threads.length) {
    r.gap(8);
    r.text("Responses", { size: 13, bold: true });
    for (const x of threads) {
      r.rule();
      r.text(heading(x.kind, x.number) + " · Sheet " + x.sheet, { size: 10, bold: true });
      if (x.question) r.text(x.question, { size: 9.5 });
      for (const reply of x.replies) {
        r.text([str(reply.author), str(reply.created).slice(0, 10)].filter(Boolean).join(" · "), { size: 8.5, bold: true, indent: 14, after: 0 });
        r.text(str(reply.contents), { size: 9, indent: 14 });
      }
    }
  }
  const pages = r.end();
  return { bytes: await pdf.save(), pages };
}

/** The log as a workbook: one row an RFI, base64 in { data }. */
export function logXlsx(rows, o) {
  const { columns, cells } = table(rows, o.kind || "all");
  return base64(workbook([{ name: logTitle(o.kind), rows: [columns.map((c) => c.title), ...cells.map((c, i) => c.map((v, k) => (columns[k].title === "Replies" ? rows[i].replies.length : v)))] }]));
}

export function api(ctx) {
  const { model, state, post } = ctx;
  /** The callout the RFI tool last drew: make() takes it when nothing is selected. */
  let lastDrawn = null;

  // A callout the RFI tool draws is numbered as the next RFI (or submittal) as it is put down.
  model.on((event) => {
    if (event.reason !== "edit" || !ctx.tool || ctx.tool.name !== "callout" || !ctx.tool.options || !ctx.tool.options.rfi) return;
    const step = model.done[model.done.length - 1];
    for (const id of event.ids || []) {
      const m = model.get(id);
      // Only one just put down: the step that made it had nothing under its id before.
      if (!m || m.type !== "callout" || fieldsOf(m) || !step || step.before.get(id) !== null) continue;
      lastDrawn = id;
      model.amend(() => model.put(made(m, ctx.tool.options.rfi, model.markups)));
    }
  });

  ctx.addSummary(() => {
    const list = model.selected();
    if (list.length !== 1) return {};
    const m = list[0], f = fieldsOf(m);
    if (f) return { rfi: { kind: f.kind, number: f.number, assignedTo: f.assignedTo, due: f.due, location: f.location, status: m.status || "Open", overdue: isOverdue(m.status, f.due, today()) } };
    return { rfiMakeable: MAKEABLE.has(m.type) && !m.locked };
  });

  const docName = () => (state.name || "").replace(/\.pdf$/i, "");
  /** The log's rows for an export, each with the space its markup lies in. */
  const placed = (o) => log(model.markups, model.pages, o).map((r) => ({ ...r, space: (model.get(r.id) || {}).space || "" }));

  return {
    rfi: {
      /** Makes the selected callout, text box or note (or the one the RFI tool last drew) an RFI
       *  or submittal: { ok, ids, reason } as JSON. */
      make(id, kind) {
        const selected = model.selected();
        const m = id ? model.get(id) : selected.length === 1 ? selected[0] : selected.length === 0 && lastDrawn ? model.get(lastDrawn) : null;
        if (!m || !MAKEABLE.has(m.type)) return JSON.stringify({ ok: false, ids: [], reason: "Select one callout, text box or note first." });
        if (m.locked) return JSON.stringify({ ok: false, ids: [], reason: "The markup is locked." });
        const next = made(m, kind, model.markups);
        if (next !== m) model.change("rfi", () => model.put(next));
        return JSON.stringify({ ok: true, ids: [m.id], reason: "" });
      },
      /** Makes the selected RFIs (or `id`) ordinary markups again; their text stays. */
      unmake(id) {
        const list = (id ? [model.get(id)] : model.selected()).filter((m) => m && fieldsOf(m) && !m.locked);
        model.change("rfi", () => {
          for (const m of list) {
            const { rfi, ...rest } = m;
            model.put(rest);
          }
        });
        return JSON.stringify({ ok: list.length > 0, ids: list.map((m) => m.id), reason: list.length ? "" : "Select an RFI or submittal first." });
      },
      /** One RFI as the details show it; null when the markup is none. */
      get(id) {
        const m = model.get(id);
        return JSON.stringify(m && fieldsOf(m) ? row(m, model.pages, today()) : null);
      },
      /** Sets an RFI's details: { ok, reason }. */
      set(id, fields) {
        const m = model.get(id);
        if (!m) return JSON.stringify({ ok: false, reason: "That markup is gone." });
        const next = withFields(m, fields, model.markups);
        if (next.reason) return JSON.stringify({ ok: false, reason: next.reason });
        model.change("rfi", () => model.put(next.markup));
        return JSON.stringify({ ok: true, reason: "" });
      },
      log: (options) => JSON.stringify(log(model.markups, model.pages, options || {})),
      counts: () => JSON.stringify(counts(model.markups, model.pages)),
      /** Writes the log as a PDF to the file the program chose; the program hears "exported"
       *  (kind "rfiLog") or "saveFailed" (message "rfiLog"). */
      async exportPdf(options) {
        if (!state.url) throw new Error("No document is open.");
        const o = { kind: "rfi", includeClosed: true, pageSize: "letter", thread: true, ...(options || {}) };
        const { bytes, pages } = await logPdf(ctx.pdflib, placed(o), o, docName(), today());
        const sent = await putExport(state.url, bytes);
        post(sent.ok ? { type: "exported", kind: "rfiLog", bytes: bytes.length } : { type: "saveFailed", status: sent.status, message: "rfiLog" });
        return { ok: sent.ok, pages, bytes: bytes.length };
      },
      /** The log as a workbook: { data } (base64) as JSON, or { error }. */
      exportXlsx(options) {
        const o = { kind: "rfi", includeClosed: true, ...(options || {}) };
        try {
          return JSON.stringify({ data: logXlsx(placed(o), o) });
        } catch (error) {
          return JSON.stringify({ error: String((error && error.message) || error) });
        }
      },
    },
  };
}
