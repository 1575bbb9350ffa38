import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument } from "pdf-lib";
import { checkSheets } from "../src/setcheck.js";
import { afterCheck, bulletinRevision, candidates, change, envelope, record, revOrder, signOff } from "../src/issue.js";
import { Runner, batchApi, commentsOf, sheetsFor } from "../src/batch.js";
import { Model } from "../src/marks.js";
import { forClient } from "../src/clientcopy.js";
import { mergePlan, moved, realScale, unique } from "../src/trace.js";
import { csv, reportPdf, xlsx } from "../src/setreport.js";
import { wrap } from "../src/report.js";
import { printOf } from "../src/setfiles.js";

/** A sheet as the set's reader hands it over, words given as cells. */
const sheet = (number, page, words = [], more = {}) => ({
  file: "a.pdf", fileKey: "/s/a.pdf", page, number, title: "PLAN", rev: "", hasText: true, index: false, scaled: true,
  cells: words.map((s) => ({ s, x0: 0, x1: 10, y: 0, size: 10 })), markups: [], signed: false, print: "p" + page, ...more,
});
const found = (report) => report.findings.map((f) => [f.check, f.page, f.severity]);

test("Check Set finds numbers repeated, skipped or missing, and references to sheets that aren't there", () => {
  const sheets = [
    sheet("A-101", 0, ["SEE A-301", "3/A-501", "M-101", "A-102"]),
    sheet("A-102", 1),
    sheet("A-105", 2),
    sheet("A-101", 3, [], { fileKey: "/s/b.pdf", file: "b.pdf" }),
    sheet("", 4, [], { hasText: false }),
  ];
  const report = checkSheets(sheets);
  assert.deepEqual(found(report), [
    ["ref", 0, "error"], ["detail", 0, "error"], ["discipline", 0, "check"],
    ["duplicate", 3, "error"], ["noText", 4, "check"], ["unnumbered", 4, "check"], ["gap", 2, "check"],
  ]);
  assert.match(report.findings.find((f) => f.check === "gap").message, /numbers 103, 104 are missing/);
  assert.match(report.findings.find((f) => f.check === "duplicate").message, /a\.pdf, sheet 1/);
  // The same finding keeps its key from run to run, and comes back flagged once ignored.
  const key = report.findings[0].key;
  assert.equal(checkSheets(sheets, { ignored: [key] }).findings.find((f) => f.key === key).ignored, true);
});

test("Check Set holds the sheets against the index, the last issue, their markups, scales and seals", () => {
  const cloud = { id: "c", type: "revcloud" }, note = { id: "n", type: "text" }, done = { id: "d", type: "text", status: "Completed" };
  const sheets = [
    sheet("A-101", 0, [], { rev: "1", markups: [note, done], print: "new", signed: true }),
    sheet("A-102", 1, ["SCALE: 1/8\" = 1'-0\""], { scaled: false, markups: [cloud], print: "new" }),
    sheet("A-103", 2, [], { scaled: false }),
  ];
  const index = [{ number: "A-101", rev: "2" }, { number: "A-102" }, { number: "A-109", title: "DETAILS" }];
  const baseline = { name: "Issue 1", sheets: { "/s/a.pdf|0": "old", "/s/a.pdf|1": "old" } };
  const report = checkSheets(sheets, { index, baseline });
  assert.deepEqual(found(report), [
    ["open", 0, "check"], ["unclouded", 0, "check"], ["unsigned", 1, "check"], ["scale", 2, "check"], ["unsigned", 2, "check"],
    ["indexRev", 0, "check"], ["indexMissing", 2, "error"], ["indexExtra", 0, "check"],
  ]);
  assert.deepEqual(report.findings.find((f) => f.check === "open").markups, ["n"]);
  assert.match(report.index, /3 rows\): 1 sheet not in it, 1 row with no sheet/);
});

test("a sheet's print follows what it draws, not the names a load gives its fonts", () => {
  const ops = (font, x) => ({ fnArray: [31, 37, 44], argsArray: [null, [font, 12], [new Float32Array([x, 20.004])]] });
  assert.equal(printOf(ops("g_d1_f1", 10)), printOf(ops("g_d7_f1", 10)));
  assert.notEqual(printOf(ops("g_d1_f1", 10)), printOf(ops("g_d1_f1", 11)));
});

