import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFContext, PDFName } from "pdf-lib";
import { annotation } from "../src/annots.js";
import { api as exchange, markupOf, readMarkups, toBax, toJson } from "../src/exchange.js";
import { Model } from "../src/marks.js";
import { api as measure } from "../src/measure.js";

function markups() {
  const model = new Model();
  model.reset(2, null);
  model.author = "Ann";
  const put = (type, page, geometry, style, extra = {}) => model.put(model.make(type, page, geometry, style, extra));
  put("rect", 0, { rect: [100, 600, 250, 700] }, { stroke: "#E00000", width: 2, fill: "#FFCDD2" }, { subject: "Box", contents: "see <this> & that", columns: { c1: "12" } });
  put("arrow", 0, { points: [[500, 600], [650, 700]] }, { stroke: "#0000FF", width: 3 });
  put("callout", 1, { rect: [100, 150, 300, 250], leaders: [[[60, 100], [100, 200]]] }, { stroke: "#E00000", width: 1, color: "#000000", fontSize: 10 }, { contents: "Callout" });
  put("measureArea", 1, { points: [[850, 100], [1000, 100], [1000, 250]] }, { stroke: "#E00000" }, { contents: "42.5 sf" });
  put("placed", 1, { rect: [400, 400, 700, 600] }, { stroke: "none" }, { subject: "Placed PDF", placed: { name: "detail.pdf", page: 0, picture: "data:image/png;base64,iVBORw0KGgo=" } });
  return model;
}

const sheets = [{ index: 0, label: "A-101", width: 1224, height: 792 }, { index: 1, label: "A-102", width: 1224, height: 792 }];

test("markups exported as .json or .bax come back the same", () => {
  const model = markups();
  const json = toJson(model.markups, sheets, [], [{ key: "c1", name: "Cost", type: "number" }]);
  assert.deepEqual(readMarkups(json).markups, model.markups);
  assert.deepEqual(readMarkups(json).columns, [{ key: "c1", name: "Cost", type: "number" }]);
  const bax = toBax(model.markups, sheets);
  assert.match(bax, /<Page Index="1">\n<Label>A-102<\/Label>/);
  assert.match(bax, /<Raw>789c/);
  assert.deepEqual(readMarkups("\uFEFF" + bax).markups, model.markups);
  assert.throws(() => readMarkups("{\"a\":1}"), /isn't markups exported/);
  assert.throws(() => readMarkups("plain text"), /isn't a markups file/);
});

test("another program's annotations become markups of their kinds", () => {
  const model = markups();
  const context = PDFContext.create();
  const foreign = (m) => {
    const dict = annotation(context, m, null, new Map());
    dict.delete(PDFName.of("AP"));
    // The box inside the rectangle, as such a program says it (/RD).
    if (m.type === "rect") dict.set(PDFName.of("RD"), context.obj([2, 2, 2, 2]));
    return markupOf(dict, m.page);
  };
  const [box, arrow, callout, area] = model.markups.map(foreign);
  assert.deepEqual([box.type, box.geometry.rect, box.style.stroke, box.style.fill, box.contents, box.author], ["rect", [100, 600, 250, 700], "#E00000", "#FFCDD2", "see <this> & that", "Ann"]);
  assert.deepEqual([arrow.type, arrow.geometry.points, arrow.style.lineEnd], ["arrow", [[500, 600], [650, 700]], "openArrow"]);
  assert.deepEqual([callout.type, callout.geometry.leaders, callout.style.color, callout.style.fontSize], ["callout", [[[60, 100], [100, 200]]], "#000000", 10]);
  assert.deepEqual([area.type, area.page, area.geometry.points.length], ["measureArea", 1, 3]);
  assert.equal(markupOf(context.obj({ Type: "Annot", Subtype: "Widget", Rect: [0, 0, 1, 1] }), 0), null);
});

test("the Allelin file keeps a sheet's scale; importing it gives the scale back to a sheet without one, in the import's step", async () => {
  const el = () => ({ style: {}, setAttribute() {}, appendChild() {}, addEventListener() {} });
  globalThis.document = { createElementNS: el, addEventListener() {} };
  const page = () => {
    const model = new Model();
    model.reset(2, null);
    const state = { pageCount: 2, url: "doc", doc: { getPage: async () => ({ view: [0, 0, 1224, 792] }) } };
    const ctx = { model, state, post() {}, view: el(), paper: el(), canvas: {}, events: { on() {} }, toolHandlers: new Map(), addSummary() {}, pointerFilters: [] };
    globalThis.window = { allelin: { ...measure(ctx), ...exchange(ctx) } };
    return { model, ...window.allelin };
  };
  const eighth = { name: "1/8\" = 1'-0\"", paper: 0.125, paperUnit: "in", world: 1, worldUnit: "ft", precision: 16 };
  const from = page();
  from.setScale(1, eighth);
  from.model.put(from.model.make("measureLength", 1, { points: [[0, 0], [144, 0]] }));
  let text;
  globalThis.fetch = async (_, { body }) => { text = new TextDecoder().decode(body); return { ok: true }; };
  await from.exportMarkups(null, { format: "json" });
  const to = page();
  assert.equal(to.importMarkups(text), 1);
  assert.deepEqual([to.model.pages[1].scales, to.model.markups[0].contents], [[eighth], "16'-0\""]);
  to.model.undo();
  assert.deepEqual([to.model.pages[1].scales, to.model.markups.length], [undefined, 0]);
});
