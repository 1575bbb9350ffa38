// Before sheets go out: Check Set (setCheck.* on the open document, batch.checkSet over a set's
// files), Issue Review (issue.*: every sheet with what the last check found, signed off one by
// one, an issue recorded as the baseline the next check compares with, the review as a PDF) and
// bulletins (bulletin.* and batch.bulletinChanges / batch.issueBulletin: the revision clouds
// packaged as a numbered bulletin: a cover letter, a transmittal and the revised sheets, the
// revision written on them).
//
// The issue record: { last: { at, rows, prints }, baseline: { name, date, at, sheets, signOffs },
// signOffs: { key: { by, at } }, bulletins: [{ kind, number, name, date, revision }] }. A set keeps
// it in its own file (the program hands it over as `issue` and keeps what comes back); a document
// alone keeps it in the PDF (annots.js's extra, with the findings ignored), as Save writes it.

import { addReport, csv, reportPdf, xlsx } from "./setreport.js";
import { base64 } from "./report.js";
import { checkSheets, openRfi, sheetKey, unresolved } from "./setcheck.js";
import { SetFiles } from "./setfiles.js";
import { extra } from "./annots.js";
import { readSheet, titleBlock, named } from "./labels.js";
import { writePdf } from "./save.js";
import { flattenAnnotations, loadPdf } from "./docwrite.js";

// pdf-lib: the page's vendored copy (the one viewer.js loads); the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");

/** The checks by the name the report shows them under (as SetCheck.CheckName). */
const CHECKS = {
  ref: "Sheet reference", detail: "Detail reference", discipline: "Other discipline", duplicate: "Duplicate number",
  gap: "Numbering gap", unnumbered: "No sheet number", indexMissing: "Not in the index", indexExtra: "Index row with no sheet",
  indexRev: "Index revision", open: "Unresolved markups", scale: "Scale note", unclouded: "Changed without a cloud",
  noText: "No text layer", unsigned: "No seal or signature",
};

const LETTER = "Please find enclosed the revised sheets listed below. Each change is clouded on its sheet and tagged with its revision.";

// ---- the issue record -----------------------------------------------------------------------

/** The issue record after a check: each sheet's row (what it holds, what was found on it) and
 *  the print of its drawing, at `at`. */
export function afterCheck(issue, sheets, findings, at) {
  const shown = findings.filter((f) => !f.ignored);
  const rows = sheets.map((s) => {
    const key = sheetKey(s), mine = shown.filter((f) => f.fileKey === (s.fileKey || "") && f.page === s.page);
    const open = s.markups.filter(unresolved).length, rfis = s.markups.filter(openRfi).length;
    const unclouded = mine.some((f) => f.check === "unclouded"), unsigned = mine.some((f) => f.check === "unsigned");
    const errors = mine.filter((f) => f.severity === "error").length, checks = mine.length - errors;
    return {
      key, file: s.file || "", fileKey: s.fileKey || "", page: s.page, sheet: s.number || "", sheetName: s.number || "", title: s.title || "",
      open, rfis, unclouded, signed: !!s.signed, unsigned, errors, checks,
      ready: errors === 0 && open === 0 && rfis === 0 && !unclouded && !unsigned,
    };
  });
  const prints = Object.fromEntries(sheets.filter((s) => s.print).map((s) => [sheetKey(s), s.print]));
  return { ...issue, last: { at, rows, prints } };
}

/** The review as the program reads it ({ review: { rows, line, last, baseline }, issue }): each
 *  sheet of the last check with its sign-off. */
export function envelope(issue) {
  const last = issue.last, signOffs = issue.signOffs || {};
  const rows = last ? last.rows.map((r) => (signOffs[r.key] ? { ...r, signedOff: signOffs[r.key] } : r)) : [];
  const ready = rows.filter((r) => r.ready).length, signed = rows.filter((r) => r.signedOff).length;
  const line = last ? `${rows.length} sheet${rows.length === 1 ? "" : "s"}: ${ready} ready, ${rows.length - ready} not ready · ${signed} signed off` : "";
  const review = { rows, line, ...(last ? { last: { at: last.at } } : {}), ...(issue.baseline ? { baseline: { name: issue.baseline.name, date: issue.baseline.date } } : {}) };
  return { review, issue };
}

/** The record with the sheets (keys) signed off by `by` at `at`, or their sign-off cleared. */
export function signOff(issue, keys, on, by, at) {
  const signOffs = { ...(issue.signOffs || {}) };
  for (const k of keys) {
    if (on) signOffs[k] = { by, at };
    else delete signOffs[k];
  }
  return { ...issue, signOffs };
}

