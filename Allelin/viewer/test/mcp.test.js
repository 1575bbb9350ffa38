import { test } from "node:test";
import assert from "node:assert/strict";
import { Model } from "../src/marks.js";
import { DRAFT, markupRow, mcpApi } from "../src/mcp.js";

/** A window's page with a document of two sheets, the second's crop box 100 points in. */
function page() {
  const model = new Model();
  model.reset(2, ["A-101", ""]);
  model.author = "Ana Ruiz";
  const views = [[0, 0, 1224, 792], [100, 50, 712, 842]];
  const state = { doc: { numPages: 2, getPage: async (n) => ({ view: views[n - 1], rotate: 0 }) }, pageCount: 2, name: "plan.pdf" };
  return { model, mcp: mcpApi({ model, state, post: () => {} }) };
}

test("an assistant's markups are made of its boxes, by tool, tool chest entry or stamp, as one undo step, on the Draft layer when asked", async () => {
  const { model, mcp } = page();
  const styles = { rect: { stroke: "#0000FF", width: 3 } };
  const presets = [{ type: "cloud", name: "Site Query", style: { stroke: "#00AA00" } }];
  const { added } = await mcp.addMarkups([
    { sheet: 2, type: "rect", text: "Check", x: 10, y: 20, width: 30, height: 40 },
    { sheet: 1, type: "site query", x: 0, y: 0, width: 10, height: 5 },
    { sheet: 1, type: "Approved", x: 500, y: 300, width: 120, height: 40 },
    { sheet: 1, type: "arrow", x: 5, y: 5, width: 20, height: -5 },
  ], true, "Ana Ruiz", styles, presets);
  const [box, cloud, stamp, arrow] = added.map((id) => model.get(id));
  assert.deepEqual([box.page, box.geometry.rect, box.style.stroke, box.style.width, box.contents, box.layer], [1, [110, 70, 140, 110], "#0000FF", 3, "Check", DRAFT]);
  assert.deepEqual([cloud.type, cloud.subject, cloud.style.stroke, cloud.style.cloud, cloud.geometry.points.length], ["cloud", "Site Query", "#00AA00", true, 4]);
  assert.deepEqual([stamp.type, stamp.stamp.title, stamp.contents.split("\n")[1].startsWith("by Ana Ruiz on ")], ["stamp", "APPROVED", true]);
  assert.deepEqual(arrow.geometry.points, [[5, 5], [25, 0]]);
  assert.deepEqual([model.done.length, model.layers.map((l) => l.name)], [1, [DRAFT]]);
  model.undo();
  assert.deepEqual([model.markups, model.layers], [[], []]);

  // Read back, a markup's place is the one it was given, from its sheet's corner.
  await mcp.addMarkups([{ sheet: 2, type: "text", text: "Note", x: 10, y: 20, width: 30, height: 40 }], false, "Ana Ruiz", {}, []);
  const read = await mcp.markups("allelin-doc://app/1");
  assert.deepEqual(read.sheets.map((s) => [s.sheet, s.label, s.width, s.height]), [[1, "A-101", 1224, 792], [2, "2", 612, 792]]);
  assert.deepEqual(Object.entries(read.markups[0]).filter(([k]) => ["sheet", "type", "text", "x", "y", "width", "height", "layer"].includes(k)),
    [["sheet", 2], ["type", "text"], ["text", "Note"], ["x", 10], ["y", 20], ["width", 30], ["height", 40], ["layer", ""]]);

  // Nothing is made when one of them can't be.
  for (const [item, why] of [[{ sheet: 3, type: "rect", x: 0, y: 0 }, /Markup 1: there is no sheet 3/],
    [{ sheet: 1, type: "scribble", x: 0, y: 0 }, /“scribble” is no markup tool/], [{ sheet: 1, type: "rect", x: "left", y: 0 }, /must be numbers/]]) {
    await assert.rejects(mcp.addMarkups([item], false, "", {}, []), why);
  }
  assert.equal(model.markups.length, 1);
});

test("a measure reads with its value, a turned box by the corners it reaches", () => {
  const row = markupRow({ id: "m", page: 0, type: "measureLength", measureText: "12'-6\"", style: { width: 4 }, geometry: { points: [[0, 0], [90, 0]] } });
  assert.deepEqual([row.x, row.width, row.height, row.measure], [0, 90, 0, "12'-6\""]);
  const turned = markupRow({ id: "t", page: 0, type: "rect", style: { rotation: 90 }, geometry: { rect: [0, 0, 40, 20] } });
  assert.deepEqual([turned.x, turned.y, turned.width, turned.height], [10, -10, 20, 40]);
});
