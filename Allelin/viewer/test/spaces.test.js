import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument } from "pdf-lib";
import { Model } from "../src/marks.js";
import { writePdf } from "../src/save.js";
import { FILE, readKept } from "../src/keep.js";
import { areaText, covered, respace, spaceAt } from "../src/spaces.js";
import { rooms } from "../src/rooms.js";
import { pdfTarget } from "../src/links.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");

const square = (x, y, size) => [[x, y], [x + size, y], [x + size, y + size], [x, y + size]];
const box = (id, x, y, space) => ({ id, type: "rect", page: 0, geometry: { rect: [x, y, x + 10, y + 10] }, ...(space ? { space } : {}) });

test("a markup lies in the smallest space round its middle; a change of the spaces moves the names filled in, not those chosen", () => {
  const hall = { name: "Hall", points: square(0, 0, 400) }, office = { name: "Office", points: square(100, 100, 100) };
  assert.equal(spaceAt([hall, office], [150, 150]), "Office");
  assert.equal(spaceAt([hall, office], [50, 50]), "Hall");
  assert.equal(spaceAt([hall], [500, 500]), "");
  const markups = [box("a", 140, 140, "Office"), box("b", 140, 140, "Kept"), box("c", 40, 40), box("d", 600, 600)];
  const renamed = { ...office, name: "Studio" };
  assert.deepEqual(respace(markups, [hall, office], [hall, renamed]), [["a", "Studio"], ["c", "Hall"]]);
  assert.deepEqual(respace(markups, [hall, office], [hall]), [["a", "Hall"], ["c", "Hall"]]);
  // Half the room under a space already.
  assert.ok(Math.abs(covered(square(0, 0, 100), [{ points: [[0, 0], [50, 0], [50, 100], [0, 100]] }]) - 0.5) < 0.05);
});

test("a room's area reads in the sheet's scale: square feet, square metres, nothing without a scale", () => {
  assert.equal(areaText(72 * 72, { paper: 0.25, paperUnit: "in", world: 1, worldUnit: "ft" }), "16 sq ft");
  assert.equal(areaText(72 * 72, { paper: 1, paperUnit: "mm", world: 100, worldUnit: "mm" }), "6.5 m²");
  assert.equal(areaText(72 * 72, undefined), "");
});

test("Save keeps the spaces and links, writes the links as PDF links, and a second Save doesn't add them again", async () => {
  const pdf = await PDFDocument.create();
  pdf.addPage([1224, 792]);
  pdf.addPage([1224, 792]);
  const model = new Model();
  model.reset(2, null);
  model.pages[0].spaces = [{ id: "s1", page: 0, name: "Office", colour: "#1E88E5", points: square(0, 0, 100) }];
  model.pages[0].links = [
    { id: "k1", page: 0, rect: [10, 10, 60, 30], border: "thin", colour: "#1E64C8", target: { kind: "page", page: 1, fit: "page" } },
    { id: "k2", page: 0, rect: [10, 40, 60, 60], border: "dashed", colour: "#E00000", target: { kind: "url", href: "https://example.com/" } },
    { id: "k3", page: 0, rect: [10, 70, 60, 90], border: "none", colour: "#1E64C8", target: { kind: "file", file: "A-201.pdf", filePage: 2 } },
  ];
  const once = await writePdf(PDFDocument, await pdf.save(), model);
  const twice = await writePdf(PDFDocument, once, model);
  const doc = await pdfjs.getDocument({ data: twice }).promise;
  const links = (await (await doc.getPage(1)).getAnnotations()).filter((a) => a.subtype === "Link");
  assert.equal(links.length, 3);
  // As another program's links, they read back as the targets they were.
  assert.deepEqual(await Promise.all(links.map((a) => pdfTarget(doc, a))), model.pages[0].links.map((l) => l.target));
  const kept = await readKept(doc);
  assert.deepEqual(Object.keys(await doc.getAttachments()), [FILE]);
  assert.deepEqual([kept.spaces[0].name, kept.links.map((l) => l.id)], ["Office", ["k1", "k2", "k3"]]);
  assert.deepEqual(Object.values(kept.annots).sort(), links.map((a) => a.id).sort());
});

test("rooms are the white the walls close round their names; one open to the edge is none", () => {
  // Two rooms side by side in a 60 by 30 drawing, the right one open to the edge.
  const w = 60, h = 30, mask = new Uint8Array(w * h);
  const ink = (x, y) => { mask[y * w + x] = 1; };
  for (let x = 2; x < 58; x++) { ink(x, 2); ink(x, 27); }
  for (let y = 2; y < 28; y++) { ink(2, y); ink(30, y); }
  mask[15 * w + 59] = 0;
  for (let y = 2; y < 28; y++) if (y < 10 || y > 20) ink(57, y);
  const found = rooms(mask, w, h, [
    { text: "OFFICE", box: [10, 12, 20, 15] }, { text: "101", box: [12, 17, 18, 19] }, { text: "STORE", box: [40, 12, 50, 15] },
  ], { least: 2 });
  assert.equal(found.length, 1);
  // A cell less than five lines high is no room.
  assert.equal(rooms(mask, w, h, [{ text: "TALL", box: [10, 5, 20, 10] }], { least: 2 }).length, 0);
  assert.equal(found[0].name, "OFFICE 101");
  assert.deepEqual(found[0].outline, [[3.5, 3.5], [29.5, 3.5], [29.5, 26.5], [3.5, 26.5]]);
});
