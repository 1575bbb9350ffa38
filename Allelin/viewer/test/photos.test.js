import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, PDFName } from "pdf-lib";
import { Model } from "../src/marks.js";
import { writePdf } from "../src/save.js";
import { fileName, listOf, moved, readPhotos, sizeFor, store } from "../src/photos.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");

// A 2 × 2 JPEG.
const JPEG = Uint8Array.from(atob("/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAYEBQYFBAYGBQYHBwYIChAKCgkJChQODwwQFxQYGBcUFhYaHSUfGhsjHBYWICwgIyYnKSopGR8tMC0oMCUoKSj/2wBDAQcHBwoIChMKChMoGhYaKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCj/wAARCAACAAIDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAb/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABgf/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCXAUUYf//Z"), (c) => c.charCodeAt(0));

/** The photos a PDF keeps, by ref with their sizes; each read back embeds as the JPEG it is. */
const kept = async (bytes) => {
  const doc = await pdfjs.getDocument({ data: bytes.slice(), isEvalSupported: false }).promise;
  try {
    const read = [...(await readPhotos(doc))];
    const pdf = await PDFDocument.create();
    for (const [, b] of read) if (b[0] === 0xff) await pdf.embedJpg(b);
    return read.map(([ref, b]) => [ref, b.length]).sort();
  } finally { doc.destroy(); }
};

test("Save keeps the photos the markups show as files in the PDF, once each, and lets go of those no markup shows", async () => {
  const blank = await PDFDocument.create();
  blank.addPage([400, 300]);
  const model = new Model();
  model.reset(1, null);
  store.clear();
  store.set("aa", { bytes: new Uint8Array(10).fill(1) });
  store.set("bb", { bytes: JPEG });
  store.set("cc", { bytes: new Uint8Array(5) });
  const box = model.put(model.make("rect", 0, { rect: [10, 10, 50, 50] }, {}, { photos: [{ ref: "aa" }, { ref: "bb" }, { ref: "lost" }] }));
  const once = await writePdf(PDFDocument, await blank.save(), model);
  assert.deepEqual(await kept(once), [["aa", 10], ["bb", JPEG.length]]);
  model.update(box.id, (m) => { m.photos = [{ ref: "bb" }, { ref: "cc" }]; });
  const twice = await writePdf(PDFDocument, once, model);
  assert.deepEqual(await kept(twice), [["bb", JPEG.length], ["cc", 5]]);
  const tree = (await PDFDocument.load(twice)).catalog.lookup(PDFName.of("Names")).lookup(PDFName.of("EmbeddedFiles")).lookup(PDFName.of("Names"));
  assert.deepEqual(tree.asArray().filter((_, i) => i % 2 === 0).map((n) => n.decodeText()), ["allelin-markups.json", "allelin-photo-bb.jpg", "allelin-photo-cc.jpg"]);
  assert.deepEqual(listOf(model.get(box.id)).map((p) => [p.index, p.ref, p.missing]), [[0, "bb", false], [1, "cc", false]]);
  store.delete("cc");
  assert.equal(listOf(model.get(box.id))[1].missing, true);
  store.clear();
});

test("photos are kept no longer than asked, moved within range, and named as the JPEG they are", () => {
  assert.deepEqual([sizeFor(4000, 3000, 2000), sizeFor(1000, 3000, 2000), sizeFor(4000, 3000, 0), sizeFor(100, 50, 2000)], [[2000, 1500], [667, 2000], [4000, 3000], [100, 50]]);
  assert.deepEqual(moved(["a", "b", "c"], 0, 2), ["b", "c", "a"]);
  assert.equal(moved(["a"], 0, 1), null);
  assert.deepEqual([fileName({ name: "IMG_1.HEIC" }, 0), fileName({}, 2)], ["IMG_1.jpg", "Photo 3.jpg"]);
});
