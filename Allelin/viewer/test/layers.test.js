import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument } from "pdf-lib";
import { Model } from "../src/marks.js";
import { Layers, clean, nextName, pdfLayers, unique } from "../src/layers.js";
import { load, readKept, writeMarkups } from "../src/annots.js";
import { SetFiles } from "../src/setfiles.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");

/** A model with markups on the named layers ("" for none). */
function drawn(...names) {
  const model = new Model();
  model.reset(1, null);
  for (const name of names) model.put({ ...model.make("rect", 0, { rect: [0, 0, 10, 10] }), layer: name });
  return { model, layers: new Layers(model) };
}

test("names are cleaned, the next free number taken, a taken name numbered, case ignored", () => {
  assert.equal(clean("  Site   notes "), "Site notes");
  assert.equal(clean(" \t "), null);
  assert.equal(nextName(["Layer 1", "layer 2"]), "Layer 3");
  assert.equal(nextName(["Layer 2"]), "Layer 1");
  assert.equal(unique("Notes", ["notes", "Notes (2)"]), "Notes (3)");
  assert.equal(unique("Walls", ["Notes"]), "Walls");
});

test("a layer added becomes current; renamed, its markups follow; deleted, locked ones stay; undo puts it back", () => {
  const { model, layers } = drawn("Walls", "Walls", "");
  assert.deepEqual(layers.add(""), { ok: true, name: "Layer 1" });
  assert.equal(layers.add("walls").name, "walls (2)");
  assert.equal(model.layer, "walls (2)");
  assert.equal(model.make("pen", 0, {}).layer, "walls (2)");

  assert.deepEqual(layers.rename("Walls", "Partitions"), { ok: true, name: "Partitions" });
  assert.deepEqual(model.markups.map((m) => m.layer), ["Partitions", "Partitions", ""]);
  assert.equal(layers.rename("Gone", "X").ok, false);

  model.update(model.markups[0].id, (m) => { m.locked = true; });
  const result = layers.remove("Partitions", "delete");
  assert.deepEqual([result.deleted, result.moved], [1, 1]);
  assert.deepEqual(model.markups.map((m) => m.layer), ["", ""]);
  assert.ok(!layers.list().some((l) => l.name === "Partitions"));
  model.undo();
  assert.deepEqual(model.markups.map((m) => m.layer), ["Partitions", "Partitions", ""]);
  assert.equal(layers.list().find((l) => l.name === "Partitions").count, 2);
});

test("lock changes only the markups that change; a move takes the selection but the locked and those already there", () => {
  const { model, layers } = drawn("A", "A", "B");
  model.update(model.markups[1].id, (m) => { m.locked = true; });
  assert.equal(layers.setLocked("A", true).changed, 1);
  assert.equal(layers.list().find((l) => l.name === "A").locked, true);
  layers.setLocked("A", false);

  model.select(model.markups.map((m) => m.id));
  const moved = layers.moveSelection("B");
  assert.deepEqual([moved.moved, moved.selected], [2, 3]);
  assert.deepEqual(model.markups.map((m) => m.layer), ["B", "B", "B"]);
  model.select([]);
  assert.equal(layers.moveSelection(null).selected, 0);
  assert.equal(layers.moveSelection("Nowhere").ok, false);
});

test("a markup shows through its layer, its folder, the folder shown alone and Show Markups", () => {
  const { model, layers } = drawn("A", "B", "");
  const [a, b, none] = model.markups;
  const folder = layers.addFolder("markup", "").id;
  layers.move({ kind: "markup", item: { type: "layer", name: "A" }, folder, index: null });
  assert.deepEqual([a, b, none].map((m) => layers.shows(m)), [true, true, true]);

  layers.setFolder(folder, "visible", false);
  assert.deepEqual([a, b, none].map((m) => layers.shows(m)), [false, true, true]);
  const entry = layers.list().find((l) => l.name === "A");
  assert.deepEqual([entry.visible, entry.hiddenBy, entry.shown, entry.depth], [true, folder, false, 1]);

  layers.setFolder(folder, "visible", true);
  layers.setFolder(folder, "solo", true);
  assert.deepEqual([a, b, none].map((m) => layers.shows(m)), [true, false, false]);
  assert.equal(layers.state().soloFolder, folder);

  layers.setFolder(folder, "solo", false);
  layers.setVisible("B", false);
  assert.deepEqual([a, b, none].map((m) => layers.shows(m)), [true, false, true]);
  layers.markupsShown = false;
  assert.equal(layers.shows(a), false);
});

test("folders hold layers in order, go in no folder, leave their layers at the top when deleted, come back with undo and are saved (a set file's copy too)", async () => {
  const { model, layers } = drawn("A", "B", "C");
  const f = layers.addFolder("markup", "Site").id;
  assert.equal(layers.suggest(), "Folder 1");
  assert.equal(layers.addFolder("trace", "x").ok, false);
  const move = (name, folder, index) => layers.move({ kind: "markup", item: { type: "layer", name }, folder, index });
  move("C", f, null);
  move("A", f, 0);
  assert.deepEqual(layers.state().tree.map((r) => r.name || r.id),
    ["B", f, "A", "C"]);
  layers.move({ kind: "markup", item: { type: "folder", id: f }, folder: null, index: 0 });
  move("C", null, 0);
  assert.deepEqual(layers.state().tree.map((r) => r.name || r.id), ["C", f, "A", "B"]);
  assert.equal(layers.move({ kind: "markup", item: { type: "folder", id: f }, folder: f, index: 0 }).ok, false);
  const folder = layers.state().folders[0];
  assert.deepEqual([folder.name, folder.layers, folder.markups], ["Site", 1, 1]);

  layers.lockFolder(f, true);
  assert.equal(layers.list().find((l) => l.name === "A").locked, true);
  layers.removeFolder(f);
  assert.deepEqual(layers.state().tree.map((r) => r.name), ["C", "A", "B"]);

  model.undo();
  model.revisions = { list: [{ number: "1" }], current: "1" };
  const pdf = await PDFDocument.create();
  pdf.addPage();
  await writeMarkups(pdf, SetFiles.copy(model));
  const doc = await pdfjs.getDocument({ data: await pdf.save() }).promise;
  const reopened = new Model();
  reopened.reset(1, null);
  load(reopened, doc, await readKept(doc));
  const state = new Layers(reopened).state();
  assert.deepEqual(state.tree.map((r) => r.name || r.id), ["C", f, "A", "B"]);
  assert.deepEqual([state.folders[0].name, state.folders[0].locked, reopened.revisions.current], ["Site", true, "1"]);
});

test("the drawing's own layers come in the PDF's order, nested ones one deeper, labels left out", () => {
  const groups = { 1: { name: "Walls", visible: true }, 2: { name: "Doors", visible: false }, 3: { name: "Text", visible: true } };
  const config = { getOrder: () => ["1", ["2"], { name: "Notes", order: ["3"] }], getGroup: (id) => groups[id] || null };
  assert.deepEqual(pdfLayers(config).map((l) => [l.id, l.name, l.depth, l.visible]),
    [["pdf:1", "Walls", 0, true], ["pdf:2", "Doors", 1, false], ["pdf:3", "Text", 1, true]]);
  assert.deepEqual(pdfLayers(null), []);
});
