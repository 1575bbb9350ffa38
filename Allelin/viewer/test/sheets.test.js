import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, PDFHexString, PDFName, degrees } from "pdf-lib";
import * as ops from "../src/sheetops.js";
import { ThumbnailQueue, thumbnailScale } from "../src/thumbnails.js";

// Sheets told apart by their width: sheet i is 100 + i points wide.
async function drawing(count, setUp = () => {}) {
  const pdf = await PDFDocument.create();
  for (let i = 0; i < count; i++) pdf.addPage([100 + i, 50]).drawLine({ start: { x: 0, y: 0 }, end: { x: 100, y: 50 } });
  setUp(pdf);
  return ops.load(await pdf.save());
}

const reread = (bytes) => PDFDocument.load(bytes);
const widths = async (bytes) => (await reread(bytes)).getPages().map((p) => p.getWidth());

/** The /PageLabels ranges as written: [start, prefix or null, style or null, first number]. */
async function labelsOf(bytes) {
  const pdf = await reread(bytes);
  const tree = pdf.catalog.lookup(PDFName.of("PageLabels"));
  if (!tree) return null;
  const nums = tree.lookup(PDFName.of("Nums")).asArray();
  const out = [];
  for (let i = 0; i < nums.length; i += 2) {
    const d = pdf.context.lookup(nums[i + 1]);
    const p = d.lookup(PDFName.of("P")), s = d.lookup(PDFName.of("S")), st = d.lookup(PDFName.of("St"));
    out.push([nums[i].asNumber(), p ? p.decodeText() : null, s ? s.decodeText() : null, st ? st.asNumber() : null]);
  }
  return out;
}

