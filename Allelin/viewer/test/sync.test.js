import { test } from "node:test";
import assert from "node:assert/strict";
import { Model } from "../src/marks.js";
import { SyncState } from "../src/syncstate.js";
import { linkRow } from "../src/share.js";
import { api } from "../src/sync.js";

const rect = (id, x = 0) => ({ id, type: "rect", page: 0, geometry: { rect: [x, 0, x + 10, 10] } });

test("a change made here waits in the queue, one write a markup, based on the head it was made on", () => {
  const s = new SyncState({ client: "A" });
  s.known.set("m1", { seq: 4, markup: rect("m1") });
  s.local("put", "m1", rect("m1", 5));
  s.local("put", "m1", rect("m1", 9));
  assert.deepEqual(s.queue.map((q) => [q.op, q.id, q.base, q.markup.geometry.rect[0]]), [["put", "m1", 4, 9]]);
  s.local("delete", "m1");
  const [sent] = s.take();
  assert.deepEqual([sent.op, sent.base, s.take()], ["delete", 4, []]);
  // A write made while the last is on its way waits beside it; a lost answer sends both again.
  s.local("put", "m2", rect("m2"));
  s.failed();
  assert.deepEqual(s.take().map((q) => q.opId), [sent.opId, s.queue[1].opId]);
});

test("the server's changes go into the model, ours taken off the queue, but not on a markup we are still writing", () => {
  const s = new SyncState({ client: "A" });
  s.local("put", "m1", rect("m1", 1));
  s.local("put", "m3", rect("m3"));
  const [, mine] = s.queue;
  const ops = s.received({
    head: 4,
    changed: [{ seq: 2, client: "B", name: "Bo", op: "x2", markup: rect("m1", 7) }, { seq: 1, client: "B", name: "Bo", op: "x1", markup: rect("m2") },
      { seq: 3, client: "A", op: mine.opId, markup: rect("m3") }],
    removed: [{ seq: 4, client: "B", name: "Cy", op: "x4", id: "m4" }],
  });
  assert.deepEqual(ops, [{ op: "put", markup: rect("m2") }, { op: "put", markup: rect("m3") }, { op: "delete", id: "m4" }]);
  assert.deepEqual([s.head, s.queue.map((q) => q.id), s.latest], [4, ["m1"], "Cy"]);
  // Read again from an older head, nothing is taken twice.
  assert.deepEqual(s.received({ head: 4, changed: [{ seq: 1, client: "B", op: "x1", markup: rect("m2") }] }), []);
});

test("a refused write, or one a later change overtook on its way, gives way to the server's copy", () => {
  const s = new SyncState({ client: "A" });
  s.local("put", "m1", rect("m1", 1));
  s.local("put", "m2", rect("m2", 1));
  s.local("put", "m3", rect("m3", 1));
  const [w1, w2, w3] = s.take();
  s.received({ head: 6, changed: [{ seq: 6, client: "B", op: "x6", markup: rect("m2", 8) }] });
  const ops = s.answered([
    { opId: w1.opId, refused: true, seq: 3, current: rect("m1", 3) },
    { opId: w2.opId, seq: 5 },
    { opId: w3.opId, seq: 4 },
  ]);
  assert.deepEqual(ops, [{ op: "put", markup: rect("m1", 3) }, { op: "put", markup: rect("m2", 8) }]);
  assert.deepEqual([s.queue, s.seqOf("m3"), s.known.get("m3").markup], [[], 4, rect("m3", 1)]);
});

test("a former session's queue goes back into the model; markups the server never had are queued for it", () => {
  const s = new SyncState({ client: "A", head: 9, queue: [{ opId: "o1", op: "put", id: "m1", base: 2, markup: rect("m1", 4) }, { opId: "o2", op: "delete", id: "m2", base: 3 }, { bad: 1 }] });
  assert.deepEqual(s.pending(), [{ op: "put", markup: rect("m1", 4) }, { op: "delete", id: "m2" }]);
  s.received({ head: 9, changed: [{ seq: 5, client: "B", op: "x", markup: rect("m5") }] });
  assert.equal(s.seed([rect("m1"), rect("m5"), rect("m6")]), 1);
  assert.deepEqual(s.queue.map((q) => [q.id, q.base]), [["m1", 2], ["m2", 3], ["m6", 0]]);
});

