import { test } from "node:test";
import assert from "node:assert/strict";
import { BUILT_IN, exitsFor, parseCsv, readBrief, readCodeTable, spacesOf, summarize, summaryTables, tableCsv } from "../src/program.js";

test("a brief or a code table reads from CSV with or without headings; quoted cells, tabs and units", () => {
  assert.deepEqual(parseCsv('\uFEFFRoom,"Area, net"\r\n"Lobby ""A""",1,250 sf\n\nOffice,"100"\n'), [["Room", "Area, net"], ['Lobby "A"', "1", "250 sf"], ["Office", "100"]]);
  assert.deepEqual(readBrief(parseCsv("Use\tRoom\tRequired area\nBusiness\tOffice\t\"1,200\"\nBusiness\toffice\t300\nx\tHall\t-")),
    [{ name: "Office", area: 1500, use: "Business" }]);
  assert.deepEqual(readBrief([["Lobby", 400, "Assembly"], ["Store", 80]]), [{ name: "Lobby", area: 400, use: "Assembly" }, { name: "Store", area: 80, use: "" }]);
  const metric = readCodeTable(parseCsv("Occupancy,Area per occupant (m²),Basis\nOffice,9.3,gross\nClassroom,1.9,net\nbad,0,net"));
  assert.deepEqual([metric.unit, metric.rows.map((r) => [r.use, r.factor, r.basis])], ["m", [["Office", 9.3, "gross"], ["Classroom", 1.9, "net"]]]);
  assert.deepEqual(readCodeTable(parseCsv(tableCsv(BUILT_IN))).rows, BUILT_IN.rows);
  assert.throws(() => readCodeTable([["Use", "Factor"], ["x", "none"]]), /no uses/);
});

test("the brief against the Spaces: drawn areas in the sheet's scale, loads, exits, FAR and coverage", () => {
  // 1/8" = 1'-0": a 72 pt square is 8 ft a side; the default scale (1/4") makes it 4 ft.
  const square = (x, size) => [[x, 0], [x + size, 0], [x + size, size], [x, size]];
  const eighth = { paper: 0.125, paperUnit: "in", world: 1, worldUnit: "ft" };
  const pages = [
    { scales: [eighth], spaces: [{ name: "Office 1", points: square(0, 72 * 5) }, { name: "Office 2", points: square(400, 72 * 5) }, { name: "Storage", points: square(800, 72) }] },
    { spaces: [{ name: "Lobby", points: square(0, 72 * 10) }, { name: "Hall", points: [[0, 0], [1, 1]] }] },
  ];
  const spaces = spacesOf(pages, "ft");
  assert.deepEqual(spaces.map((s) => [s.name, s.page, Math.round(s.area)]), [["Office 1", 0, 1600], ["Office 2", 0, 1600], ["Storage", 0, 64], ["Lobby", 1, 1600]]);
  const brief = [{ name: "Office", area: 3000, use: "Business" }, { name: "Lobby", area: 1800, use: "Assembly, standing space" }, { name: "Cafe", area: 500, use: "" }];
  const s = summarize(brief, spaces, BUILT_IN, { lot: 10000, footprint: 0 });
  assert.deepEqual(s.rooms.map((r) => [r.name, Math.round(r.drawn), Math.round(r.difference)]), [["Office", 3200, 200], ["Lobby", 1600, -200], ["Cafe", 0, -500]]);
  assert.deepEqual(s.extra.map((x) => x.name), ["Storage"]);
  assert.deepEqual(s.loads.map((x) => [x.use, x.load]), [["Business", 11], ["Business", 11], ["Storage, stock, shipping", 1], ["Assembly, standing space", 320]]);
  assert.deepEqual([s.load, s.exits, s.egress, s.stairs, Math.round(s.far * 1000) / 1000, Math.round(s.coverage * 1000) / 1000], [343, 2, 68.6, 102.9, 0.486, 0.326]);
  assert.deepEqual([exitsFor(0), exitsFor(49), exitsFor(50), exitsFor(501), exitsFor(1001)], [0, 1, 2, 3, 4]);
  const tables = summaryTables(s);
  assert.deepEqual(tables.map((t) => [t.title, t.rows.length]), [["Program", 5], ["Occupant load", 5], ["Summary", 10]]);
  assert.equal(summarize(brief, spaces, BUILT_IN).far, null);
});