test("an issue record takes each check's sheets, their sign-offs, and an issue recorded as the next baseline", () => {
  const sheets = [sheet("A-101", 0, [], { markups: [{ id: "n", type: "text" }] }), sheet("A-102", 1)];
  assert.throws(() => record({}, "Issue 1", "2026-05-01", "t"), /Run Check Set/);
  let issue = afterCheck({}, sheets, checkSheets(sheets).findings, "2026-05-01T10:00:00Z");
  assert.deepEqual(issue.last.rows.map((r) => [r.key, r.open, r.ready]), [["/s/a.pdf|0", 1, false], ["/s/a.pdf|1", 0, true]]);
  issue = signOff(issue, ["/s/a.pdf|1"], true, "Ann", "t1");
  assert.equal(envelope(issue).review.line, "2 sheets: 1 ready, 1 not ready · 1 signed off");
  assert.deepEqual(signOff(issue, ["/s/a.pdf|1"], false, "Ann", "t2").signOffs, {});
  issue = record(issue, "Issue 1", "2026-05-01", "t3");
  assert.deepEqual([issue.baseline.sheets, issue.baseline.signOffs, issue.signOffs], [{ "/s/a.pdf|0": "p0", "/s/a.pdf|1": "p1" }, { "/s/a.pdf|1": { by: "Ann", at: "t1" } }, {}]);
  assert.deepEqual(envelope(issue).review.baseline, { name: "Issue 1", date: "2026-05-01" });
});

test("a bulletin draws on the clouds: revisions in order, the highest current, the next number after those issued", () => {
  assert.deepEqual(["B", "10", "A", "AA", "Z"].sort(revOrder), ["A", "B", "Z", "AA", "10"].sort(revOrder));
  assert.deepEqual(["10", "9", "2"].sort(revOrder), ["2", "9", "10"]);
  const c = change({ id: "c1", page: 2, contents: "", revision: { number: " 3 ", description: "Doors" } }, { number: "A-103", title: "PLAN" }, { key: "/s/a.pdf", name: "a.pdf" });
  assert.deepEqual([c.id, c.sheetName, c.title, c.number], ["/s/a.pdf#c1", "A-103 PLAN", "Doors", "3"]);
  const all = candidates([c, { ...c, number: "" }], ["1", "3"], [{ number: "4" }, { number: "x" }]);
  assert.deepEqual([all.revisions, all.current, all.next], [[{ number: "1" }, { number: "3" }], "3", "5"]);
  assert.equal(candidates([], [], []).next, "1");
  assert.equal(bulletinRevision("", [{ number: "B" }, { number: "AA" }, { number: "" }]), "AA");
  assert.equal(bulletinRevision(" C ", [{ number: "B" }]), "C");
});

test("a set's print takes the sheets typed, by page or number; reviewer comments keep their numbers and responses", () => {
  const labels = ["A-101", "A-102", "", "S-1"];
  assert.deepEqual(sheetsFor("", labels), [0, 1, 2, 3]);
  assert.deepEqual(sheetsFor("3-1, a101; S1, 9, 7-9", labels), [0, 1, 2, 3]);
  assert.deepEqual(sheetsFor("A-999", labels), []);
  assert.deepEqual(commentsOf("1. Fix A-201\n> Done\n>  on sheet 2\n#4 Label doors\nno number"), [
    { number: "1", text: "Fix A-201", response: "Done on sheet 2", sheet: "" },
    { number: "4", text: "Label doors", response: "", sheet: "" },
    { number: "3", text: "no number", response: "", sheet: "" },
  ]);
});

