import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, PDFHexString, PDFName, PDFString, decodePDFRawStream, degrees } from "pdf-lib";
import { Model } from "../src/marks.js";
import { writePdf } from "../src/save.js";
import { FILE, api } from "../src/annots.js";

// pdf.js makes one DOMMatrix as it loads, for drawing on a canvas, which these tests don't do
// (node gets one from an optional canvas package, not installed here).
globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");

const fonts = new URL("../node_modules/pdfjs-dist/standard_fonts/", import.meta.url).pathname;

async function drawing(pages = 1) {
  const pdf = await PDFDocument.create();
  for (let i = 0; i < pages; i++) pdf.addPage([1224, 792]).drawLine({ start: { x: 0, y: 0 }, end: { x: 1224, y: 792 } });
  return pdf;
}

// A markup of each kind the tools make, as the model keeps it.
function marked(pages = 1) {
  const model = new Model();
  model.reset(pages, null);
  model.author = "Ann";
  model.layers = [{ id: "l1", name: "Review", visible: true, locked: false }];
  model.layer = "l1";
  const put = (type, geometry, style, extra = {}) => model.put(model.make(type, 0, geometry, style, extra));
  put("rect", { rect: [100, 600, 250, 700] }, { stroke: "#E00000", width: 2, fill: "#FFCDD2", dash: [6, 3], opacity: 0.5 }, { subject: "Box", contents: "see", status: "Open", columns: { Cost: 12 } });
  put("ellipse", { rect: [300, 600, 450, 700] }, { stroke: "#0000FF", width: 3 });
  put("arrow", { points: [[500, 600], [650, 700]] }, { stroke: "#E00000", width: 2, lineStart: "circle" });
  put("polyline", { points: [[700, 600], [750, 700], [800, 600]] }, { stroke: "#008000", width: 2 });
  put("cloud", { points: [[100, 400], [250, 400], [250, 520], [100, 520]] }, { stroke: "#E00000", width: 2, cloud: true });
  put("pen", { points: [[300, 400], [320, 450], [360, 430]] }, { stroke: "#E00000", width: 2 });
  put("highlight", { points: [[400, 450], [600, 450]] }, { stroke: "#FFEB3B", width: 12, opacity: 0.4 });
  put("text", { rect: [650, 400, 850, 520] }, { color: "#000000", fontSize: 12 }, { contents: "Wraps over lines → here" });
  put("callout", { rect: [100, 150, 300, 250], leaders: [[[60, 100], [100, 200]]] }, { stroke: "#E00000", width: 1 }, { contents: "Callout" });
  put("stamp", { rect: [350, 150, 550, 230] }, { stroke: "#D32F2F", width: 2, rotation: 15 }, { stamp: { title: "APPROVED" }, locked: true });
  put("measureLength", { points: [[600, 200], [800, 200]] }, { stroke: "#E00000", width: 1 }, { contents: "12'-6\"" });
  put("measureArea", { points: [[850, 100], [1000, 100], [1000, 250]], holes: [[[900, 150], [950, 150], [950, 200]]] }, { stroke: "#E00000", fill: "#FFCDD2" }, { contents: "42.5 sf" });
  put("measureCount", { points: [[1050, 100], [1080, 130]] }, { stroke: "#E00000", width: 2 });
  put("measureRadius", { points: [[600, 300], [650, 300]] }, { stroke: "#E00000", width: 1 }, { contents: "R 4'-2\"" });
  return model;
}

const open = (bytes) => pdfjs.getDocument({ data: bytes.slice(), standardFontDataUrl: fonts }).promise;

// A document opened as the page opens it: the model reset, then the areas told.
async function reopen(bytes) {
  const doc = await open(bytes);
  const model = new Model();
  model.reset(doc.numPages, null);
  const hooks = [];
  api({ model, post: () => {}, events: { on: (name, fn) => hooks.push(fn) } });
  for (const fn of hooks) await fn(doc);
  return { doc, model };
}

// How many annotations the sheet's canvas draws, as viewer.js renders it.
async function drawn(doc) {
  const list = await (await doc.getPage(1)).getOperatorList({ annotationMode: pdfjs.AnnotationMode.ENABLE_STORAGE });
  return list.fnArray.filter((fn) => fn === pdfjs.OPS.beginAnnotation).length;
}

