import { test } from "node:test";
import assert from "node:assert/strict";
import { findHits, makeIndex, matcher, pageText, readIndex } from "../src/hits.js";

const run = (s, x, y, { w = s.length * 6, h = 10, a = 0 } = {}) => ({ s, x, y, w, h, a });

test("runs read as words, spaces and lines by where they stand", () => {
  const { text, spans } = pageText([
    run("DOOR", 100, 700), run("12", 124, 700),          // touching: one word
    run("TYPE", 150, 700),                                // a gap: a space
    run("A", 400, 700),                                   // far along the line: another line
    run("WALL", 100, 680),                                // below: another line
    run("UP", 300, 300, { a: Math.PI / 2 }),              // turned: another line
  ]);
  assert.equal(text, "DOOR12 TYPE\nA\nWALL\nUP");
  assert.deepEqual(spans.map((s) => text.slice(s.start, s.end)), ["DOOR", "12", "TYPE", "A", "WALL", "UP"]);
});

test("hits follow the options, sheet by sheet, each with its line, place, snippet and boxes", () => {
  const sheets = [
    { page: 0, sheet: "A-101", runs: [run("Door door DOORS", 0, 100, { w: 90 })],
      notes: [{ id: "m1", page: 0, sheet: "A-101", author: "Ann", subject: "Note", fields: ["Check", "the door swing"], rects: [[1, 2, 3, 4]] }] },
    { page: 1, sheet: "", runs: [run("Fire door", 0, 50, { w: 54 }), run("door", 200, 200, { w: 20, a: Math.PI / 2 })], notes: [] },
  ];
  const find = (q, o) => findHits(sheets, matcher(q, o), o);
  assert.deepEqual(find("door", {}).map((h) => [h.page, h.start]), [[0, 0], [0, 5], [0, 10], [1, 5], [1, 0]]);
  assert.equal(find("door", { matchCase: true }).length, 3);
  assert.equal(find("door", { wholeWord: true }).length, 4);
  assert.deepEqual(find("DO+RS", { regex: true, matchCase: true }).map((h) => h.text), ["Door door DOORS"]);
  assert.equal(find("DO+RS", {}).length, 0);
  assert.equal(find("fire   door", {}).length, 1);
  assert.throws(() => matcher("(", { regex: true }), SyntaxError);

  const [hit] = find("DOORS", { matchCase: true });
  assert.deepEqual({ ...hit, rects: undefined }, { kind: "text", page: 0, sheet: "A-101", text: "Door door DOORS",
    start: 10, length: 5, snippet: "Door door DOORS", rects: undefined });
  assert.deepEqual(hit.rects, [[60, 97.5, 90, 108.5]]);                       // its share of the run
  assert.deepEqual(find("door", {}).at(-1).rects, [[191.5, 200, 202.5, 220]]); // a turned run's box

  const both = find("door", { markups: true });
  assert.deepEqual(both.map((h) => h.kind), ["text", "text", "text", "markup", "text", "text"]);
  assert.deepEqual(both[3], { kind: "markup", id: "m1", page: 0, sheet: "A-101", text: "the door swing", start: 4, length: 4,
    snippet: "the door swing", author: "Ann", subject: "Note", rects: [[1, 2, 3, 4]] });
  assert.deepEqual(find("door", { markups: true, text: false }).map((h) => h.id), ["m1"]);

  const long = "x".repeat(200) + " door " + "y".repeat(200);
  const cut = findHits([{ page: 0, sheet: "", runs: [run(long, 0, 0)] }], matcher("door"), {})[0];
  assert.equal(cut.text.slice(cut.start, cut.start + cut.length), "door");
  assert.ok(cut.text.startsWith("…") && cut.text.endsWith("…") && cut.text.length < 140);
});

test("a file's text index, kept as JSON, finds what its sheets find", () => {
  const sheets = [{ page: 0, sheet: "S1", runs: [{ ...run("Exit sign", 10.1, 20, { w: 54, a: 0.5 }), f: "serif" }],
    notes: [{ page: 0, sheet: "S1", author: "Bo", fields: ["exit here"], rects: [[1, 2, 3, 4]] }] }];
  const kept = readIndex(JSON.stringify(makeIndex(sheets)));
  const o = { markups: true };
  assert.deepEqual(findHits(kept, matcher("exit"), o), findHits(sheets, matcher("exit"), o).map((h) => (h.kind === "markup" ? { ...h, id: "", subject: "" } : h)));
  assert.equal(kept[0].runs[0].f, "serif");
  assert.throws(() => readIndex("{}"), /Not a text index/);
});