test("the sheets a call names, where inserts go and where moved sheets land", () => {
  assert.deepEqual(ops.sheetsOf([{ index: 3, id: null }, 1, 3], 5), [1, 3]);
  assert.throws(() => ops.sheetsOf([5], 5), /Sheet 6 isn't in the document/);
  assert.throws(() => ops.sheetsOf([], 5), /No sheets/);
  assert.deepEqual([{ after: { index: 1 } }, { before: 2 }, { end: true }, null, 9].map((at) => ops.placeOf(at, 4)), [2, 2, 4, 4, 4]);
  // A place counts among the sheets that stay; "before" names one of them.
  assert.deepEqual(ops.moveOrder(5, [1, 2], 0), [1, 2, 0, 3, 4]);
  assert.deepEqual(ops.moveOrder(5, [0], 3), [1, 2, 3, 0, 4]);
  assert.deepEqual(ops.moveOrder(5, [0, 4], { before: { index: 2 } }), [1, 0, 4, 2, 3]);
  assert.deepEqual(ops.moveOrder(3, [0], { end: true }), [1, 2, 0]);
  assert.throws(() => ops.moveOrder(3, [0, 1], { before: 1 }), /before one of themselves/);
});

test("labels of their own go with their sheets, numbered sheets take their new places", async () => {
  const labels = ["1", "A-101", "3", "A-103"];
  const moved = await ops.moveSheets(await drawing(4), labels, [3], 0);
  assert.deepEqual(moved.order, [3, 0, 1, 2]);
  assert.deepEqual(await widths(moved.bytes), [103, 100, 101, 102]);
  assert.deepEqual(await labelsOf(moved.bytes), [[0, "A-103", null, null], [1, null, "D", 2], [2, "A-101", null, null], [3, null, "D", 4]]);
  // With no label of its own left, the document keeps none.
  const gone = await ops.deleteSheets(await drawing(3), ["1", "X", "3"], [1]);
  assert.deepEqual([gone.order, await labelsOf(gone.bytes), await widths(gone.bytes)], [[0, 2], null, [100, 102]]);
  await assert.rejects(ops.deleteSheets(await drawing(2), [], [0, 1]), /at least one sheet/);
});

test("margins, crops, corners and a new paper follow the sheet as it is seen, however it is turned", () => {
  const box = [0, 0, 200, 100];
  const rect = { x0: 10, y0: 20, x1: 170, y1: 95 };
  assert.deepEqual(ops.marginsOf(box, rect, 0), { top: 5, right: 30, bottom: 20, left: 10 });
  // Turned a quarter clockwise, the PDF's left edge is the top as seen.
  assert.deepEqual(ops.marginsOf(box, rect, 90), { top: 10, right: 5, bottom: 30, left: 20 });
  for (const rotation of [0, 90, 180, 270]) {
    const margins = ops.marginsOf(box, rect, rotation);
    assert.deepEqual(ops.cropBox(box, box, { how: "margins", ...margins }, rotation, 0), [10, 20, 170, 95]);
  }
  assert.deepEqual(ops.cropBox(box, box, { how: "size", width: 50, height: 100 }, 90, 0), [50, 25, 150, 75]);
  assert.deepEqual(ops.cropBox([10, 10, 20, 20], box, { how: "reset" }, 0, 0), box);
  assert.throws(() => ops.cropBox(box, box, { how: "margins", left: 150, right: 60 }, 0, 2), /nothing of sheet 3/);
  assert.deepEqual([0, 90, 180, 270].map((r) => ops.seenAt(box, r, 0, 0)), [[0, 100], [0, 0], [200, 0], [200, 100]]);
  assert.deepEqual(ops.stampRect(box, 0, [20, 10], "bottomRight", 5), [175, 5, 195, 15]);
  // A stamp's size is as seen: on a turned sheet it stands 20 wide and 10 high on the screen.
  assert.deepEqual(ops.stampRect(box, 90, [20, 10], "topLeft", 5), [5, 5, 15, 25]);
  // Scaled to fit a paper twice as big, centred; kept at its size in the top left corner as seen.
  assert.deepEqual(ops.resizeLayout([10, 0, 210, 100], 0, [400, 400], false, false), { media: [0, 0, 400, 400], matrix: [2, 0, 0, 2, -20, 100] });
  assert.deepEqual(ops.resizeLayout(box, 0, [400, 300], true, true).matrix, [1, 0, 0, 1, 0, 200]);
  assert.deepEqual(ops.resizeLayout(box, 90, [400, 300], true, true), { media: [0, 0, 300, 400], matrix: [1, 0, 0, 1, 0, 0] });
  assert.deepEqual(ops.paperSize({ paper: "tabloid" }, false), [1224, 792]);
  assert.throws(() => ops.paperSize({ paper: "napkin" }), /no paper called "napkin"/);
  // Blank sheets are ruled in millimetres on A sizes only.
  assert.deepEqual(["a4", "a1", "letter", "archD"].map((key) => ops.metric(ops.paperSize({ paper: key }))), [true, true, false, false]);
});

test("turned, cropped and resized sheets are written so, their annotations moved with their content", async () => {
  const sheets = () => drawing(2, (pdf) => {
    pdf.getPage(1).setRotation(degrees(270));
    pdf.getPage(1).node.set(PDFName.of("Annots"), pdf.context.obj([pdf.context.obj({ Type: "Annot", Subtype: "Square", Rect: [10, 10, 20, 20] })]));
  });
  const turned = await ops.rotateSheets(await sheets(), [], [0, 1], 90);
  assert.deepEqual((await reread(turned.bytes)).getPages().map((p) => p.getRotation().angle), [90, 0]);
  const cropped = await ops.cropSheets(await sheets(), [], [0], { how: "margins", top: 5, bottom: 5, left: 10, right: 0 });
  assert.deepEqual((await reread(cropped.bytes)).getPage(0).getCropBox(), { x: 10, y: 5, width: 90, height: 40 });
  const resized = await ops.resizeSheets(await sheets(), [], [1], { paper: "letter", orientation: "same", keep: false });
  const page = (await reread(resized.bytes)).getPage(1);
  const [s, , , , e, f] = resized.moved.get(1);
  // Turned, the sheet is seen upright (50 × 101): it becomes a portrait letter.
  assert.deepEqual([page.getWidth(), page.getHeight()], [792, 612]);
  const moved = page.node.Annots().lookup(0).lookup(PDFName.of("Rect")).asArray().map((n) => n.asNumber());
  assert.deepEqual(moved, [10 * s + e, 10 * s + f, 20 * s + e, 20 * s + f]);
});

test("new sheets: another PDF's, blank ones, one like a sheet, pictures; some sheets on their own", async () => {
  const inserted = await ops.insertSheets(await drawing(2), [], 1, ops.copiedFrom(await drawing(2), [null, "B-2"]));
  assert.deepEqual(inserted.order, [0, -1, -1, 1]);
  assert.deepEqual(await widths(inserted.bytes), [100, 100, 101, 101]);
  assert.deepEqual(await labelsOf(inserted.bytes), [[0, null, "D", 1], [2, "B-2", null, null], [3, null, "D", 4]]);
  const turned = () => drawing(1, (pdf) => pdf.getPage(0).setRotation(degrees(90)));
  const blank = await ops.insertSheets(await turned(), [], 1, (pdf, pages) => [
    { page: ops.blankPage(pdf, [612, 792], "grid") }, { page: ops.likePage(pdf, pages[0]) }]);
  const pages = (await reread(blank.bytes)).getPages();
  assert.deepEqual(pages.map((p) => [p.getWidth(), p.getHeight(), p.getRotation().angle]), [[100, 50, 90], [612, 792, 0], [100, 50, 90]]);
  // A 1 × 1 pixel PNG at 72 dpi is a point square: on its own sheet, or centred on a paper.
  const png = Uint8Array.from(atob("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="), (c) => c.charCodeAt(0));
  const pictures = await ops.insertSheets(await turned(), [], 0, async (pdf) => [
    { page: await ops.picturePage(pdf, png, 72, () => null), label: "photo" },
    { page: await ops.picturePage(pdf, png, 72, () => [612, 792]) }]);
  assert.deepEqual((await reread(pictures.bytes)).getPages().map((p) => p.getWidth()), [1, 612, 100]);
  assert.deepEqual(await labelsOf(pictures.bytes), [[0, "photo", null, null], [1, null, "D", 2]]);
  await assert.rejects(ops.picturePage(await PDFDocument.create(), new Uint8Array([1, 2, 3]), 72, () => null), /neither a JPEG nor a PNG/);
  // A file that gives its resolution is placed at it: a 2 × 1 PNG at 144 dpi, a JPEG pixel at 300.
  const bytes = (base64) => Uint8Array.from(atob(base64), (c) => c.charCodeAt(0));
  const dense = bytes("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABAQMAAADO7O3JAAAAA1BMVEX/AAAZ4gk3AAAACXBIWXMAABYlAAAWJQFJUiTwAAAACklEQVQI12NgAAAAAgAB4iG8MwAAAABJRU5ErkJggg==");
  const jpeg = bytes("/9j/4AAQSkZJRgABAQEBLAEsAAD/2wBDAAMCAgICAgMCAgIDAwMDBAYEBAQEBAgGBgUGCQgKCgkICQkKDA8MCgsOCwkJDRENDg8QEBEQCgwSExIQEw8QEBD/wAALCAABAAEBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAACf/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AVN//2Q==");
  assert.deepEqual([dense, jpeg, png].map(ops.pictureDpi), [144, 300, null]);
  const pdf = await PDFDocument.create();
  assert.deepEqual((await ops.picturePage(pdf, dense, 72, () => null)).getSize(), { width: 1, height: 0.5 });
  assert.deepEqual((await ops.picturePage(pdf, jpeg, 72, () => null)).getSize(), { width: 0.24, height: 0.24 });
  // A markup's annotation loses its name; another program's keeps it.
  const marked = await drawing(3, (pdf) => pdf.getPage(1).node.set(PDFName.of("Annots"), pdf.context.obj(["m1", "theirs"].map((nm) =>
    pdf.context.obj({ Type: "Annot", Subtype: "Square", Rect: [0, 0, 9, 9], NM: PDFHexString.fromText(nm) })))));
  const some = await ops.sheetsOnly(marked, ["1", "S-2", "3"], [1, 2], new Set(["m1"]));
  assert.deepEqual([await widths(some), await labelsOf(some)], [[101, 102], [[0, "S-2", null, null], [1, null, "D", 2]]]);
  const annots = (await reread(some)).getPage(0).node.Annots();
  assert.deepEqual([0, 1].map((i) => annots.lookup(i).lookup(PDFName.of("NM"))?.decodeText()), [undefined, "theirs"]);
});

test("thumbnails: the sheets in view first, each at the size it was last asked at", () => {
  const queue = new ThumbnailQueue();
  queue.ask([0], { width: 200 });
  queue.ask([0, 1, 2, 3], { width: 159, height: 72 });
  queue.prioritize([2, 9]);
  const order = [];
  for (let next = queue.take(); next; next = queue.take()) order.push([next.index, next.size.width]);
  assert.deepEqual(order, [[2, 159], [0, 159], [1, 159], [3, 159]]);
  // A landscape 17 × 11 in sheet in a 159 × 72 box, at twice the pixels, drawn four times larger.
  assert.deepEqual(thumbnailScale([1224, 792], { width: 159, height: 72, dpr: 2, oversample: 4 }), { scale: (72 / 792) * 8, pixels: [223, 144] });
  // A width alone (the recent documents' card) fits the width.
  assert.deepEqual(thumbnailScale([1224, 792], { width: 200 }).pixels, [200, 129]);
});