test("each markup becomes a standard annotation other readers draw, and opens again as the same markups", async () => {
  const model = marked();
  const bytes = await writePdf(PDFDocument, await (await drawing()).save(), model);
  const { doc, model: back } = await reopen(bytes);
  const annots = await (await doc.getPage(1)).getAnnotations();
  assert.deepEqual(annots.map((a) => a.subtype), ["Square", "Circle", "Line", "PolyLine", "Polygon", "Ink", "Ink",
    "FreeText", "FreeText", "Stamp", "Line", "Polygon", "Ink", "Line"]);
  assert.ok(annots.every((a) => a.hasAppearance));
  const [rect, , arrow] = annots;
  assert.deepEqual([rect.titleObj.str, rect.contentsObj.str, rect.borderStyle.width, rect.borderStyle.dashArray, [...rect.color]],
    ["Ann", "see", 2, [6, 3], [224, 0, 0]]);
  assert.deepEqual(arrow.lineEndings, ["Circle", "OpenArrow"]);
  assert.equal(annots[10].contentsObj.str, "12'-6\"");
  // A radius's appearance holds its circle, as the overlay draws it.
  assert.ok(annots[13].rect[0] < 551 && annots[13].rect[1] < 251);
  assert.deepEqual(back.markups, model.markups);
  assert.deepEqual(back.layers, model.layers);
  assert.deepEqual([back.dirty, back.rev, back.canUndo()], [false, 0, false]);
  assert.equal(await drawn(doc), 0);
});

test("saving again replaces what Save wrote: nothing doubled, even from copied sheets, a deleted markup gone, none left for none", async () => {
  const model = marked();
  const first = await writePdf(PDFDocument, await (await drawing()).save(), model);
  const [gone, kept] = model.markups;
  model.remove(gone.id);
  model.update(kept.id, (m) => { m.contents = "moved"; });
  const second = await writePdf(PDFDocument, first, model);
  const { doc, model: back } = await reopen(second);
  assert.equal((await (await doc.getPage(1)).getAnnotations()).length, model.markups.length);
  assert.deepEqual(back.markups, model.markups);
  // Sheets copied into a new document leave the kept file behind, not their annotations.
  const copy = await PDFDocument.create();
  for (const sheet of await copy.copyPages(await PDFDocument.load(second), [0])) copy.addPage(sheet);
  const copied = await open(await writePdf(PDFDocument, await copy.save(), model));
  assert.equal((await (await copied.getPage(1)).getAnnotations()).length, model.markups.length);
  model.remove(model.markups.map((m) => m.id));
  model.layers = [];
  const third = await open(await writePdf(PDFDocument, second, model));
  assert.deepEqual(await (await third.getPage(1)).getAnnotations(), []);
  assert.equal(await third.getAttachments(), null);
});

test("another program's annotations and embedded files stay, and the canvas still draws its annotations", async () => {
  const pdf = await drawing();
  const { context } = pdf;
  const page = pdf.getPage(0);
  const look = context.register(context.stream("0 0 1 RG 10 10 50 50 re S", { Type: "XObject", Subtype: "Form", BBox: [0, 0, 100, 100] }));
  page.node.addAnnot(context.register(context.obj({
    Type: "Annot", Subtype: "Square", Rect: [0, 0, 100, 100], NM: PDFString.of("other-1"), AP: { N: look },
  })));
  // Its files in a name tree with kids, where readers look only in the kids.
  const spec = context.register(context.obj({ Type: "Filespec", F: PDFString.of("notes.txt"), EF: { F: context.register(context.stream("notes")) } }));
  const leaf = context.register(context.obj({ Names: [PDFHexString.fromText("notes.txt"), spec], Limits: [PDFString.of("notes.txt"), PDFString.of("notes.txt")] }));
  pdf.catalog.set(PDFName.of("Names"), context.obj({ EmbeddedFiles: { Kids: [leaf] } }));
  const model = marked();
  const once = await writePdf(PDFDocument, await pdf.save(), model);
  const { doc, model: back } = await reopen(await writePdf(PDFDocument, once, model));
  const annots = await (await doc.getPage(1)).getAnnotations();
  assert.equal(annots.length, model.markups.length + 1);
  assert.equal(annots[0].subtype, "Square");
  assert.deepEqual(Object.keys(await doc.getAttachments()).sort(), [FILE, "notes.txt"]);
  assert.deepEqual(back.markups, model.markups);
  assert.equal(await drawn(doc), 1);
});

