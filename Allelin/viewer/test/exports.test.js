import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, decodePDFRawStream } from "pdf-lib";
import { readDxf, svgPath, writeDxf } from "../src/drawings.js";
import { csv, shapesOf, takeoffTable, worldPerPoint } from "../src/exports.js";
import { lengthMetres, png } from "../src/place.js";
import { crc32, workbook } from "../src/xlsx.js";
import { Model } from "../src/marks.js";
import { writePdf } from "../src/save.js";

/** A zip's files by name, read from its central directory. */
function unzip(bytes) {
  const view = new DataView(bytes.buffer, bytes.byteOffset, bytes.byteLength);
  const end = bytes.length - 22, count = view.getUint16(end + 10, true);
  const files = new Map();
  for (let i = 0, at = view.getUint32(end + 16, true); i < count; i++) {
    const size = view.getUint32(at + 20, true), length = view.getUint16(at + 28, true), local = view.getUint32(at + 42, true);
    const name = new TextDecoder().decode(bytes.subarray(at + 46, at + 46 + length));
    const start = local + 30 + view.getUint16(local + 26, true);
    const data = bytes.subarray(start, start + size);
    assert.equal(crc32(data), view.getUint32(at + 16, true));
    files.set(name, new TextDecoder().decode(data));
    at += 46 + length;
  }
  return files;
}