test("a client copy leaves out the statuses, layers and subjects chosen, and what the client isn't to see", () => {
  const markups = [
    { id: "a", type: "rect", layer: "Internal", contents: "ours", author: "Ann" },
    { id: "b", type: "rect", status: "Rejected", contents: "no" },
    { id: "c", type: "rect", subject: "Note", contents: "why", status: "Accepted", author: "Bo", created: "t", columns: { cost: 3 }, replies: [{ author: "Cy", at: "t", text: "ok" }] },
    { id: "d", type: "text", contents: "Label", author: "Bo", created: "t" },
    { id: "e", type: "measureArea", contents: "12 sf" },
  ];
  const { kept, left } = forClient(markups, { excludeLayers: ["Internal"], excludeStatuses: ["Rejected"], excludeSubjects: ["Area"], comments: false, status: false, authors: false, dates: false });
  assert.equal(left, 3);
  assert.deepEqual(kept, [
    { id: "c", type: "rect", subject: "Note", contents: "", author: "", created: "", modified: "" },
    { id: "d", type: "text", contents: "Label", author: "", created: "", modified: "" },
  ]);
  assert.equal(markups[2].contents, "why");
  assert.deepEqual(forClient(markups, { authors: false }).kept[2].replies, [{ author: "", at: "t", text: "ok" }]);
});

test("Detect Revisions over a set reads each file's title blocks and adds the ticked revisions to the files they were read on", async () => {
  const text = (rows) => ({ items: [["REV", 900], ["DESCRIPTION", 940], ["DATE", 1100]].map(([str, x]) => [str, x, 200])
    .concat(rows.flatMap(([n, d, t], i) => [[n, 900, 186 - 14 * i], [d, 940, 186 - 14 * i], [t, 1100, 186 - 14 * i]]))
    .map(([str, x, y]) => ({ str, width: str.length * 5, height: 10, transform: [10, 0, 0, 10, x, y] })) });
  const model = (pages, revisions) => { const m = new Model(); m.reset(pages, null); m.revisions = revisions; return m; };
  const set = [
    { file: { key: "a", name: "a.pdf" }, model: model(2, { list: [{ number: "1", description: "PERMIT", date: "" }], current: "1" }), pages: [[["1", "PERMIT", "2026-01-10"], ["2", "ADDENDUM", "2026-03-02"]], []] },
    { file: { key: "b", name: "b.pdf" }, model: model(1, null), pages: [[["2", "ADDENDUM", "2026-03-02"]]] },
    { file: { key: "c", name: "c.pdf" }, model: model(1, { list: [{ number: "1", description: "PERMIT", date: "" }], current: "1" }), pages: [[["1", "PERMIT", ""]]] },
  ];
  const at = (key) => set.find((s) => s.file.key === key);
  const files = {
    open: (f, fn) => fn({ numPages: at(f.key).pages.length, getPage: async (i) => ({ getTextContent: async () => text(at(f.key).pages[i - 1]) }) }, at(f.key)),
    model: async (f) => at(f.key).model, bytes: async () => new Uint8Array(), write: async (f, bytes, m) => { at(f.key).model = m; },
  };
  const { batch } = batchApi({}, files, new Runner(() => {}));
  const list = set.map((s) => s.file);
  const found = await batch.detectRevisions(list);
  assert.deepEqual(found.sheets, ["a.pdf · 1", "a.pdf · 2", "b.pdf · 1", "c.pdf · 1"]);
  assert.deepEqual(found.rows.map((r) => [r.sheet, r.number]), [[0, "1"], [0, "2"], [2, "2"], [3, "1"]]);
  // Revision 1 is held by both files it was read on; 2 by neither.
  assert.deepEqual(found.schedule.map((r) => r.number), ["1"]);

  const results = JSON.parse(await batch.applyDetectedRevisions({ sheets: found.sheets, revisions: [
    { number: "2", description: "ADDENDUM", date: "2026-03-02", sheets: [0, 2] }] }, list));
  assert.deepEqual(results.map((r) => [r.key, r.saved, r.value.added]), [["a", true, 1], ["b", true, 1], ["c", false, 0]]);
  assert.deepEqual(at("a").model.revisions.list.map((r) => [r.number, r.sheets || []]), [["1", []], ["2", ["1"]]]);
  assert.deepEqual([at("b").model.revisions.list.map((r) => r.number), at("b").model.revisions.current], [["2"], "2"]);
});

