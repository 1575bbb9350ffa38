import { test } from "node:test";
import assert from "node:assert/strict";
import * as lib from "pdf-lib";
import { counts, isOverdue, log, logPdf, logXlsx, made, natural, withFields } from "../src/rfi.js";
import { readWorkbook } from "../src/readxlsx.js";
import { unbase64 } from "../src/report.js";

const pages = [{ label: "A-101" }, { label: "" }];
const callout = (id, extra = {}) => ({ id, type: "callout", page: 0, contents: "", ...extra });
const rfi = (id, kind, number, extra = {}) => callout(id, { rfi: { kind, number, question: "Q" + number }, status: "Open", ...extra });

test("a markup made an RFI takes the next number of its kind and shows it over its question; its details are checked as they are set", () => {
  const others = [rfi("a", "rfi", "R-9"), rfi("b", "submittal", "4"), callout("c", { contents: "RFI 2\nWhich beam?" })];
  const one = made(others[2], "rfi", others);
  assert.deepEqual([one.rfi.number, one.rfi.question, one.contents, one.status], ["10", "Which beam?", "RFI 10\nWhich beam?", "Open"]);
  assert.equal(made(one, "rfi", others), one);
  // A box without the heading line grows a line down to hold it.
  assert.deepEqual(made(callout("d", { contents: "Q", geometry: { rect: [0, 100, 50, 120] }, style: { fontSize: 10 } }), "rfi", []).geometry.rect, [0, 88, 50, 120]);
  const turned = made(one, "submittal", [...others, one]);
  assert.deepEqual([turned.rfi.kind, turned.rfi.number, turned.rfi.question], ["submittal", "5", "Which beam?"]);

  const all = [...others.slice(0, 2), one];
  const set = withFields(one, { kind: "rfi", number: "11", question: " Size? ", assignedTo: " Eng ", due: "2030-02-28", status: "Answered", location: "Grid C" }, all).markup;
  assert.deepEqual([set.rfi, set.status, set.contents], [{ kind: "rfi", number: "11", question: "Size?", due: "2030-02-28", assignedTo: "Eng", location: "Grid C" }, "Answered", "RFI 11\nSize?"]);
  // The kind changed with the number left out: the next of the new kind.
  assert.equal(withFields(one, { kind: "submittal" }, all).markup.rfi.number, "5");
  assert.match(withFields(one, { number: "R-9" }, all).reason, /in the log already/);
  assert.match(withFields(one, { due: "2030-02-30" }, all).reason, /isn't a date/);
  assert.match(withFields({ ...one, locked: true }, {}, all).reason, /locked/);
  assert.match(withFields(others[2], {}, all).reason, /isn't an RFI/);
});

test("the log holds the RFIs by kind and number, closed and the assistant's drafts left out as asked; counts and overdue follow", () => {
  const markups = [rfi("a", "rfi", "10"), rfi("b", "rfi", "9", { status: "Closed" }), rfi("c", "submittal", "1", { rfi: { kind: "submittal", number: "1", due: "2020-01-01" } }),
    rfi("d", "rfi", "2", { draft: {} }), rfi("e", "rfi", "3", { page: 1, rfi: { kind: "rfi", number: "3", due: "2099-01-01" }, replies: [{ author: "Bo", contents: "Yes" }] }), callout("f")];
  const day = "2024-06-01";
  assert.deepEqual(log(markups, pages, { kind: "all" }, day).map((r) => r.number), ["3", "9", "10", "1"]);
  assert.deepEqual(log(markups, pages, { kind: "rfi", includeClosed: false }, day).map((r) => r.id), ["e", "a"]);
  const e = log(markups, pages, {}, day)[0];
  assert.deepEqual([e.sheet, e.overdue, e.replies.length, log(markups, pages, {}, day)[1].sheet], ["2", false, 1, "A-101"]);
  assert.deepEqual(counts(markups, pages, day), { rfi: 3, submittal: 1, open: 3, overdue: 1 });
  assert.deepEqual([isOverdue("", "2024-05-31", day), isOverdue("Open", day, day), isOverdue("Void", "2020-01-01", day)], [true, false, false]);
  assert.ok(natural("RFI 9", "RFI 10") < 0 && natural("b", "a") > 0);
});

test("the log exports as a PDF of its own with its replies after the table, and as a workbook of one row an RFI", async () => {
  const markups = [rfi("a", "rfi", "1", { rfi: { kind: "rfi", number: "1", question: "Door width?", due: "2020-01-01" }, replies: [{ author: "Bo", created: "2024-01-02T00:00:00Z", contents: "900 mm" }] }),
    rfi("b", "submittal", "1", { status: "Closed" })];
  // The exports' rows carry their markups' spaces, a location's stand-in.
  const rows = log(markups, pages, { kind: "all" }, "2024-06-01").map((r) => ({ ...r, space: r.id === "b" ? "Lobby" : "" }));
  const { bytes, pages: count } = await logPdf(lib, rows, { kind: "all", pageSize: "a4", thread: true, author: "Ann" }, "Tower", "2024-06-01");
  const pdf = await lib.PDFDocument.load(bytes);
  assert.deepEqual([count, pdf.getTitle(), pdf.getAuthor(), Math.round(pdf.getPage(0).getWidth())], [1, "RFI and Submittal Log", "Ann", 842]);
  const sheet = await readWorkbook(unbase64(logXlsx(rows, { kind: "all", author: "Ann" })));
  assert.deepEqual(sheet[0].slice(0, 5), ["No.", "Type", "Sheet", "Location", "Question"]);
  assert.deepEqual(sheet.slice(1).map((r) => [r[0], r[1], r[3], r[4], r[6], r[8]]), [["1", "RFI", "", "Door width?", "2020-01-01 (overdue)", 1], ["1", "Submittal", "Lobby", "Q1", "", 0]]);
});
