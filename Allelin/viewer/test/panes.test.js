import { test } from "node:test";
import assert from "node:assert/strict";
import { Model } from "../src/marks.js";
import { api } from "../src/panes.js";

const rect = (id, x = 0) => ({ id, type: "rect", page: 0, style: {}, geometry: { rect: [x, 0, x + 10, 10] } });

/** A pane as the program holds it: a page over a model, its view 400 × 300 with the sheet 16px in
 *  from the scrolled corner, and what it posted. */
function pane(count = 3) {
  const listeners = {}, on = (name, fn) => { (listeners[name] ||= []).push(fn); };
  const view = { scrollLeft: 0, scrollTop: 0, addEventListener: on, getBoundingClientRect: () => ({ left: 0, top: 0 }) };
  const canvas = { getBoundingClientRect: () => ({ left: 16 - view.scrollLeft, top: 16 - view.scrollTop }) };
  const state = { doc: {}, page: {}, pageIndex: 0, pageCount: count, zoom: 1 };
  const model = new Model();
  model.reset(count, null);
  const posted = [];
  const events = { on, emit: (name, data) => (listeners[name] || []).forEach((fn) => fn(data)) };
  const ctx = {
    model, state, view, canvas, events, post: (m) => posted.push(m),
    goTo: async (i) => { state.pageIndex = i; events.emit("shown"); },
    zoomTo: (z) => { state.zoom = z; events.emit("shown"); },
  };
  const page = api(ctx);
  const scroll = (x = view.scrollLeft, y = view.scrollTop) => { Object.assign(view, { scrollLeft: x, scrollTop: y }); listeners.scroll.forEach((fn) => fn()); };
  return { ...page, model, state, posted, scroll, take: (type) => posted.splice(0).filter((m) => m.type === type) };
}

/** The program's relay: each "mirror" message of one pane into the other's receive. */
const relay = (from, to) => from.take("mirror").forEach((m) => to.viewsync.receive(m.ops, m.from, m.seq, m.meta ?? null, m.layout));

test("a pane seeded from the primary takes its changes and gives its own, as no undo step, none coming back", () => {
  const one = pane(), two = pane();
  one.model.put(rect("a"));
  one.viewsync.setRole({ pane: 1, role: "primary", mirror: true });
  two.viewsync.setRole({ pane: 2, role: "second", mirror: true });
  const data = one.viewsync.seedData();
  assert.deepEqual([JSON.parse(data).seq, two.viewsync.seed(data), two.model.get("a").geometry], [0, 1, rect("a").geometry]);
  assert.throws(() => pane(2).viewsync.seed(data), /3 sheets and this one 2/);

  one.model.put(rect("b", 20));
  relay(one, two);
  two.model.restack(["b"]);
  two.model.remove("a");
  relay(two, one);
  assert.deepEqual([one.model.markups.map((m) => m.id), two.model.markups.map((m) => m.id)], [["b"], ["b"]]);
  assert.deepEqual([one.model.done.length, two.model.done.length, one.take("mirror"), two.take("mirror")], [2, 2, [], []]);

  // The stacking order and the layers travel as what else the change moved.
  one.model.put(rect("c", 40));
  relay(one, two);
  one.model.change("layers", () => { one.model.layers.push({ id: "l1", name: "Notes", locked: false }); });
  one.model.restack(["c", "b"]);
  relay(one, two);
  assert.deepEqual([two.model.markups.map((m) => m.id), two.model.layers.map((l) => l.name)], [["c", "b"], ["Notes"]]);

  // Once the primary holds other sheets, pane 2 leaves its edits to the reload; the primary
  // always takes pane 2's.
  one.state.doc = {};
  one.model.put(rect("d"));
  relay(one, two);
  assert.equal(two.model.get("d"), null);
  two.model.put(rect("e"));
  relay(two, one);
  assert.ok(one.model.get("e"));
});

test("synced views tell where they are as they move and follow the other's, with its offset; its sheet only with sheets synced", async () => {
  const one = pane(), two = pane();
  one.scroll(100, 50);
  assert.deepEqual(one.take("view"), []);
  for (const p of [one, two]) p.setViewSync({ on: true, sheets: false });
  one.scroll(120, 50);
  const [told] = one.take("view");
  assert.deepEqual(told.view, { page: 0, zoom: 1, x: 104, y: 34 });

  await two.viewsync.follow(told.view, { dx: 10, dy: -4 });
  two.scroll();
  assert.deepEqual([two.viewsync.current(), two.take("view")], [{ page: 0, zoom: 1, x: 114, y: 30 }, []]);

  await two.viewsync.follow({ page: 2, zoom: 2, x: 10, y: 10 }, {});
  assert.deepEqual([two.state.pageIndex, two.state.zoom, two.viewsync.current().x], [0, 2, 10]);
  // A zoom alone (as a pane says it zooming to follow) isn't followed: it would answer it.
  await two.viewsync.follow({ type: "view", zoom: 3 }, {});
  assert.deepEqual([two.state.zoom, two.viewsync.current().x], [2, 10]);
  two.setViewSync({ on: true, sheets: true });
  await two.viewsync.follow({ page: 2, zoom: 3, x: 0, y: 0 }, {});
  assert.deepEqual([two.state.pageIndex, two.take("view")], [2, []]);

  // Focused again, a pane tells the program its sheet, view and selection.
  two.viewsync.announce();
  assert.deepEqual(two.posted.splice(0).map((m) => m.type), ["page", "view"]);
});
