import { test } from "node:test";
import assert from "node:assert/strict";
import { Model } from "../src/marks.js";

function drawn(pages = 2) {
  const model = new Model();
  model.reset(pages, null);
  const a = model.put(model.make("rect", 0, { rect: [0, 0, 10, 10] }));
  const b = model.put(model.make("line", 1, { points: [[0, 0], [5, 5]] }));
  return { model, a, b };
}

test("one change is one undo step, and redo puts it back, order and all", () => {
  const { model, a, b } = drawn();
  model.change("edit", () => {
    model.update(a.id, (m) => { m.style.stroke = "#00FF00"; });
    model.remove(b.id);
  });
  assert.equal(model.done.length, 3);
  model.undo();
  assert.deepEqual(model.markups.map((m) => [m.id, m.style.stroke]), [[a.id, undefined], [b.id, undefined]]);
  model.redo();
  assert.deepEqual(model.markups.map((m) => [m.id, m.style.stroke]), [[a.id, "#00FF00"]]);
  model.undo();
  model.restack([b.id]);
  model.undo();
  assert.deepEqual(model.markups.map((m) => m.id), [a.id, b.id]);
  model.put(model.make("pen", 0, {}));
  assert.equal(model.canRedo(), false);
});

test("a delta names what changed and went since a revision; an unknown one asks for the whole", () => {
  const { model, a, b } = drawn();
  const since = model.rev;
  model.update(a.id, (m) => { m.contents = "x"; });
  model.remove(b.id);
  const delta = JSON.parse(model.delta(since));
  assert.deepEqual([delta.base, delta.changed.map((m) => m.contents), delta.removed, "pages" in delta], [since, ["x"], [b.id], false]);
  assert.equal(JSON.parse(model.delta(-1)).markups.length, 1);
  assert.equal(JSON.parse(model.delta(model.rev + 5)).whole, true);
});

test("sheets moved and removed take their markups and fields along, deltas carry the sheets, and undo brings them back", () => {
  const { model, a, b } = drawn(3);
  model.pages[1].title = "Plan";
  const since = model.rev;
  model.reorderPages([1, -1, 2], ["B", "", "C"], [{}, { title: "New" }]);
  assert.deepEqual(model.markups.map((m) => [m.id, m.page]), [[b.id, 0]]);
  assert.equal(model.get(a.id), null);
  const delta = JSON.parse(model.delta(since));
  assert.deepEqual([delta.removed, delta.pages.map((p) => [p.label, p.title])], [[a.id], [["B", "Plan"], ["", "New"], ["C", undefined]]]);
  model.undo();
  assert.deepEqual([model.markups.map((m) => [m.id, m.page]), model.pages.map((p) => p.title)], [[[a.id, 0], [b.id, 1]], [undefined, "Plan", undefined]]);
});

test("an amend joins the step just made: one undo takes both back", () => {
  const { model, a } = drawn();
  model.update(a.id, (m) => { m.sequence = { prefix: "D-" }; });
  model.amend(() => model.update(a.id, (m) => { m.contents = "D-1"; }));
  assert.equal(model.get(a.id).contents, "D-1");
  model.undo();
  assert.deepEqual([model.get(a.id).sequence, model.get(a.id).contents], [undefined, ""]);
});

test("a sheet's fields change in a step with its markups, and deltas carry the sheets; undo puts both back", () => {
  const { model, a } = drawn();
  const since = model.rev;
  model.change("scale", () => {
    model.pages[0].scales = [{ name: "1:100" }];
    model.update(a.id, (m) => { m.contents = "2 m"; });
  });
  assert.deepEqual(JSON.parse(model.delta(since)).pages[0].scales, [{ name: "1:100" }]);
  model.undo();
  assert.deepEqual([model.pages[0].scales, model.get(a.id).contents], [undefined, ""]);
});

test("others' changes come in as no undo step of this user's and leave the document as saved as it was", () => {
  const { model, a } = drawn();
  model.dirty = false;
  const steps = model.done.length;
  model.applyOps([{ op: "put", markup: { ...model.get(a.id), contents: "theirs" } }], { history: false });
  assert.deepEqual([model.get(a.id).contents, model.done.length, model.dirty], ["theirs", steps, false]);
});
