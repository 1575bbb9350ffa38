import { test } from "node:test";
import assert from "node:assert/strict";
import * as lib from "pdf-lib";
import { groups, reportItems, reportPdf } from "../src/site.js";
import { store } from "../src/photos.js";
import { unbase64 } from "../src/report.js";

// A 2 × 2 JPEG.
const JPEG = unbase64("/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAYEBQYFBAYGBQYHBwYIChAKCgkJChQODwwQFxQYGBcUFhYaHSUfGhsjHBYWICwgIyYnKSopGR8tMC0oMCUoKSj/2wBDAQcHBwoIChMKChMoGhYaKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCj/wAARCAACAAIDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAb/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABgf/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCXAUUYf//Z");

const pages = [{ label: "A-1" }, { label: "" }];
const item = (id, value, extra = {}) => ({ id, type: "callout", page: 0, subject: "Site Item", sequence: { key: "Site Item", value }, status: "Open", visit: "2024-05-02", ...extra });
const markups = [item("c", 3, { page: 1, status: "Closed", visit: "2024-05-01" }), item("a", 1), item("b", 2, { status: "Fixed" }),
  { id: "x", type: "callout", subject: "Site Item" }, { id: "y", type: "rect", subject: "Box", sequence: { value: 9 } }];

test("a report covers the items of its scope, resolved ones as asked, by number, in the groups asked", () => {
  const ids = (o, sel) => reportItems(markups, o, sel).map((m) => m.id);
  assert.deepEqual(ids({ scope: "all" }), ["a", "b", "c"]);
  assert.deepEqual(ids({ scope: "all", includeResolved: false }), ["a"]);
  assert.deepEqual(ids({ scope: "list", ids: ["c", "x", "a"] }), ["a", "c"]);
  assert.deepEqual(ids({ scope: "selection" }, ["b"]), ["b"]);
  assert.deepEqual(ids({ scope: "visit", visit: "2024-05-01" }), ["c"]);
  const all = reportItems(markups, {});
  const titles = (by) => groups(all, by, pages).map((g) => [g.title, g.items.map((m) => m.id)]);
  assert.deepEqual(titles("sheet"), [["Sheet A-1", ["a", "b"]], ["Sheet 2", ["c"]]]);
  assert.deepEqual(titles("status"), [["Open", ["a"]], ["Closed", ["c"]], ["Fixed", ["b"]]]);
  assert.deepEqual(titles("visit"), [["Site visit 2024-05-01", ["c"]], ["Site visit 2024-05-02", ["a", "b"]]]);
  assert.deepEqual(titles("none"), [["", ["a", "b", "c"]]]);
});

test("the report is a PDF: a cover, each item with its place on the sheet and the photos this copy holds, a summary", async () => {
  store.set("p1", { bytes: JPEG });
  const withPhotos = markups.map((m) => (m.id === "a" ? { ...m, label: "Crack in slab", photos: [{ ref: "p1", caption: "North" }, { ref: "gone", caption: "" }] } : m));
  const located = [];
  const locate = async (m) => { located.push(m.id); return JPEG; };
  const made = await reportPdf(lib, withPhotos, pages, { scope: "all", groupBy: "sheet", pageSize: "a4", photoSize: "small", title: "Walk", weather: "Rain", author: "Ann" }, "Tower", "2024-05-02", [], locate);
  assert.deepEqual([made.items, made.photos, made.pages, located], [3, 1, 3, ["a", "b", "c"]]);
  const pdf = await lib.PDFDocument.load(made.bytes);
  assert.deepEqual([pdf.getTitle(), Math.round(pdf.getPage(0).getWidth())], ["Walk", 595]);
  store.clear();
});