test("trace sheets merge down, the shown ones or onto the drawing, and move and turn with their markups", () => {
  const look = (tint, opacity = 0.55) => ({ tint, opacity, dim: false });
  const stack = [{ id: "1", name: "One", shown: true, trace: look("yellow") }, { id: "2", name: "Two", shown: false, trace: look("yellow") }, { id: "3", name: "Three", shown: true, trace: look("white") }];
  assert.deepEqual([mergePlan(stack, "2", "down").targetName, mergePlan(stack, "2", "down").tintsDiffer], ["One", false]);
  assert.equal(mergePlan(stack, "1", "down").ok, false);
  const visible = mergePlan(stack, "2", "visible");
  assert.deepEqual([visible.target.id, visible.sources.map((s) => s.id), visible.tintsDiffer], ["1", ["3"], true]);
  assert.equal(mergePlan(stack.slice(0, 2), "1", "visible").ok, false);
  assert.deepEqual(mergePlan(stack, "3", "drawing").target, null);

  const box = moved({ geometry: { rect: [0, 0, 20, 10] }, style: { rotation: 350 } }, 10, 0, 90, [0, 0]);
  assert.deepEqual([box.geometry.rect.map(Math.round), box.style.rotation], [[-15, 15, 5, 25], 80]);
  assert.deepEqual(moved({ geometry: { points: [[1, 0], [2, 0]] }, style: {} }, 0, 0, 180, [0, 0]).geometry.points.map((p) => p.map(Math.round)), [[-1, 0], [-2, 0]]);
  assert.deepEqual([unique("Trace 1", ["Trace 1", "Trace 1 (2)"]), unique("Trace 3", ["Trace 1"])], ["Trace 1 (3)", "Trace 3"]);
  const quarter = { paper: 0.25, paperUnit: "in", world: 1, worldUnit: "ft" }, eighth = { paper: 0.125, paperUnit: "in", world: 1, worldUnit: "ft" };
  assert.deepEqual([realScale(quarter, eighth), realScale(null, eighth)], [0.5, 1]);
});

test("reports wrap their words, write CSV and Excel as those programs read them, and run on over pages", async () => {
  const width = (s) => s.length;
  assert.deepEqual(wrap("one two three\nfour abcdefghij", 7, width), ["one two", "three", "four", "abcdefg", "hij"]);
  assert.equal(csv(["a", "b"], [["x,y", 'say "hi"'], [3, null]]), 'a,b\r\n"x,y","say ""hi"""\r\n3,\r\n');
  const book = xlsx("Findings", ["Sheet", "Count"], [["A-101 & <B>", 2]]);
  const text = new TextDecoder("latin1").decode(book);
  assert.equal(text.match(/PK\x03\x04/g).length, 6);
  assert.match(text, /<c r="A2" t="inlineStr"><is><t xml:space="preserve">A-101 &amp; &lt;B&gt;<\/t><\/is><\/c><c r="B2"><v>2<\/v><\/c>/);
  assert.equal(new DataView(book.buffer).getUint16(book.length - 12, true), 6);
  const rows = Array.from({ length: 80 }, (_, i) => [String(i), "a sheet title long enough to wrap in its narrow column ✓"]);
  const pdf = await PDFDocument.load(await reportPdf({ title: "Transmittal", lines: ["Tower"], blocks: [{ table: { columns: [{ head: "No." }, { head: "Title" }], rows } }] }));
  assert.ok(pdf.getPageCount() >= 3);
});

test("a set's totals read each key's markup from its own file, the open file's from the page, in its sheet's scale", () => {
  const drawn = (scales) => {
    const model = new Model();
    model.reset(1, null);
    if (scales) model.pages[0].scales = scales;
    model.load([{ id: "m", type: "measureLength", page: 0, geometry: { points: [[0, 0], [72, 0]] }, style: {} }], []);
    return model;
  };
  const eighth = { paper: 0.125, paperUnit: "in", world: 1, worldUnit: "ft" };
  const files = { cache: new Map([["/set/b.pdf", { model: drawn([eighth]) }]]) };
  const { batch } = batchApi({ model: drawn(null) }, files, new Runner(() => {}));
  // 1 in of sheet: 4 ft at the default 1/4" = 1'-0", 8 ft at b.pdf's own 1/8".
  assert.deepEqual(batch.totals(["/set/a.pdf|m", "/set/b.pdf|m", "/set/c.pdf|m"], [], "/set/a.pdf"), [{ kind: "length", value: 12, unit: "ft" }]);
  assert.deepEqual(batch.totals(["m"], [], null), [{ kind: "length", value: 4, unit: "ft" }]);
});