/** The record with the issue going out recorded: the prints of the last check become the baseline
 *  the next check compares with, the sign-offs go with it, and the next round starts with none. */
export function record(issue, name, date, at) {
  if (!issue.last) throw new Error("Run Check Set before recording the issue.");
  return { ...issue, baseline: { name, date, at, sheets: issue.last.prints || {}, signOffs: issue.signOffs || {} }, signOffs: {} };
}

// ---- bulletins ----------------------------------------------------------------------------

/** Revision numbers in order: numbers as numbers, letters as letters (Z before AA). */
export const revOrder = (a, b) => {
  const [x, y] = [String(a).trim().toUpperCase(), String(b).trim().toUpperCase()];
  if (/^\d+$/.test(x) && /^\d+$/.test(y)) return Number(x) - Number(y);
  return x.length - y.length || (x < y ? -1 : x > y ? 1 : 0);
};

/** A markup that is a revision cloud: drawn with that tool, or tagged with a revision. */
const isCloud = (m) => m.type === "revcloud" || !!(m.revision && typeof m.revision === "object");

/** One cloud as a bulletin's change ({ id, page, sheet, sheetName, title, number, description,
 *  file, fileKey }); in a set its id carries its file's key. */
export function change(m, sheet, file = null) {
  const r = m.revision || {};
  const words = String(m.contents || "").split("\n")[0].trim();
  return {
    id: file ? `${file.key}#${m.id}` : m.id, page: m.page, sheet: sheet.number || "", sheetName: [sheet.number, sheet.title].filter(Boolean).join(" "),
    title: words || String(r.description || "").trim() || m.subject || "Revision cloud",
    number: String(r.number || "").trim(), description: String(r.description || ""),
    file: file ? file.name : "", fileKey: file ? file.key : "",
  };
}

/** What a bulletin can draw on: its changes, the revisions (the clouds' and the schedule's), the
 *  current revision (the highest), the next bulletin's number and the letter it starts with. */
export function candidates(changes, schedule, bulletins) {
  const numbers = [...new Set([...schedule, ...changes.map((c) => c.number)].filter(Boolean).map((n) => n.trim()))].sort(revOrder);
  const issued = (bulletins || []).map((b) => Number(b.number)).filter(Number.isFinite);
  return {
    changes, revisions: numbers.map((number) => ({ number })), current: numbers.length ? numbers[numbers.length - 1] : "",
    next: String(issued.length ? Math.max(...issued) + 1 : 1), letter: LETTER,
  };
}

/** The revision a bulletin writes on its sheets: the one asked for, else the highest picked. */
export const bulletinRevision = (asked, picked) => String(asked || "").trim()
  || picked.map((c) => c.number).filter(Boolean).sort(revOrder).pop() || "";

/** The bulletin's own pages (its letter and its transmittal, as asked) added to `pdf`: answers how
 *  many. `sheets`: [{ number, title, file, changes: [change] }]. */
async function bulletinPages(pdf, o, name, revision, sheets) {
  let pages = 0;
  const picked = sheets.flatMap((s) => s.changes);
  if (o.letter) {
    const head = [["To", o.to], ["From", [o.from, o.firm].filter(Boolean).join(", ")], ["Project", o.project], ["Subject", o.title]].filter(([, v]) => v);
    pages += await addReport(pdf, {
      title: name, lines: [o.date, o.project],
      blocks: [
        ...head.map(([k, v]) => ({ text: `${k}: ${v}` })),
        { text: o.letterText || LETTER },
        { heading: "Changes", table: { columns: [{ head: "Sheet", width: 2 }, { head: "Rev", width: 0.6 }, { head: "Change", width: 4 }],
          rows: picked.map((c) => [c.sheetName || c.sheet || `Sheet ${c.page + 1}`, c.number, c.description || c.title]) } },
      ],
    });
  }
  if (o.transmittal) {
    pages += await addReport(pdf, {
      title: `Transmittal · ${name}`, lines: [o.date, o.project],
      blocks: [{ table: { columns: [{ head: "Sheet", width: 1.2 }, { head: "Title", width: 3 }, { head: "Rev", width: 0.6 }, { head: "Changes", width: 0.8 }, { head: "File", width: 2 }],
        rows: sheets.map((s) => [s.number, s.title, revision, String(s.changes.length), s.file]) } }],
    });
  }
  return pages;
}

/** A document's sheets (their indexes) flattened (the markups drawn in, so the clouds show) and
 *  added to the bulletin. */
