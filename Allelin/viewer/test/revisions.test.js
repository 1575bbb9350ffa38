import { test } from "node:test";
import assert from "node:assert/strict";
import * as rev from "../src/revisions.js";

test("the schedule: next numbers, adding, renumbering, removing and the current revision", () => {
  assert.deepEqual([[], ["1", "2", "10"], ["A", "C", "b"], ["Z"], ["AZ", "B"], ["P1"]].map((n) => rev.nextNumber(n.map((number) => ({ number })))),
    ["1", "11", "D", "AA", "BA", "1"]);
  const s = { list: [], current: "" };
  assert.equal(rev.addRevision(s, { number: "", date: "2024-01-05", description: " Issued for permit " }), "1");
  assert.equal(rev.addRevision(s, { number: "2", description: "Bulletin 1" }), "2");
  assert.equal(rev.addRevision(s, { number: " 2 " }), "", "a number held already");
  assert.equal(s.current, "2");
  assert.equal(rev.renumber(s, "2", "1"), false);
  assert.equal(rev.renumber(s, "2", " "), false);
  assert.equal(rev.renumber(s, "9", "3"), false);
  assert.equal(rev.renumber(s, "2", "3"), true);
  assert.equal(s.current, "3");
  rev.removeRevision(s, "3");
  assert.equal(s.current, "1");

  // Clouds tagged with each revision; those tagged with a number the schedule lacks are orphans.
  const markups = [{ revision: { number: "1" } }, { revision: { number: " 7" } }, { revision: { number: "" } }, {}, { revision: { number: "1" } }];
  rev.addRevision(s, { number: "10" });
  assert.deepEqual(rev.scheduleOf(s, markups), {
    revisions: [
      { number: "1", date: "2024-01-05", description: "Issued for permit", clouds: 2, current: false },
      { number: "10", date: "", description: "", clouds: 0, current: true },
    ],
    orphans: [{ number: "7", clouds: 1 }],
    next: "11",
  });
});

test("revisions read from the title blocks are added, or bring those held up to date", () => {
  const s = { list: [{ number: "1", date: "", description: "Permit" }], current: "" };
  const o = { sheets: ["A-101", "A-102"], revisions: [
    { number: "1", description: "ISSUED FOR PERMIT", date: "2024-01-05", sheets: [0, 1] },
    { number: "3", description: "BULLETIN 1", date: "", sheets: [1], read: "2" },
    { number: " ", sheets: [0] },
  ] };
  assert.deepEqual(rev.applyDetected(s, o), { added: 1, renamed: [["2", "3"]] });
  assert.deepEqual(s, { current: "3", list: [
    { number: "1", date: "2024-01-05", description: "ISSUED FOR PERMIT", sheets: ["A-101", "A-102"] },
    { number: "3", date: "", description: "BULLETIN 1", sheets: ["A-102"] },
  ] });
});

/** Text items of a table: each row [y, [x, text]…] in 8 pt type. */
const table = (...rows) => rows.flatMap(([y, ...cells]) => cells.map(([x, str]) => ({ str, x, y, w: str.length * 4.5, h: 8 })));

test("revision tables are read under their header, or above it, a run-on description joined", () => {
  const below = table(
    [300, [900, "REVISIONS"]],
    [288, [900, "NO."], [930, "DESCRIPTION"], [1100, "DATE"]],
    [276, [902, "1"], [930, "ISSUED"], [960, "FOR PERMIT"], [1096, "2024-01-05"]],
    [264, [902, "2"], [930, "BULLETIN 1: STAIR"], [1096, "2024-03-12"]],
    [254, [930, "AND RAILINGS"]],
    [210, [902, "9"], [930, "FAR BELOW THE TABLE"]],
  );
  assert.deepEqual(rev.tableRows(below), [
    { number: "1", description: "ISSUED FOR PERMIT", date: "2024-01-05" },
    { number: "2", description: "BULLETIN 1: STAIR AND RAILINGS", date: "2024-03-12" },
  ]);
  // A title block listing upward, its header at the foot; the date column left out.
  const above = table(
    [120, [40, "B"], [60, "ADDENDUM 2"]],
    [110, [40, "A"], [60, "ADDENDUM 1"]],
    [100, [38, "REV"], [60, "DESCRIPTION"]],
    [90, [40, "PROJECT NO. 2231"]],
  );
  assert.deepEqual(rev.tableRows(above), [
    { number: "A", description: "ADDENDUM 1", date: "" },
    { number: "B", description: "ADDENDUM 2", date: "" },
  ]);
  // No header with a number and a description column: no table.
  assert.deepEqual(rev.tableRows(table([100, [40, "NO."], [80, "DATE"]], [90, [40, "1"], [80, "2024-01-01"]])), []);
});
