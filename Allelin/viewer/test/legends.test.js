import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument } from "pdf-lib";
import { Model } from "../src/marks.js";
import { corners } from "../src/geometry.js";
import { DEFAULT_SCALE, lengthText, measureOf } from "../src/measure.js";
import { fitted, legendRows, scheduleRows, tableOf } from "../src/legendtable.js";
import { flatten, unflatten } from "../src/flatten.js";
import { addSummary } from "../src/summary.js";
import { api } from "../src/legends.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");
const standardFontDataUrl = new URL("../node_modules/pdfjs-dist/standard_fonts/", import.meta.url).pathname;

/** The words pdf.js reads on each sheet of a PDF. */
async function words(bytes) {
  const doc = await pdfjs.getDocument({ data: bytes.slice(), standardFontDataUrl }).promise;
  const out = [];
  for (let i = 1; i <= doc.numPages; i++) out.push((await (await doc.getPage(i)).getTextContent()).items.map((t) => t.str).join(" "));
  await doc.destroy();
  return out;
}

function marked(pages = 2) {
  const model = new Model();
  model.reset(pages, null);
  const put = (type, page, geometry, extra = {}, style = { stroke: "#0000FF" }) => model.put(model.make(type, page, geometry, style, extra));
  return { model, put };
}

const measure = (m) => {
  const value = measureOf(m, DEFAULT_SCALE);
  return value && { ...value, scale: DEFAULT_SCALE };
};

test("a legend's rows group its sheet's markups or the document's, count them and sum what they measure", () => {
  const { model, put } = marked();
  put("rect", 0, { rect: [0, 0, 10, 10] }, { subject: "Door", contents: "check swing", status: "Open" });
  put("rect", 0, { rect: [0, 0, 10, 10] }, { subject: "Door", contents: "check swing" });
  // 72 points at 1/4" = 1'-0" are 4 ft.
  put("measureLength", 0, { points: [[0, 0], [72, 0]] }, { subject: "Wall" });
  put("measureLength", 0, { points: [[0, 0], [36, 0]] }, { subject: "Wall" });
  put("measureArea", 0, { points: [[0, 0], [72, 0], [72, 72], [0, 72]] }, { subject: "Wall" });
  put("measureCount", 0, { points: [[1, 1], [2, 2], [3, 3]] }, { subject: "Outlet" });
  put("rect", 1, { rect: [0, 0, 10, 10] }, { subject: "Door" });
  put("legend", 0, { rect: [0, 0, 0, 0] }, { subject: "Legend" });
  const rows = (def) => legendRows(model.markups, def, 0, measure, lengthText);

  const sheet = rows({ groupBy: "subject", scope: "sheet" });
  assert.deepEqual(sheet.map((r) => [r.name, r.count, r.length, r.area, r.comments]),
    [["Door", "2", "", "", "check swing"], ["Outlet", "3", "", "", ""], ["Wall", "3", "6'-0\"", "16.00 sq ft", ""]]);
  assert.equal(sheet[0].look.stroke, "#0000FF");
  assert.deepEqual(rows({ groupBy: "subject", scope: "document" }).map((r) => [r.name, r.count]), [["Door", "3"], ["Outlet", "3"], ["Wall", "3"]]);
  assert.deepEqual(rows({ groupBy: "status", scope: "sheet" }).map((r) => [r.name, r.count]), [["None", "7"], ["Open", "1"]]);

  // A revision schedule lists the revisions of its sheet, or of no sheet in particular, in order.
  const schedule = { list: [{ number: "10", date: "", description: "Late" }, { number: "2", date: "2024-01-05", description: "Permit", sheets: ["A-101"] },
    { number: "3", description: "Elsewhere", sheets: ["A-102"] }], current: "10" };
  assert.deepEqual(scheduleRows(schedule, "A-101"), [{ number: "2", date: "2024-01-05", description: "Permit" }, { number: "10", date: "", description: "Late" }]);
  assert.deepEqual(scheduleRows(null, "A-101"), []);
});

test("a legend's table fits its title and rows, cuts long words, and its box keeps the corner that shows top left", () => {
  const legend = (rows, extra = {}) => ({ type: "legend", style: {}, geometry: { rect: [100, 400, 100, 500] },
    legend: { title: "Legend", groupBy: "layer", columns: ["count", "comments"], rows, ...extra } });
  const none = tableOf(legend([]));
  assert.deepEqual(none.cells.map((c) => c.text), ["Legend", "Layer", "Count", "Comments", "No markups"]);
  const long = "word ".repeat(80).trim();
  const row = { name: "Review", look: { stroke: "#E00000" }, count: "2", comments: long };
  const table = tableOf(legend([row, { ...row, name: "No layer", comments: "" }]));
  assert.ok(table.height > none.height && table.width < 9 * 30 + 200, "two rows, the comments cut");
  assert.ok(table.cells.some((c) => c.text.endsWith("…") && c.text.length < long.length));
  assert.equal(table.swatches.length, 0);

  const box = fitted(legend([row]));
  assert.deepEqual([box[0], box[3]], [100, 500]);
  // Turned a quarter (on a sheet turned so), the corner that shows top left stays where it is.
  const turned = fitted({ ...legend([row]), style: { rotation: 90 } });
  assert.deepEqual(corners(turned, 90)[3].map((n) => Math.round(n * 100) / 100), corners([100, 400, 100, 500], 90)[3]);
  assert.deepEqual([turned[2] - turned[0], turned[3] - turned[1]].map(Math.round), [box[2] - box[0], box[3] - box[1]].map(Math.round));
});

