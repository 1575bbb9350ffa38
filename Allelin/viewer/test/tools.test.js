import { test } from "node:test";
import assert from "node:assert/strict";
import { erase, geometryFor, kneeFor, summary, textStyleState, toolBase, toolForKey, typeOf } from "../src/tools.js";

test("each gesture gives its tool's geometry, and a click makes only a text box", () => {
  const a = [10, 100], b = [60, 40];
  assert.deepEqual(geometryFor("rect", [a, b]), { rect: [10, 40, 60, 100] });
  assert.equal(geometryFor("ellipse", [a, [11, 100]]), null, "a click draws no ellipse");
  assert.deepEqual(geometryFor("text", [a, a], { fontSize: 10, margin: 2 }), { rect: [10, 82, 154, 100] }, "one line of text, hanging from the click");
  assert.deepEqual(geometryFor("arrow", [a, b]), { points: [a, b] });
  assert.equal(geometryFor("line", [a, a]), null);
  assert.deepEqual(geometryFor("pen", [a, a]), { points: [a, a] }, "a dab of ink stays");
  assert.deepEqual(geometryFor("polyline", [a, a, b, b]), { points: [a, b] }, "a double-click's repeated point goes");
  assert.equal(geometryFor("polygon", [a, b, b]), null, "a polygon needs three corners");
  assert.deepEqual(geometryFor("cloud", [a, b, [0, 0]]), { points: [a, b, [0, 0]] });
  const callout = geometryFor("callout", [[0, 0], [100, 50]], { fontSize: 12, margin: 4 });
  assert.deepEqual(callout.leaders, [[[0, 0], [100, 50]]]);
  assert.equal(callout.rect[0], 100, "the box stands away from the tip");
  assert.equal(callout.cloud, undefined);
  const left = geometryFor("cloudCallout", [[0, 0], [-100, 50]], { fontSize: 12, margin: 4 });
  assert.equal(left.rect[2], -100);
  assert.equal(left.cloud.length, 4);
  assert.equal(typeOf("cloudCallout"), "callout");
  assert.deepEqual(toolBase("polygon"), { stroke: "#E00000", fill: "#FFCDD2", width: 2, opacity: 1 });
  assert.equal(toolBase("text").border, false);
  assert.equal(toolBase("arrow").lineEnd, "openArrow", "an arrow's head is in its look, as Properties reads it");
  assert.deepEqual(kneeFor([0, 0, 100, 20], [50, 200]), [50, 20]);
});

test("the eraser takes whole strokes it touches, or cuts out only what it passes over", () => {
  const stroke = [[0, 0], [10, 0], [20, 0], [30, 0], [40, 0]];
  assert.equal(erase(stroke, [[20, 10]], 3, false), null, "out of reach");
  assert.deepEqual(erase(stroke, [[15, 2]], 3, false), [], "a segment in reach takes the whole stroke");
  assert.deepEqual(erase(stroke, [[20, -5], [20, 5]], 3, true), [[[0, 0], [10, 0]], [[30, 0], [40, 0]]]);
  assert.deepEqual(erase(stroke, [[0, 0], [40, 0]], 3, true), [], "nothing left");
  assert.deepEqual(erase([[5, 5]], [[5, 6]], 2, false), [], "a dot");
});

test("tool keys follow the catalog map with Shift and Alt, never with Ctrl", () => {
  const map = { r: "rect", "shift+r": "revcloud", "alt+1": "pen" };
  assert.equal(toolForKey(map, { key: "r" }), "rect");
  assert.equal(toolForKey(map, { key: "R", shiftKey: true }), "revcloud");
  assert.equal(toolForKey(map, { key: "1", altKey: true }), "pen");
  assert.equal(toolForKey(map, { key: "r", ctrlKey: true }), null);
  assert.equal(toolForKey(map, { key: "Delete" }), null);
  assert.equal(toolForKey(map, { key: "q" }), null);
  assert.equal(toolForKey(null, { key: "r" }), null);
});

test("the text styling state and the selection's summary say what the program reads", () => {
  const bold = { type: "text", style: { bold: true, underline: true } };
  const plain = { type: "callout", style: { underline: true } };
  const both = textStyleState([bold, plain], false);
  assert.deepEqual([both.enabled, both.bold, both.underline, both.keys.length], [true, false, true, 4]);
  assert.equal(textStyleState([{ type: "stamp", style: {} }], false).bold, true, "stamps start bold");
  const none = textStyleState([], false, "Bold on");
  assert.deepEqual([none.enabled, none.keys, none.hint, none.note], [false, [], "", "Bold on"]);
  assert.equal(summary([]), null);
  const m = { type: "rect", subject: "Rectangle", contents: "x", style: { stroke: "#00FF00" } };
  assert.deepEqual(summary([m]), { type: "rect", subject: "Rectangle", contents: "x", style: { stroke: "#00FF00" } });
  assert.deepEqual(summary([m, { ...m, type: "ellipse" }]), { type: "multiple", style: { stroke: "#00FF00" } });
});