test("a share link's row: what it shares, its settings, and its receipt as it goes from live to off", () => {
  const link = { id: "k", url: "u", scope: "sheet", sheet: { index: 2, label: "" }, comments: true, requireEmail: true,
    expires: "2027-01-12T10:00:00.000Z", created: "2026-12-13T10:00:00.000Z", by: "Ana", opened: 1, state: "live" };
  assert.deepEqual(linkRow(link), { id: "k", url: "u", state: "live", title: "Sheet 3",
    summary: "Comments allowed · Asks for an email · Expires 2027-01-12", receipt: "Made by Ana, 2026-12-13 · opened 1 time" });
  const off = linkRow({ ...link, scope: "document", expires: null, comments: false, requireEmail: false, state: "revoked", revoked: "2026-12-14T09:00:00.000Z" });
  assert.deepEqual([off.title, off.summary, off.receipt], ["Whole document", "View only · Never expires", "Turned off 2026-12-14"]);
  assert.equal(linkRow({ ...link, state: "expired" }).receipt, "Expired 2027-01-12");
});

test("offline, a markup waits in the queue the program keeps, and goes to the server once it answers", async (t) => {
  let online = false;
  const sent = [];
  const reply = (value) => new Response(JSON.stringify(value), { status: 200, headers: { "Content-Type": "application/json" } });
  t.mock.method(globalThis, "fetch", async (url, { method, body, signal }) => {
    if (!online) throw new TypeError("Failed to fetch");
    const u = new URL(url);
    if (method === "POST" && u.pathname.endsWith("/changes")) {
      const { ops } = JSON.parse(body);
      sent.push(...ops);
      return reply({ head: sent.length, results: ops.map((o, i) => ({ opId: o.opId, seq: sent.length - ops.length + i + 1 })), notices: [] });
    }
    if (method === "GET" && u.searchParams.get("wait") !== "0") {
      await new Promise((_, reject) => signal.addEventListener("abort", () => reject(new Error("aborted"))));
    }
    if (method === "GET") return reply({ head: 0, stamp: 1, docRev: 1, changed: [], removed: [], presence: [], writer: null, saved: null });
    return new Response(null, { status: 204 });
  });
  const model = new Model();
  model.reset(1, null);
  const posts = [];
  const { sync } = api({ model, post: (m) => posts.push(structuredClone(m)), state: { pageIndex: 0 }, events: { on() {}, emit() {} } });
  const until = async (check) => {
    for (let i = 0; i < 100 && !check(); i++) await new Promise((r) => setTimeout(r, 50));
    assert.ok(check(), JSON.stringify(posts.slice(-3)));
  };
  const last = (type) => posts.filter((m) => m.type === type).at(-1);

  sync.connect({ server: "http://127.0.0.1:9/", token: "t", project: "p", path: "a.pdf", client: "L-1", head: 0, queue: [] });
  t.after(() => sync.disconnect());
  model.put(rect("m1"));
  await until(() => last("syncStatus")?.state === "offline");
  assert.deepEqual([last("syncStatus").pending, last("syncPersist").queue.map((q) => q.id)], [1, ["m1"]]);
  assert.match(last("syncStatus").error, /Failed to fetch/);

  online = true;
  await until(() => last("syncStatus").state === "live" && last("syncStatus").pending === 0);
  assert.deepEqual(sent.map((q) => [q.op, q.id]), [["put", "m1"]]);
  assert.deepEqual(last("syncPersist").queue, []);
});

test("an issue offered, taken back, and uploaded again under the same number is offered again", async (t) => {
  const revs = [1, 2, 1, 2];
  let polls = 0;
  const reply = (value) => new Response(JSON.stringify(value), { status: 200, headers: { "Content-Type": "application/json" } });
  t.mock.method(globalThis, "fetch", async (url, { signal }) => {
    const u = new URL(url);
    if (u.pathname === "/api/v1/version") return reply({ docRev: 2, by: "Ana", at: "2026-12-13T10:00:00Z" });
    if (!u.pathname.endsWith("/changes")) return new Response(null, { status: 204 });
    if (polls === revs.length) await new Promise((_, reject) => signal.addEventListener("abort", () => reject(new Error("aborted"))));
    return reply({ head: 0, stamp: polls, docRev: revs[polls++], changed: [], removed: [], presence: [], writer: null, saved: null });
  });
  const model = new Model();
  model.reset(1, null);
  const posts = [];
  const { sync } = api({ model, post: (m) => posts.push(m), state: { pageIndex: 0 }, events: { on() {}, emit() {} } });
  sync.connect({ server: "http://127.0.0.1:9", token: "t", project: "p", path: "a.pdf", client: "L-1", head: 0, queue: [] });
  t.after(() => sync.disconnect());
  for (let i = 0; i < 100 && posts.filter((m) => m.type === "syncVersion").length < 2; i++) await new Promise((r) => setTimeout(r, 20));
  assert.deepEqual(posts.filter((m) => m.type === "syncVersion").map((m) => m.docRev), [2, 2]);
});