test("a live legend follows the markups outside the history, a frozen one waits for Refresh", () => {
  const { model, put } = marked(1);
  const { refreshLegend } = api({ model, state: {}, post: () => {} });
  const legend = (live) => put("legend", 0, { rect: [500, 500, 500, 700] },
    { legend: { title: "Legend", groupBy: "subject", scope: "sheet", columns: ["count"], kind: "markups", live, rows: [] } });
  const liveId = legend(true).id, frozenId = legend(false).id;
  const rows = (id) => model.get(id).legend.rows.map((r) => [r.name, r.count]);
  assert.deepEqual(rows(liveId), [], "made as it was given");

  put("rect", 0, { rect: [0, 0, 10, 10] }, { subject: "Door" });
  const steps = model.done.length;
  put("rect", 0, { rect: [0, 0, 10, 10] }, { subject: "Door" });
  assert.deepEqual(rows(liveId), [["Door", "2"]]);
  assert.equal(model.done.length, steps + 1, "the legend followed inside no step of its own");
  assert.ok(model.get(liveId).geometry.rect[1] < 700 && model.get(liveId).geometry.rect[3] === 700);
  model.undo();
  assert.deepEqual(rows(liveId), [["Door", "1"]]);
  assert.deepEqual(rows(frozenId), []);

  refreshLegend(frozenId);
  assert.deepEqual(rows(frozenId), [["Door", "1"]]);
  model.undo();
  assert.deepEqual(rows(frozenId), [], "Refresh is a step of its own");
});

test("flattened markups are drawn into their sheets and unflatten takes them out again, wherever the sheet went", async () => {
  const { model, put } = marked(2);
  put("text", 1, { rect: [100, 600, 300, 700] }, { contents: "FLATTENED NOTE", subject: "Note" }, { color: "#000000", fontSize: 12 });
  put("rect", 1, { rect: [400, 400, 500, 500] }, { subject: "Box" });
  const pdf = await PDFDocument.create();
  for (const i of [0, 1]) pdf.addPage([1224, 792]).drawText("SHEET " + i, { x: 50, y: 50 });
  await flatten(pdf, model.markups);
  const bytes = await pdf.save();
  assert.deepEqual(await words(bytes), ["SHEET 0", "SHEET 1 FLATTENED NOTE"]);

  // The sheet moved to the front (as the sheets' commands copy it) keeps what it holds.
  const moved = await PDFDocument.create();
  const source = await PDFDocument.load(bytes);
  for (const page of await moved.copyPages(source, [1, 0])) moved.addPage(page);
  const back = unflatten(moved);
  assert.deepEqual(back.map((m) => [m.id, m.type, m.page]), model.markups.map((m) => [m.id, m.type, 0]));
  assert.deepEqual(back.map(({ page, ...m }) => m), model.markups.map(({ page, ...m }) => m));
  assert.deepEqual(await words(await moved.save()), ["SHEET 1", "SHEET 0"]);
  assert.deepEqual(unflatten(moved), []);
});

test("the summary lists each sheet's markups after the sheets, on as many pages as they take", async () => {
  const { model, put } = marked(3);
  for (let i = 0; i < 60; i++) put("rect", 2, { rect: [0, 0, 10, 10] }, { subject: "Box " + i, author: "Ann", contents: "note ".repeat(i % 3 ? 2 : 90) });
  put("cloud", 0, { points: [[0, 0], [5, 5], [9, 0]] }, { subject: "Cloud → east" });
  put("legend", 0, { rect: [0, 0, 0, 0] }, { subject: "Legend" });
  const pdf = await PDFDocument.create();
  for (let i = 0; i < 3; i++) pdf.addPage([1224, 792]);
  const added = await addSummary(pdf, { markups: model.markups, sheets: ["A-101", "A-102", "A-103"], name: "plans.pdf" });
  const text = await words(await pdf.save());
  assert.ok(added > 1 && text.length === 3 + added);
  assert.match(text[3], /^Markups Summary\s+plans\.pdf: 61 markups on 2 sheets/);
  assert.match(text[3], /Sheet A-101: 1 markup .*Cloud \? east.*Sheet A-103: 60 markups/);
  assert.doesNotMatch(text.join(" "), /Legend|A-102/);
  assert.match(text[4], /^Sheet A-103: 60 markups \(continued\)/);
  assert.match(text.at(-1), /Box 59/);
});