test("stamps draw their lines, picture or page, a stencil its lines as ink; they open again, and saving again leaves nothing behind", async () => {
  const model = new Model();
  model.reset(1, null);
  const sheet = await PDFDocument.create();
  sheet.addPage([200, 100]).drawRectangle({ x: 20, y: 20, width: 160, height: 60, borderWidth: 2 });
  const put = (type, geometry, style, extra) => model.put(model.make(type, 0, geometry, style, extra));
  put("stamp", { rect: [100, 600, 300, 660] }, { stroke: "#2E7D32", fontSize: 20 },
    { stamp: { title: "APPROVED", subtitle: "by {author}", fields: [], shape: "box", values: { author: "Ann" } } });
  put("stamp", { rect: [400, 600, 500, 700] }, { opacity: 0.8 },
    { picture: "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==" });
  put("stamp", { rect: [600, 600, 800, 700] }, {}, { picture: "data:image/png;base64,", pdf: { data: await sheet.saveAsBase64(), page: 1, width: 200, height: 100 } });
  put("stencil", { paths: [[[100, 300], [200, 300]], [[100, 350], [150, 400], [200, 350]]] }, { stroke: "#0000FF", width: 1 },
    { stencil: { key: "lib:Chair", name: "Chair", art: "M0 0 H450", size: [450, 500], hand: false }, stencilText: "1.48 × 1.64 ft" });
  const first = await writePdf(PDFDocument, await (await drawing()).save(), model);
  const { doc, model: back } = await reopen(first);
  const annots = await (await doc.getPage(1)).getAnnotations();
  assert.deepEqual(annots.map((a) => a.subtype), ["Stamp", "Stamp", "Stamp", "Ink"]);
  assert.deepEqual(annots[3].inkLists.map((l) => [...l]), [[100, 300, 200, 300], [100, 350, 150, 400, 200, 350]]);
  assert.deepEqual(back.markups, model.markups);
  const appearance = (i) => {
    const ap = pdf.context.lookup(pdf.getPage(0).node.Annots().get(i)).lookup(PDFName.of("AP")).lookup(PDFName.of("N"));
    return [new TextDecoder().decode(decodePDFRawStream(ap).decode()), ap.dict.lookup(PDFName.of("Resources"))];
  };
  const pdf = await PDFDocument.load(first);
  const [text, fonts] = appearance(0);
  assert.match(text, /\/F1 20 Tf .*<415050524F564544> Tj[^]*\/F2 10 Tf .*<627920416E6E> Tj/, "APPROVED bold and large, then \"by Ann\"");
  assert.deepEqual(["F1", "F2"].map((f) => fonts.lookup(PDFName.of("Font")).lookup(PDFName.of(f)).lookup(PDFName.of("BaseFont")).asString()), ["/Helvetica-Bold", "/Helvetica"]);
  for (const [i, subtype] of [[1, "/Image"], [2, "/Form"]]) {
    const [drawn, resources] = appearance(i);
    assert.match(drawn, /\/P1 Do/);
    assert.equal(resources.lookup(PDFName.of("XObject")).lookup(PDFName.of("P1")).dict.lookup(PDFName.of("Subtype")).asString(), subtype);
  }
  assert.match(appearance(1)[0], /^q 100 0 0 100 400 600 cm \/P1 Do Q$/m, "the picture fills its box, its shape kept");
  assert.match(appearance(2)[0], /^q 1 0 0 1 600 600 cm \/P1 Do Q$/m, "the page drawn at its size");
  const count = async (bytes) => (await PDFDocument.load(bytes)).context.enumerateIndirectObjects().length;
  assert.equal(await count(await writePdf(PDFDocument, first, model)), await count(first));
});

test("on a turned sheet a markup's words are written upright as the sheet is shown, in the box as seen", async () => {
  const model = new Model();
  model.reset(1, null);
  model.put(model.make("text", 0, { rect: [100, 100, 140, 400] }, { fontSize: 12 }, { contents: "Reads across" }));
  const sheet = await drawing();
  sheet.getPage(0).setRotation(degrees(90));
  const pdf = await PDFDocument.load(await writePdf(PDFDocument, await sheet.save(), model));
  const ap = pdf.context.lookup(pdf.getPage(0).node.Annots().get(0)).lookup(PDFName.of("AP")).lookup(PDFName.of("N"));
  const drawn = new TextDecoder().decode(decodePDFRawStream(ap).decode());
  assert.match(drawn, /^0 1 -1 0 370 130 cm$/m, "turned a quarter about the box's middle");
  assert.equal(drawn.match(/ Tj/g).length, 1, "one line across the box as seen");
});

test("an encrypted document is written back as it was without markups, and refuses them with a reason", async () => {
  const body = "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [] /Count 0 >> endobj\n";
  const original = new TextEncoder().encode(body + "trailer << /Root 1 0 R /Encrypt << /Filter /Standard /V 1 >> >>\n%%EOF\n");
  assert.equal(await writePdf(PDFDocument, original, new Model()), original);
  await assert.rejects(writePdf(PDFDocument, original, marked()), { message: "The PDF is encrypted: markups can't be written into it." });
});
