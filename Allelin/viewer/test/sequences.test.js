import { test } from "node:test";
import assert from "node:assert/strict";
import { Model } from "../src/marks.js";
import { api, ordered, write } from "../src/sequences.js";

const box = (id, r, created, extra = {}) => ({ id, type: "text", page: 0, created, group: "", style: {}, contents: "note", geometry: { rect: r }, ...extra });

function page(markups) {
  const model = new Model();
  model.reset(1, null);
  model.applyOps(markups.map((markup) => ({ op: "put", markup })));
  const posted = [], ctx = { model, post: (m) => posted.push(m), events: { on() {} } };
  return { model, posted, ctx, ...api(ctx) };
}
const texts = (model) => model.markups.map((m) => m.contents);

test("values are written in each format as the program writes them", () => {
  assert.deepEqual([write(7, "1", 2), write(27, "A"), write(28, "a"), write(1994, "I"), write(0, "A"), write(4000, "I"), write(12, "1", 0)],
    ["07", "AA", "ab", "MCMXCIV", "0", "4000", "12"]);
});

test("numbering boxes: attach in the order placed, a sequence tool's boxes go on from there, the list says what comes next", () => {
  const p = page([box("b", [0, 0, 1, 1], "2"), box("a", [0, 0, 1, 1], "1"), { ...box("r", [0, 0, 1, 1], "3"), type: "rect" }]);
  const first = p.ctx.sequenceNext({ name: "Doors", prefix: "D-", start: 1, step: 1, padding: 2, format: "1" });
  assert.deepEqual([first.contents, first.sequence.key, first.sequence.value], ["D-01", "Doors", 1]);
  p.model.put({ ...box("c", [0, 0, 1, 1], "0"), ...first });
  p.sequence.attach(["b", "a", "r", "c"]);
  assert.deepEqual(texts(p.model), ["D-03", "D-02", "note", "D-01"]);
  assert.deepEqual(JSON.parse(p.sequence.list()).map((s) => [s.key, s.prefix, s.next]), [["Doors", "D-", 4]]);
  p.sequence.set("Doors", { next: 10 });
  assert.equal(p.ctx.sequenceNext({ name: "Doors" }).contents, "D-10");
  assert.deepEqual(JSON.parse(p.sequence.members("Doors")), ["c", "a", "b"]);
  p.sequence.detach(["b"]);
  assert.deepEqual([p.model.get("b").sequence, p.model.get("b").contents], [undefined, "D-03"]);
});

test("deleting a box from the middle tells of the gap, and renumbering past it closes it; the last one leaves none", () => {
  const numbered = (id, value, created) => box(id, [0, 0, 1, 1], created,
    { sequence: { key: "Doors", name: "Doors", prefix: "D", suffix: "", start: 1, step: 1, padding: 0, format: "1", value }, contents: "D" + value });
  const p = page([numbered("a", 1, "1"), numbered("b", 2, "2"), numbered("c", 3, "3"), numbered("d", 4, "4")]);
  p.model.remove("b");
  assert.deepEqual(p.posted, [{ type: "sequenceGap", sequence: "Doors", value: "D2", after: 1, offer: true }]);
  p.renumber({ sequence: "Doors", after: 1, by: "placed" });
  assert.deepEqual(texts(p.model), ["D1", "D2", "D3"]);
  assert.equal(JSON.parse(p.sequence.list())[0].next, 4);
  p.model.remove("d");
  assert.equal(p.posted.length, 1);
  // A changed prefix rewrites the box's text.
  p.model.update("a", (m) => { m.sequence.prefix = "Door "; });
  assert.equal(p.model.get("a").contents, "Door 1");
});

test("Renumber by position reads the boxes as lines: left to right, then down", () => {
  const boxes = [box("low", [0, 0, 10, 10], "1"), box("right", [50, 95, 60, 105], "2"), box("left", [0, 90, 10, 100], "3"), box("mid", [30, 40, 40, 50], "4")];
  assert.deepEqual(ordered(boxes, "position").map((m) => m.id), ["left", "right", "mid", "low"]);
  assert.deepEqual(ordered(boxes, "placed").map((m) => m.id), ["low", "right", "left", "mid"]);
});