test("a workbook is a zip of the parts a spreadsheet reads, its cells text, numbers and dates", () => {
  const at = "2024-01-01T12:00:00.000Z", day = 45292.5 - new Date(at).getTimezoneOffset() / 1440;
  const files = unzip(workbook([{ name: "Markups", rows: [["Subject", "Cost", "Date"], ["Box <1>", 12.5, { date: at }]] }, { name: "Markups", rows: [["x"]] }]));
  assert.deepEqual([...files.keys()], ["[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "xl/styles.xml", "xl/worksheets/sheet1.xml", "xl/worksheets/sheet2.xml"]);
  assert.match(files.get("xl/workbook.xml"), /<sheet name="Markups" sheetId="1" r:id="rId1"\/><sheet name="Markups 2"/);
  assert.match(files.get("xl/worksheets/sheet1.xml"), /<c r="A2" t="inlineStr"><is><t xml:space="preserve">Box &lt;1&gt;<\/t><\/is><\/c><c r="B2"><v>12.5<\/v><\/c>/);
  assert.ok(files.get("xl/worksheets/sheet1.xml").includes(`<c r="C2" s="2"><v>${day}</v></c>`));
  assert.match(files.get("xl/styles.xml"), /<cellXfs count="3">.*<xf numFmtId="22"/);
});

test("the takeoff sums each subject's measures by the grouping, with the totals", () => {
  const rows = [
    { id: "a", cells: { subject: "Wall", sheet: "A-101" }, q: [{ kind: "length", value: 10, unit: "ft" }] },
    { id: "b", cells: { subject: "Wall", sheet: "A-102" }, q: [{ kind: "length", value: 2.5, unit: "ft" }] },
    { id: "c", cells: { subject: "Wall", sheet: "A-101" }, q: [{ kind: "length", value: 1, unit: "ft" }] },
    { id: "d", cells: { subject: "Floor", sheet: "A-102" }, q: [{ kind: "area", value: 40, unit: "sq ft" }] },
    { id: "e", cells: { subject: "Note", sheet: "A-101" }, q: null },
  ];
  const table = takeoffTable(rows, "Sheet", (r) => r.cells.sheet, (r) => r.q);
  assert.deepEqual(table, [
    ["Subject", "Measure", "Unit", "Sheet: A-101", "Sheet: A-102", "Total"],
    ["Wall", "Length", "ft", 11, 2.5, 13.5],
    ["Floor", "Area", "sq ft", null, 40, 40],
  ]);
  assert.equal(csv(table).split("\r\n")[2], "Floor,Area,sq ft,,40,40");
});

test("markups go to DXF in the sheet's model units and a DXF reads back as the same linework", () => {
  const world = worldPerPoint({ paper: 0.25, paperUnit: "in", world: 1, worldUnit: "ft" });
  assert.deepEqual([world.unit, world.factor], ["ft", 1 / 18]);
  assert.equal(Math.round(worldPerPoint({ paper: 1, paperUnit: "mm", world: 100, worldUnit: "m" }).factor * 72 * 1e6) / 1e6, 100 * 25.4);
  const at = ([x, y]) => [x * world.factor, y * world.factor];
  const shapes = [
    ...shapesOf({ type: "polyline", geometry: { points: [[0, 0], [180, 0], [180, 90]] }, style: { stroke: "#0000FF" } }, at, world.factor, "Walls"),
    ...shapesOf({ type: "rect", geometry: { rect: [0, 0, 36, 18] }, style: { stroke: "#FF0000", rotation: 90 } }, at, world.factor, "0"),
    ...shapesOf({ type: "text", geometry: { rect: [0, 0, 90, 36] }, contents: "Room 1", style: { fontSize: 9 } }, at, world.factor, "0"),
  ];
  const text = writeDxf(shapes, "ft");
  assert.match(text, /\$INSUNITS\n70\n2\n/);
  assert.match(text, /TEXT\n8\n0\n62\n7\n10\n0\.222222\n20\n1\.277778\n30\n0\n40\n0\.5\n1\nRoom 1/);
  const read = readDxf(text);
  assert.equal(read.units, "ft");
  assert.deepEqual(read.paths.map((p) => [p.layer, p.colour, p.closed, p.points.length]), [["Walls", "#0000FF", false, 3], ["0", "#FF0000", true, 4]]);
  assert.deepEqual(read.paths[0].points, [[0, 0], [10, 0], [10, 5]]);
});

test("a DXF's arcs, bulges and block inserts, and an SVG path's curves, come as polylines", () => {
  const dxf = ["0", "SECTION", "2", "BLOCKS", "0", "BLOCK", "2", "B", "10", "0", "20", "0", "0", "LINE", "8", "0", "62", "1", "10", "0", "20", "0", "11", "1", "21", "0", "0", "ENDBLK", "0", "ENDSEC",
    "0", "SECTION", "2", "ENTITIES", "0", "INSERT", "2", "B", "10", "5", "20", "5", "41", "2", "42", "2", "50", "90",
    "0", "LWPOLYLINE", "8", "0", "90", "2", "70", "0", "10", "0", "20", "0", "42", "1", "10", "2", "20", "0",
    "0", "ARC", "10", "0", "20", "0", "40", "1", "50", "0", "51", "90", "0", "ENDSEC", "0", "EOF"].join("\n");
  const [inserted, bulged, arc] = readDxf(dxf).paths;
  const close = (a, b) => a.every((v, i) => Math.abs(v - b[i]) < 1e-9);
  assert.ok(close(inserted.points.flat(), [5, 5, 5, 7]));
  assert.equal(inserted.colour, "#FF0000");
  assert.ok(close(bulged.points[Math.floor(bulged.points.length / 2)], [1, -1]));
  assert.ok(close(arc.points.at(-1), [0, 1]));
  const paths = svgPath("M10 10 h20 v20 z m5 5 c0 10 10 10 10 0 A5 5 0 0 1 35 15");
  assert.deepEqual([paths.length, paths[0].closed, paths[0].points.slice(0, 3)], [2, true, [[10, 10], [30, 10], [30, 30]]]);
  assert.deepEqual(paths[1].points.at(-1), [35, 15]);
});

test("a placed PDF's picture is saved into the sheet, and a typed width reads in metres", async () => {
  const rgba = new Uint8Array(4 * 3 * 2).fill(255);
  rgba.set([255, 0, 0, 255], 0);
  rgba[7] = 0;
  const picture = png(3, 2, rgba);
  assert.deepEqual([...picture.subarray(1, 4)].map((c) => String.fromCharCode(c)).join(""), "PNG");
  const model = new Model();
  model.reset(1, null);
  model.put(model.make("placed", 0, { rect: [100, 100, 400, 300] }, { stroke: "none" },
    { placed: { name: "plan.pdf", page: 0, picture: "data:image/png;base64," + Buffer.from(picture).toString("base64") } }));
  const blank = await PDFDocument.create();
  blank.addPage([612, 792]);
  const saved = await PDFDocument.load(await writePdf(PDFDocument, await blank.save(), model));
  const images = saved.context.enumerateIndirectObjects().map(([, o]) => o).filter((o) => o.dict && String(o.dict.get(saved.context.obj("Subtype")) || "") === "/Image");
  const colours = images.find((o) => o.dict.has(saved.context.obj("SMask")));
  assert.equal(images.length, 2);
  assert.equal(String(colours.dict.lookup(saved.context.obj("Width"))), "3");
  assert.deepEqual([...decodePDFRawStream(colours).decode().subarray(0, 6)], [255, 0, 0, 255, 255, 255]);
  assert.deepEqual([lengthMetres("12 m"), lengthMetres("40'-6\""), lengthMetres("10", "ft"), lengthMetres("far")].map((v) => Math.round(v * 1e4) / 1e4), [12, 12.3444, 3.048, NaN]);
});
