import { test } from "node:test";
import assert from "node:assert/strict";
import { changedSince, changes, fromFile } from "../src/history.js";

test("a markup's history: what its file says, then each field, style key and column a change made, a move, a reply", () => {
  const m = { id: "a", created: "2024-01-01T00:00:00.000Z", modified: "2024-02-01T00:00:00.000Z", author: "Ann",
    subject: "Door", style: { color: "#f00" }, geometry: { rect: [0, 0, 1, 1] }, replies: [{ author: "Bo", created: "2024-01-05T00:00:00.000Z", contents: "ok" }] };
  assert.deepEqual(fromFile(m).map((e) => [e.at, e.author, e.action, e.to]), [
    ["2024-01-01T00:00:00.000Z", "Ann", "created", ""], ["2024-02-01T00:00:00.000Z", "", "edited", ""], ["2024-01-05T00:00:00.000Z", "Bo", "replied", "ok"]]);
  const after = { ...m, subject: "Gate", style: { color: "#00f", width: 2 }, geometry: { rect: [5, 0, 6, 1] }, columns: { Cost: 3 },
    group: "g", replies: [...m.replies, { contents: "done" }] };
  assert.deepEqual(changes(m, after, "T", "Cy").map((e) => [e.action, e.field, e.from, e.to]), [
    ["edited", "subject", "Door", "Gate"], ["edited", "style.color", "#f00", "#00f"], ["edited", "style.width", "", "2"],
    ["edited", "columns.Cost", "", "3"], ["moved", "", "", ""], ["grouped", "", "", ""], ["replied", "", "", "done"]]);
  assert.deepEqual([changes(null, m, "T", "Cy")[0].action, changes(m, null, "T", "Cy")[0].author, changes(m, m, "T", "Cy")], ["created", "Cy", []]);
});

test("the changes since a time are the markups made or modified at it or after", () => {
  const ms = [{ id: "old", created: "2024-01-01T00:00:00Z", modified: "2024-01-01T00:00:00Z" },
    { id: "edited", created: "2024-01-01T00:00:00Z", modified: "2024-03-01T00:00:00Z" }, { id: "new", created: "2024-02-01T00:00:00Z", modified: "2024-02-01T00:00:00Z" }];
  assert.deepEqual(changedSince(ms, "2024-02-01T00:00:00Z").map((m) => m.id), ["edited", "new"]);
});