async function addSheets(pdf, bytes, indexes, name) {
  const source = await loadPdf(bytes, name);
  flattenAnnotations(source);
  const copies = await pdf.copyPages(source, indexes);
  copies.forEach((p) => pdf.addPage(p));
  return copies.length;
}

/** Sets sheets' revision ([[index, rev]]) in a model, one step. */
const tagSheets = (model, indexes, revision) => model.change("revision", () => {
  for (const i of indexes) if (model.pages[i]) model.pages[i].rev = revision;
});

// ---- the page's calls ---------------------------------------------------------------------

export function issueApi(ctx, files, runner) {
  const { model, state, post, pdfjs } = ctx;

  /** What the open document keeps beside its markups (annots.js's extra). */
  const store = () => {
    if (!extra.has(model)) extra.set(model, {});
    return extra.get(model);
  };
  /** Keeps a change of the document's store: it is unsaved until Save writes it. */
  const stored = (changes, unsaved = true) => {
    Object.assign(store(), changes);
    if (unsaved) model.changed("issue", []);
  };
  const issueOf = (o) => (o && o.issue && typeof o.issue === "object" ? o.issue : store().issue || {});
  /** Keeps the record where it came from: the set's comes back to the program, the document's
   *  stays in it. */
  const keep = (o, issue, unsaved = true) => {
    if (!(o && o.issue)) stored({ issue }, unsaved);
    return envelope(issue);
  };

  async function put(url, bytes, query = "?export") {
    const answer = await fetch(url + query, { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
    if (!answer.ok) throw new Error((await answer.text()) || `The file couldn't be written (HTTP ${answer.status}).`);
  }

  const openSheets = () => {
    if (!state.doc) throw new Error("No document is open.");
    return SetFiles.sheets(state.doc, model, { name: "", key: "" }, pdfjs, false);
  };

  /** Each sheet's number and title for the changes on it: its own fields, else its title block. */
  async function sheetNames(doc, m, pages) {
    const out = new Map();
    for (const i of pages) {
      const fields = m.pages[i] || {};
      let number = named(fields.label, i) ? String(fields.label).trim() : "", title = fields.title || "";
      if (!number || !title) {
        const { cells, size } = await readSheet(await doc.getPage(i + 1));
        const block = titleBlock(cells, size);
        number ||= block.number;
        title ||= block.title;
      }
      out.set(i, { number, title });
    }
    return out;
  }

  async function changesOf(doc, m, file = null) {
    const clouds = m.markups.filter(isCloud);
    const names = await sheetNames(doc, m, [...new Set(clouds.map((c) => c.page))]);
    return clouds.map((c) => change(c, names.get(c.page), file));
  }

  /** The open document's revision schedule (the review area's), as numbers. */
  const schedule = () => window.allelin.revisions().revisions.map((r) => r.number);

  /** Adds a revision to the open document's schedule, unless it has it already. */
  function addToSchedule(revision, date, description) {
    if (!schedule().some((n) => revOrder(n, revision) === 0)) window.allelin.addRevision({ number: revision, date, description });
  }

  /** The bulletin's summary as the program reads it (BulletinResult). */
  const result = (o, name, revision, counts) => ({
    name, revision, cancelled: false, failed: 0, added: !!(o.tag && revision), ...counts,
  });

  const bulletins = (issue, o, name, revision) => [...(issue.bulletins || []), { kind: o.kind, number: o.number, name, date: o.date, revision }];

  // ---- Check Set ------------------------------------------------------------------------

  const setCheck = {
    /** Checks the open document's sheets ({ index }): the report (SetCheck.Parse). */
    async run(o = {}) {
      const sheets = await openSheets();
      const issue = store().issue || {};
      const { findings, index } = checkSheets(sheets, { index: o.index, ignored: store().checkIgnored || [], baseline: issue.baseline });
      stored({ issue: afterCheck(issue, sheets, findings, new Date().toISOString()) }, false);
      return { findings, summary: { files: 1, sheets: sheets.length, index } };
    },
    /** Shows a finding: its sheet, its markups selected. */
    async show(f) {
      if (!f || !state.doc) return false;
      if (Number.isInteger(f.page) && f.page !== state.pageIndex) await ctx.goTo(f.page);
      const ids = (f.markups || []).filter((id) => model.get(id));
      if (ids.length) model.select(ids);
      return true;
    },
    /** Leaves findings (keys) out of the document's report, or shows them again. */
    setIgnored(keys, on) {
      const list = new Set(store().checkIgnored || []);
      for (const k of keys || []) { if (on) list.add(k); else list.delete(k); }
      stored({ checkIgnored: [...list].sort() });
      return [...list];
    },
    /** The report ({ format, report, title, project, date }) as a PDF written to the document's
     *  export address, an Excel workbook ({ data }, base64) or CSV ({ text }). */
    async export(o) {
      const findings = (o.report && o.report.findings) || [];
      const columns = ["Severity", "File", "Sheet", "Finding", "Message", "Ignored"];
      const rows = findings.map((f) => [f.severity === "error" ? "Error" : "Check", f.file || "", f.sheetName || f.sheet || `Sheet ${f.page + 1}`,
        CHECKS[f.check] || f.check, f.message, f.ignored ? "Ignored" : ""]);
      if (o.format === "csv") return { text: csv(columns, rows) };
      if (o.format === "xlsx") return { data: base64(xlsx("Set check", columns, rows)) };
      const summary = (o.report && o.report.summary) || {};
      const bytes = await reportPdf({
        title: o.title || "Set check", lines: [o.project, o.date, summary.index],
        blocks: [{ table: { columns: columns.map((head, i) => ({ head, width: [0.7, 1.6, 1.6, 1.4, 4, 0.7][i] })), rows } }],
      });
      await put(state.url, bytes);
      return { bytes: bytes.length };
    },
  };

  // ---- Issue Review ----------------------------------------------------------------------

  const issue = {
    /** The review of the set ({ issue }) or the document. */
    review: (o) => envelope(issueOf(o)),
    /** Signs sheets off ({ keys, on, by, issue }), or clears their sign-off. */
    signOff: (o) => keep(o, signOff(issueOf(o), o.keys || [], !!o.on, o.by || model.author, new Date().toISOString())),
    /** Records the issue going out ({ name, date, issue }). */
    record: (o) => keep(o, record(issueOf(o), o.name || "", o.date || "", new Date().toISOString())),
    /** The review ({ title, project, date, issue }) as a PDF at the document's export address. */
    async export(o) {
      const { review } = envelope(issueOf(o));
      const yes = (b) => (b ? "Yes" : "–"), count = (n) => (n > 0 ? String(n) : "–");
      const bytes = await reportPdf({
        title: o.title || "Issue review", lines: [o.project, o.date, review.line,
          review.baseline ? `Last issue: ${[review.baseline.name, review.baseline.date].filter(Boolean).join(", ")}` : "No issue recorded yet"],
        blocks: [{ table: {
          columns: ["Sheet", "Title", "Unresolved", "RFIs", "Changed", "Seal", "Findings", "Signed Off"].map((head, i) => ({ head, width: [2, 2.6, 0.9, 0.6, 0.9, 0.7, 1, 1.8][i] })),
          rows: review.rows.map((r) => [[r.file, r.sheetName || r.sheet || `Sheet ${r.page + 1}`].filter(Boolean).join(" · "), r.title, count(r.open), count(r.rfis),
            r.unclouded ? "No cloud" : "–", r.signed ? "Yes" : r.unsigned ? "Missing" : "–", count(r.errors + r.checks),
            r.signedOff ? `${r.signedOff.by} ${String(r.signedOff.at).slice(0, 10)}` : yes(false)]),
        } }],
      });
      await put(state.url, bytes);
      return { bytes: bytes.length, sheets: review.rows.length };
    },
  };

  // ---- bulletins --------------------------------------------------------------------------

  const bulletin = {
    /** The open document's clouds as a bulletin's candidates. */
    async candidates() {
      if (!state.doc) throw new Error("No document is open.");
      return candidates(await changesOf(state.doc, model), schedule(), (store().issue || {}).bulletins);
    },
    /** Issues the bulletin (BulletinRequest's options) from the open document: written to its
     *  export address; with `tag`, the revision goes in the schedule and on the sheets. */
    async issue(o) {
      if (!state.doc) throw new Error("No document is open.");
      const picks = new Set(o.picks || []);
      const picked = (await changesOf(state.doc, model)).filter((c) => picks.has(c.id));
      if (!picked.length) throw new Error("No change is picked.");
      const name = `${(o.kind || "Bulletin").trim()} ${String(o.number || "").trim()}`.trim();
      const revision = bulletinRevision(o.revision, picked);
      const indexes = [...new Set(picked.map((c) => c.page))].sort((a, b) => a - b);
      if (o.tag && revision) {
        addToSchedule(revision, o.date, o.title || name);
        tagSheets(model, indexes, revision);
      }
      const pdf = await lib.PDFDocument.create();
      pdf.setTitle(name);
      const sheets = indexes.map((i) => {
        const on = picked.filter((c) => c.page === i);
        return { number: on[0].sheet, title: on[0].sheetName.slice(on[0].sheet.length).trim(), file: state.name, changes: on };
      });
      let pages = await bulletinPages(pdf, o, name, revision, sheets);
      pages += await addSheets(pdf, await writePdf(ctx.PDFDocument, await state.doc.getData(), model), indexes, "The document");
      const bytes = await pdf.save();
      await put(state.url, bytes);
      stored({ issue: { ...(store().issue || {}), bulletins: bulletins(store().issue || {}, o, name, revision) } });
      return result(o, name, revision, { bytes: bytes.length, pages, sheets: indexes.length, changes: picked.length });
    },
  };

  // ---- over a set's files ---------------------------------------------------------------------

  const batch = {
    /** Checks the set's files ({ ignored, index, issue }): the report, each file's result and the
     *  issue record with this check. */
    async checkSet(list, args = {}) {
      const sheets = [];
      const results = await runner.each(list, (file) => files.open(file, async (doc, entry) => {
        const read = await SetFiles.sheets(doc, entry.model, file, pdfjs);
        sheets.push(...read);
        return { value: { sheets: read.length } };
      }));
      const cancelled = results.some((r) => r.cancelled);
      const issue = args.issue || {};
      const { findings, index } = checkSheets(sheets, { index: args.index, ignored: args.ignored || [], baseline: issue.baseline });
      return JSON.stringify({
        results, findings, summary: { files: list.length, sheets: sheets.length, index }, cancelled,
        issue: afterCheck(issue, sheets, findings, new Date().toISOString()),
      });
    },
    /** The clouds of the set's files ({ issue }) as a bulletin's candidates. */
    async bulletinChanges(list, args = {}) {
      const changes = [];
      const results = await runner.each(list, (file) => files.open(file, async (doc, entry) => {
        const found = await changesOf(doc, entry.model, file);
        changes.push(...found);
        return { value: { changes: found.length } };
      }));
      const cancelled = results.some((r) => r.cancelled);
      return JSON.stringify({ results, ...candidates(changes, [], (args.issue || {}).bulletins), cancelled });
    },
    /** Issues a bulletin from the set's files to `url` (BulletinRequest's options, with the set's
     *  issue): the revised sheets of each file in set order; with `tag`, each file's sheets take
     *  the revision and the file is saved. */
    async issueBulletin(list, url, o) {
      const picks = new Set(o.picks || []);
      const name = `${(o.kind || "Bulletin").trim()} ${String(o.number || "").trim()}`.trim();
      const found = [];
      const read = await runner.each(list, (file) => files.open(file, async (doc, entry, bytes) => {
        const mine = (await changesOf(doc, entry.model, file)).filter((c) => picks.has(c.id));
        if (mine.length) found.push({ file, entry, bytes, mine });
        return { value: { changes: mine.length } };
      }));
      if (read.some((r) => r.cancelled)) return JSON.stringify({ results: read, cancelled: true });
      const picked = found.flatMap((f) => f.mine);
      if (!picked.length) throw new Error("No change is picked.");
      const revision = bulletinRevision(o.revision, picked);
      const pdf = await lib.PDFDocument.create();
      pdf.setTitle(name);
      const sheets = found.flatMap(({ file, mine }) => [...new Set(mine.map((c) => c.page))].sort((a, b) => a - b).map((i) => {
        const on = mine.filter((c) => c.page === i);
        return { number: on[0].sheet, title: on[0].sheetName.slice(on[0].sheet.length).trim(), file: file.name, changes: on };
      }));
      let pages = await bulletinPages(pdf, o, name, revision, sheets);
      const saved = new Set();
      for (const { file, entry, bytes, mine } of found) {
        const indexes = [...new Set(mine.map((c) => c.page))].sort((a, b) => a - b);
        let source = bytes;
        if (o.tag && revision) {
          const copy = SetFiles.copy(entry.model);
          tagSheets(copy, indexes, revision);
          source = await files.write(file, bytes, copy);
          saved.add(file.key);
        } else source = await SetFiles.written(bytes, entry.model, file.name);
        pages += await addSheets(pdf, source, indexes, `“${file.name}”`);
      }
      const out = await pdf.save();
      await put(url, out);
      const results = read.map((r) => ({ ...r, saved: saved.has(r.key) }));
      const issue = { ...(o.issue || {}), bulletins: bulletins(o.issue || {}, o, name, revision) };
      return JSON.stringify({ results, ...result(o, name, revision, { bytes: out.length, pages, sheets: sheets.length, changes: picked.length }), issue });
    },
  };

  return { setCheck, issue, bulletin, batch };
}
