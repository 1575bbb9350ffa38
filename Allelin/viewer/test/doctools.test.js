import { test } from "node:test";
import assert from "node:assert/strict";
import { readFileSync } from "node:fs";
import { PDFArray, PDFDocument, PDFHexString, PDFName, PDFRawStream, StandardFonts, rgb } from "pdf-lib";
import * as plans from "../src/docplans.js";
import * as write from "../src/docwrite.js";
import { srgbProfile, toPdfA } from "../src/pdfa.js";

const N = (key) => PDFName.of(key);
const text = (bytes) => new TextDecoder("latin1").decode(bytes);
const get = (pdf, dict, ...keys) => keys.reduce((at, key) => write.resolve(pdf, at?.get(N(key))), write.resolve(pdf, dict));

async function drawing(count, rotations = []) {
  const pdf = await PDFDocument.create();
  for (let i = 0; i < count; i++) {
    const page = pdf.addPage([1224, 792]);
    page.drawRectangle({ x: 36, y: 36, width: 1152, height: 720, borderWidth: 4, borderColor: rgb(0, 0, 0) });
    if (rotations[i]) page.setRotation({ type: "degrees", angle: rotations[i] });
  }
  return pdf;
}

/** Each text drawn on a sheet, as [text matrix, text], read from its content streams. */
const texts = (pdf, page) => [...text(write.sheetContents(pdf, page)).matchAll(/([-\d. ]+) Tm <([0-9A-F]+)> Tj/g)]
  .map((m) => [m[1].trim().split(" ").map(Number), Buffer.from(m[2], "hex").toString("latin1")]);

