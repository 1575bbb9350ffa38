import { test } from "node:test";
import assert from "node:assert/strict";
import { inMarkup, pattern } from "../src/replace.js";

const run = (m, q, w, o = {}) => {
  const { regex, error } = pattern(q, o);
  return regex ? inMarkup(m, regex, w, o) : error;
};

test("replace matches as the search does: any case unless asked, whole words, a pattern's groups; a plain $ stays as typed", () => {
  const m = { type: "text", subject: "Door", contents: "door, doors; DOOR", replies: [{ contents: "the door" }, null] };
  const all = run(m, "door", "$1 gate");
  assert.deepEqual([all.count, all.markup.subject, all.markup.contents, all.markup.replies[0].contents],
    [5, "$1 gate", "$1 gate, $1 gates; $1 gate", "the $1 gate"]);
  assert.equal(run(m, "door", "gate", { matchCase: true, wholeWord: true }).markup.contents, "gate, doors; DOOR");
  assert.equal(run(m, "(d)oor", "$1ock", { regex: true }).markup.contents, "dock, docks; Dock");
  assert.equal(m.contents, "door, doors; DOOR");
});

test("a measure's or a stamp's text and a numbered box's number stay, their subjects change; a bad pattern is refused", () => {
  for (const extra of [{ type: "measureLength" }, { type: "stamp" }, { type: "text", sequence: { key: "D" } }]) {
    const r = run({ subject: "12 ft", contents: "12 ft", ...extra }, "ft", "m");
    assert.deepEqual([r.count, r.markup.subject, r.markup.contents], [1, "12 m", "12 ft"]);
  }
  assert.match(run({}, "(", "x", { regex: true }), /^The expression isn't valid/);
  assert.match(run({}, "a*", "x", { regex: true }), /matches empty text/);
});