test("a split plans its files by ranges, every few sheets, top bookmarks or name prefix, and says why a choice can't", () => {
  const base = { base: "Set: A/B" };
  const files = (o, ...rest) => plans.splitPlan({ ...base, ...o }, 4, ...rest).map((f) => [f.name, f.sheets]);
  assert.deepEqual(files({ mode: "ranges", ranges: "1-2, 3-" }), [["Set A B 1-2.pdf", "1-2"], ["Set A B 3-4.pdf", "3-4"]]);
  assert.deepEqual(files({ mode: "every", every: 3 }), [["Set A B 1-3.pdf", "1-3"], ["Set A B 4.pdf", "4"]]);
  const bookmarks = [{ title: "Arch", page: 1 }, { title: "Arch", page: 3 }, { title: "Later", page: 3 }, { title: "Nowhere", page: -1 }];
  assert.deepEqual(files({ mode: "bookmarks" }, [], bookmarks), [["Set A B Arch.pdf", "1-3"], ["Set A B Arch (2).pdf", "4"]]);
  assert.deepEqual(files({ mode: "prefix" }, ["A-101", "S2.1", "a102", ""]), [["Set A B A.pdf", "1, 3"], ["Set A B S.pdf", "2"], ["Set A B other.pdf", "4"]]);
  assert.throws(() => files({ mode: "ranges", ranges: "3-9" }), /“3-9” isn't within sheets 1 to 4/);
  assert.throws(() => files({ mode: "ranges", ranges: "two" }), /isn't a sheet range/);
  assert.throws(() => files({ mode: "bookmarks" }, [], []), /no top-level bookmarks/);
  assert.throws(() => files({ mode: "prefix" }, ["1", "2", "", ""]), /No sheet has a name/);
  assert.deepEqual(plans.imageNames([0, 1, 2], "Plans.pdf", ["A-1", "A-1", ""], "png").map((i) => i.name), ["Plans A-1.png", "Plans A-1 (2).png", "Plans 3.png"]);
});

test("split files hold their sheets with their own labels; combined bookmarks point at their sheets", async () => {
  const source = await drawing(4);
  const { context } = source;
  const layer = context.register(context.obj({ Type: "OCG", Name: PDFHexString.fromText("Grid") }));
  const field = context.register(context.obj({ FT: "Tx", T: PDFHexString.fromText("Checked by") }));
  const widget = context.register(context.obj({ Type: "Annot", Subtype: "Widget", Rect: [0, 0, 10, 10], Parent: field }));
  context.lookup(field).set(N("Kids"), context.obj([widget]));
  source.getPage(3).node.set(N("Annots"), context.obj([widget]));
  source.getPage(3).node.normalize();
  get(source, source.getPage(3).node, "Resources").set(N("Properties"), context.obj({ MC0: layer }));
  const marks = [{ title: "Arch", page: 0, items: [{ title: "Plan", page: 1, items: [] }] }, { title: "Struct", page: 2, items: [{ title: "Framing", page: 3, items: [] }] }];
  assert.deepEqual(plans.bookmarksWithin(marks, [1, 3]), [{ title: "Plan", page: 0, items: [] }, { title: "Framing", page: 1, items: [] }]);
  const part = await PDFDocument.load(await write.extractSheets(source, [1, 3], ["1", "A-102", "3", ""], plans.bookmarksWithin(marks, [1, 3])));
  assert.equal(part.getPageCount(), 2);
  assert.equal(get(part, part.catalog, "Outlines", "Last", "Title").decodeText(), "Framing");
  assert.equal(get(part, get(part, part.catalog, "AcroForm", "Fields").get(0), "T").decodeText(), "Checked by");
  assert.equal(get(part, get(part, part.catalog, "OCProperties", "OCGs").get(0), "Name").decodeText(), "Grid");
  const nums = get(part, part.catalog, "PageLabels", "Nums").asArray();
  assert.equal(get(part, nums[1], "P").decodeText(), "A-102");
  assert.deepEqual([nums[2].asNumber(), get(part, nums[3], "St").asNumber()], [1, 2]);

  const out = await PDFDocument.create();
  assert.deepEqual([await write.appendSheets(out, source), await write.appendSheets(out, part)], [0, 4]);
  write.writeOutline(out, [{ title: "First", page: 0, items: [] }, { title: "Second", page: 4, items: [{ title: "Inner", page: 5, items: [] }] }]);
  const again = await PDFDocument.load(await write.savePdf(out));
  const second = get(again, again.catalog, "Outlines", "Last");
  assert.equal(get(again, second, "Title").decodeText(), "Second");
  assert.equal(get(again, second, "Dest").get(0), again.getPage(4).ref);
  assert.equal(get(again, second, "First", "Dest").get(0), again.getPage(5).ref);
  assert.equal(get(again, again.catalog, "Outlines", "Count").asNumber(), 2);
});

test("headers and footers: macros filled per sheet in range, boxed or drawn upright on a turned sheet", async () => {
  const spec = { zones: ["<<file>> <<date>>", "", "{title}", "<<bates>> {bates:0098} <<odd>>", "", "<<sheet>> ({page} of <<pages>>)"], first: 1, last: 2, bates: ["X001", "X002"] };
  assert.equal(plans.headerTexts(spec, 0, {}, 3, "a.pdf", "today"), null);
  assert.deepEqual(plans.headerTexts(spec, 2, { label: "", title: "PLAN" }, 3, "a.pdf", "today"), ["a.pdf today", "", "PLAN", "X002 0099 <<odd>>", "", "3 (3 of 3)"]);

  // Seen turned a quarter clockwise, the sheet's top left is PDF's bottom left.
  const width = (line) => line.length * 5;
  assert.deepEqual(write.zoneBoxes(["Top left", "", "", "", "", "Two\nlines"], [0, 0, 1224, 792], 90, 10, 36, width), [
    { zone: 0, text: "Top left", rect: [36, 36, 48, 82], align: "left", valign: "top" },
    { zone: 5, text: "Two\nlines", rect: [1164, 726.5, 1188, 756], align: "right", valign: "bottom" },
  ]);
  const pdf = await drawing(2, [0, 90]);
  const font = await write.headerFont(pdf);
  write.drawHeaders(pdf, pdf.getPage(1), font, ["Top left ☃", "", "", "", "", ""], { size: 10, margin: 36, box: [0, 0, 1224, 792], rotation: 90 });
  const again = await PDFDocument.load(await write.savePdf(pdf));
  const [[[a, b, c, d, x, y], shown]] = texts(again, again.getPage(1));
  assert.deepEqual([a, b, c, d, x, y, shown], [0, 1, -1, 0, 44, 36, "Top left ?"]);
  assert.match(text(write.sheetContents(again, again.getPage(1))), /\/Artifact <<\/Type \/Pagination \/Subtype \/Header>> BDC/);
});

test("flatten draws markups with appearances into their sheets, keeps links and drops popups and hidden ones", async () => {
  assert.deepEqual(write.placement([200, 100, 400, 200], [0, 0, 100, 50]), [2, 0, 0, 2, 200, 100]);
  assert.deepEqual(write.placement([0, 0, 50, 100], [0, 0, 100, 50], [0, 1, -1, 0, 0, 0]), [1, 0, 0, 1, 50, 0]);
  const pdf = await drawing(1);
  const { context } = pdf;
  const ap = context.register(context.flateStream("1 0 0 RG 0 0 100 50 re S", { BBox: [0, 0, 100, 50] }));
  const annot = (dict) => context.register(context.obj({ Type: "Annot", Rect: [200, 100, 400, 200], ...dict }));
  const link = annot({ Subtype: "Link" });
  pdf.getPage(0).node.set(N("Annots"), context.obj([annot({ Subtype: "Square", AP: { N: ap } }), link, annot({ Subtype: "Popup" }),
    annot({ Subtype: "Circle", AP: { N: ap }, F: 2 }), annot({ Subtype: "Ink" })]));
  assert.equal(write.flattenAnnotations(pdf), 1);
  const again = await PDFDocument.load(await write.savePdf(pdf));
  assert.deepEqual(get(again, again.getPage(0).node, "Annots").asArray(), [link]);
  assert.match(text(write.sheetContents(again, again.getPage(0))), /q 2 0 0 2 200 100 cm \/Flat-\d+ Do Q/);
});

test("the content reader passes strings, arrays, dictionaries and inline images over, and follows q, Q and cm into forms", async () => {
  const ops = [...write.operations(new TextEncoder().encode("q (a (b) \\) c) Tj [(x) -5 (]) ] TJ /P <</A <</B [1]>> >> BDC BI /W 1 /H 1 ID \x00EI\x01 EI Q % done"))];
  assert.deepEqual(ops.map(([op]) => op), ["q", "Tj", "TJ", "BDC", "BI", "Q"]);
  assert.deepEqual(ops[3][1], [{ name: "P" }, null]);
  assert.deepEqual(write.multiply([2, 0, 0, 2, 10, 0], [1, 0, 0, 1, 5, 5]), [2, 0, 0, 2, 15, 5]);
});

test("reduce: copies merged, unused objects dropped, plain streams compressed, clean-ups made, fine pictures found", async () => {
  const built = await drawing(2);
  const { context } = built;
  const pixels = new Uint8Array(600 * 400 * 3).map((_, i) => (i * 7) & 255);
  const picture = (extra = {}) => context.register(context.flateStream(pixels, { Type: "XObject", Subtype: "Image", Width: 600, Height: 400, ColorSpace: "DeviceRGB", BitsPerComponent: 8, ...extra }));
  const [fine, copy, masked] = [picture(), picture(), picture({ SMask: picture() })];
  built.getPages().forEach((page, i) => {
    page.node.normalize();
    const form = context.register(context.flateStream("q 144 0 0 96 0 0 cm /Im0 Do Q /Im1 Do", { Type: "XObject", Subtype: "Form", BBox: [0, 0, 600, 600], Resources: { XObject: { Im0: i ? copy : fine, Im1: masked } }, Matrix: [1, 0, 0, 1, 10, 10] }));
    page.node.addContentStream(context.register(context.flateStream(`q 0.5 0 0 0.5 0 0 cm ${page.node.newXObject("Fm", form)} Do Q`)));
    page.node.set(N("PieceInfo"), context.obj({ App: { Private: "x" } }));
    page.node.set(N("Thumb"), context.register(context.flateStream(new Uint8Array(48).fill(i), { Subtype: "Image", Width: 4, Height: 4 })));
  });
  const plain = context.register(context.stream("1 0 0 RG ".repeat(200)));
  built.getPage(0).node.addContentStream(plain);
  await built.attach(new Uint8Array(10).fill(1), "notes.txt");
  await built.attach(new Uint8Array(10), write.MARKUPS_FILE);
  const pdf = await PDFDocument.load(await built.save());
  assert.equal(write.dropThumbnails(pdf), 2);
  assert.equal(write.dropPrivateData(pdf), 2);
  assert.equal(write.dropAttachments(pdf), 1);
  assert.deepEqual(write.attachments(pdf).map(([name]) => name), [write.MARKUPS_FILE]);
  assert.ok(write.mergeCopies(pdf) >= 1);
  assert.equal(write.dropUnused(pdf), 4);
  assert.equal(pdf.context.lookup(copy), undefined);
  assert.deepEqual(write.finePictures(pdf, 150).map((p) => [p.ref, p.to]), [[fine, [150, 100]]]);
  assert.equal(write.compressStreams(pdf), 1);
  assert.ok(pdf.context.lookup(plain).contents.length < 100);
});

test("appended saves are counted after the first version; a linearized file's first section is none", () => {
  const bytes = (s) => new TextEncoder().encode(s);
  assert.deepEqual(plans.compactionOf(bytes("%PDF-1.4\n1 0 obj\nendobj\n%%EOF\n")), { updates: 0, overhead: 0 });
  assert.deepEqual(plans.compactionOf(bytes("%PDF-1.4\n%%EOF\r\nupdate one\n%%EOF\nupdate two %%EOF")), { updates: 2, overhead: 33 });
  assert.deepEqual(plans.compactionOf(bytes("%PDF-1.4\n<</Linearized 1>>\n%%EOF\nrest\n%%EOF\n")), { updates: 0, overhead: 0 });
});

test("rasterize plans refuse what can't be drawn, name the heaviest sheets first, and put a picture in place", async () => {
  const sizes = [[1224, 792], [3456, 2592]];
  assert.deepEqual(plans.rasterizePlan({ pages: [0], dpi: 150, quality: 90 }, sizes),
    { line: "1 sheet becomes a picture of 2550 × 1650 pixels (JPEG 90%).", ok: true });
  assert.equal(plans.rasterizePlan({ pages: [0, 1], dpi: 600, quality: 0 }, sizes).line,
    "Sheet 2 would be 28800 × 21600 pixels, more than a picture can hold. Choose a lower resolution.");
  assert.match(plans.rasterizePlan({ pages: [1], dpi: 600, region: { x: 0, y: 0, width: 72, height: 36 } }, sizes).line, /^The area becomes a picture of 600 × 300 pixels \(lossless\)/);
  assert.deepEqual([plans.rasterizePlan({ pages: [2], dpi: 100 }, sizes).ok, plans.rasterizePlan({ pages: [], dpi: 100 }, sizes).ok], [false, false]);
  assert.deepEqual(plans.heavySheets([{ page: 0, ms: 20, ops: 10 }, { page: 1, ms: 1500, ops: 10 }, { page: 2, ms: 30, ops: 200000 }, { page: 3, ms: 2500, ops: 1 }]), [3, 1, 2]);

  const pdf = await drawing(2);
  const png = await pdf.embedPng(Buffer.from("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==", "base64"));
  write.rasterSheet(pdf, pdf.getPage(0), png, [0, 0, 1224, 792], null, [{ str: "A-101", transform: [20, 0, 0, 20, 1000, 60], width: 66.7 }, { str: " ", transform: [1, 0, 0, 1, 0, 0], width: 2 }], await write.headerFont(pdf));
  write.rasterSheet(pdf, pdf.getPage(1), png, [0, 0, 1224, 792], { x: 100, y: 200, width: 300, height: 150 });
  assert.match(text(write.sheetContents(pdf, pdf.getPage(0))), /^q 1224 0 0 792 0 0 cm \/Im Do Q\nBT 3 Tr \/Text-\d+ 1 Tf\n(\d+\.?\d*) Tz 20 0 0 20 1000 60 Tm <412D313031> Tj\nET\n$/);
  const tz = Number(/([\d.]+) Tz/.exec(text(write.sheetContents(pdf, pdf.getPage(0))))[1]);
  assert.ok(Math.abs(tz * 20 * write.textWidth("A-101", 1) / 100 - 66.7) < 0.1, String(tz));
  const region = text(write.sheetContents(pdf, pdf.getPage(1)));
  assert.ok(region.startsWith("q 0 0 1224 792 re 100 200 300 150 re W* n\n") && region.includes("1152 720 l"), region);
  assert.match(region, /\nQ\n\nq 300 0 0 150 100 200 cm \/Raster-\d+ Do Q\n$/);
});

test("PDF/A: fonts embedded from copies of their kind, attachments left out or kept (3b), scripts gone, metadata and colour profile; a font with no copy stops it", async () => {
  const asset = async (path) => new Uint8Array(readFileSync(new URL("../node_modules/pdfjs-dist/" + path, import.meta.url)));
  const make = async (extraFont) => {
    const pdf = await drawing(1);
    const page = pdf.getPage(0);
    page.drawText("Plan", { font: await pdf.embedFont(StandardFonts.Helvetica), size: 12, x: 50, y: 50 });
    page.drawText("Note", { font: await pdf.embedFont(StandardFonts.CourierBold), size: 12, x: 50, y: 80 });
    if (extraFont) page.node.normalize(), page.node.newFontDictionary("X", pdf.context.register(pdf.context.obj({ Type: "Font", Subtype: "TrueType", BaseFont: extraFont })));
    pdf.catalog.set(N("OpenAction"), pdf.context.obj({ S: "JavaScript", JS: "app.alert(1)" }));
    await pdf.attach(new Uint8Array(4), "take-off.csv");
    return PDFDocument.load(await pdf.save());
  };
  const pdf = await make();
  const report = await toPdfA(pdf, { asset, now: new Date("2025-01-02T03:04:05Z") });
  assert.deepEqual([report.ok, report.level, report.attachments, report.problems], [true, "2b", 1, []]);
  assert.ok(report.notes.includes("Fonts embedded from copies of their kind: Courier-Bold (as ChromFixedOTF-Bold), Helvetica (as LiberationSans)."), report.notes.join("\n"));
  const again = await PDFDocument.load(await write.savePdf(pdf));
  const fonts = get(again, again.getPage(0).node, "Resources", "Font");
  const helvetica = fonts.values().map((f) => write.resolve(again, f)).find((f) => get(again, f, "BaseFont").decodeText() === "LiberationSans");
  assert.deepEqual([get(again, helvetica, "Subtype").decodeText(), get(again, helvetica, "Widths").size(), get(again, helvetica, "Widths").get(0x50 - 32).asNumber()], ["TrueType", 224, 667]);
  assert.ok(get(again, helvetica, "FontDescriptor", "FontFile2") instanceof PDFRawStream);
  assert.match(text(get(again, again.catalog, "Metadata").contents), /<pdfaid:part>2<\/pdfaid:part>[\s\S]*<xmp:ModifyDate>2025-01-02T03:04:05Z</);
  const intent = write.resolve(again, get(again, again.catalog, "OutputIntents").get(0));
  assert.deepEqual([get(again, intent, "S").decodeText(), get(again, intent, "DestOutputProfile").dict.get(N("N")).asNumber()], ["GTS_PDFA1", 3]);
  assert.deepEqual([again.catalog.has(N("OpenAction")), write.attachments(again).length, again.context.header.toString().slice(0, 8)], [false, 0, "%PDF-1.7"]);

  const kept = await make();
  const three = await toPdfA(kept, { keepAttachments: true, asset });
  assert.equal(three.level, "3b");
  assert.ok(get(kept, kept.catalog, "AF") instanceof PDFArray);
  const stopped = await toPdfA(await make("Gotham-Book"), { asset });
  assert.deepEqual([stopped.ok, stopped.problems], [false, ["The font “Gotham-Book” isn't in the file, and there is no copy of it here to embed."]]);

  const icc = srgbProfile();
  assert.deepEqual([new DataView(icc.buffer).getUint32(0), text(icc.subarray(12, 24)), text(icc.subarray(36, 40))], [icc.length, "mntrRGB XYZ ", "acsp"]);
});
