import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument, PDFName } from "pdf-lib";
import { appender } from "../src/update.js";
import { RESERVED, fillContents, placeRange, prepare, shown, signaturesOf } from "../src/signatures.js";
import { inkBounds, resolveStatement, sealLayout, sealSheets } from "../src/seals.js";
import * as saving from "../src/save.js";
import { Model } from "../src/marks.js";

const text = (bytes) => Buffer.from(bytes).toString("latin1");

/** A one-sheet drawing as pdf-lib writes it (a cross-reference stream), or with a classic table. */
async function drawing(classic = false) {
  const pdf = await PDFDocument.create();
  pdf.addPage([1224, 792]).drawLine({ start: { x: 0, y: 0 }, end: { x: 1224, y: 792 } });
  return pdf.save({ useObjectStreams: !classic });
}

/** The signature's revision over `base`: prepared, written as an update, its byte range set. */
async function signable(base, options, extra = {}) {
  const pdf = await PDFDocument.load(base);
  const write = appender(pdf, base);
  await prepare(pdf, options, { at: new Date(Date.UTC(2026, 11, 13, 16, 7, 39)), ...extra });
  const bytes = await write();
  return { bytes, ...placeRange(bytes, base.length) };
}

test("a signature goes in as an update after the bytes before, its byte range leaving out exactly its contents", async () => {
  for (const classic of [false, true]) {
    const base = await drawing(classic);
    const { bytes, hole, signed } = await signable(base, { name: "Ada Architect", reason: "Approved", lock: true }, { box: true, first: true });
    assert.deepEqual(bytes.subarray(0, base.length), base);
    assert.match(text(bytes.subarray(base.length)), classic ? /\nxref\n/ : /\/Type \/XRef/);
    assert.equal(text(bytes.subarray(hole[0], hole[1])), "<" + "0".repeat(RESERVED * 2) + ">");
    assert.deepEqual(signed, new Uint8Array([...bytes.subarray(0, hole[0]), ...bytes.subarray(hole[1])]));
    fillContents(bytes, hole, new Uint8Array([0x30, 0x82, 0xab]));
    assert.throws(() => fillContents(bytes, hole, new Uint8Array(RESERVED + 1)), /larger than the space/);

    const { signatures, docMDP } = signaturesOf(await PDFDocument.load(bytes));
    assert.deepEqual(signatures.map(({ contents, ...s }) => [s, contents.slice(0, 6)]), [[{
      field: "Signature1", name: "Ada Architect", reason: "Approved", location: "",
      signedAt: "2026-12-13 16:07:39 +00:00", byteRange: [0, hole[0], hole[1], bytes.length - hole[1]],
    }, "3082ab"]]);
    assert.equal(docMDP, 1);
  }
});

test("a later locked signature locks its own field; the certification stays; nothing changed appends nothing", async () => {
  const base = await drawing();
  const first = await signable(base, { name: "Ada", appearance: "invisible" }, { first: true });
  const second = await signable(first.bytes, { name: "Bob", lock: true }, { first: false });
  const pdf = await PDFDocument.load(second.bytes);
  const found = signaturesOf(pdf);
  assert.deepEqual(found.signatures.map((s) => [s.field, s.name]), [["Signature1", "Ada"], ["Signature2", "Bob"]]);
  assert.equal(found.docMDP, null);
  assert.match(text(second.bytes.subarray(first.bytes.length)), /\/TransformMethod \/FieldMDP[\s\S]*\/Ff 1/);
  assert.equal(await appender(pdf, second.bytes)(), second.bytes);
});

test("a Save that would break a signature is held back with the plan until the program says anyway", async () => {
  const puts = [], posted = [];
  const io = { PDFDocument, fetch: async (url, init) => { puts.push(init.body); return new Response(""); }, url: "allelin-doc://d/1", original: drawing, model: new Model() };
  saving.signed.plan = () => ({ reasons: ["Ada's signature"], certified: 0, certifiedMessage: "" });
  try {
    assert.equal(await saving.save(io, (m) => posted.push(m)), false);
    assert.deepEqual([posted[0].type, posted[0].signed.reasons, puts.length], ["saveFailed", ["Ada's signature"], 0]);
    assert.equal(await saving.save(io, (m) => posted.push(m), { signed: "anyway" }), true);
    assert.equal(puts.length, 1);
  } finally {
    saving.signed.plan = () => ({});
  }
});

test("a statement's placeholders are filled from the licensee's lines, the sheet and the date; others stay", () => {
  const fields = { licensee: "Ada Architect", license: "12345", state: "WA", firm: "", file: "plan.pdf" };
  assert.equal(resolveStatement("{name}, No. {license} ({state}) {firm}· {file} {sheet} {date} {seal}", fields, { date: "13 December 2026", sheet: "A-101" }),
    "Ada Architect, No. 12345 (WA) · plan.pdf A-101 13 December 2026 {seal}");
});

test("a seal goes on all sheets, the numbers listed or the disciplines listed, covers left out when asked", () => {
  const pages = ["G-001", "A-101", "A-102", "AD-101", "S-201", ""].map((label, index) => ({ index, label }));
  pages[4].title = "Structural cover sheet";
  assert.deepEqual(sealSheets(pages, { mode: "all" }), [0, 1, 2, 3, 4, 5]);
  assert.deepEqual(sealSheets(pages, { mode: "all", skipCovers: true }), [1, 2, 3, 5]);
  assert.deepEqual(sealSheets(pages, { mode: "list", names: ["a-102", "6"] }), [2, 5]);
  assert.deepEqual(sealSheets(pages, { mode: "discipline", names: ["A", "S"], skipCovers: true }), [1, 2]);
});

test("a seal's parts stack in from the corner named, and a turned sheet's corner is where it shows", () => {
  const spec = { corner: "br", dx: 36, dy: 36, width: 100, seal: { picture: "s", aspect: 1 }, signature: { picture: "g", aspect: 4 } };
  assert.deepEqual(sealLayout(spec, [1224, 792], 20), [
    { part: "seal", box: [1088, 89, 1188, 189] }, { part: "signature", box: [1088, 60, 1188, 85] },
    { part: "statement", box: [1088, 36, 1188, 56] }]);
  assert.deepEqual(sealLayout({ ...spec, corner: "tl", signature: null }, [1224, 792], 0), [{ part: "seal", box: [36, 656, 136, 756] }]);
  const sheet = shown([0, 0, 1224, 792], 90);
  assert.deepEqual([sheet.turn, sheet.width, sheet.height, sheet.point([792, 0]), sheet.point([0, 1224])], [90, 792, 1224, [1224, 792], [0, 0]]);
  assert.deepEqual(shown([0, 0, 612, 792], -90).point([0, 0]), [0, 792]);
});

test("a picture is cut to its pixels that aren't clear", () => {
  const data = new Uint8ClampedArray(4 * 5 * 4);
  data[(1 * 5 + 2) * 4 + 3] = 255;
  data[(3 * 5 + 3) * 4 + 3] = 10;
  assert.deepEqual(inkBounds({ data, width: 5, height: 4 }), [2, 1, 4, 4]);
  assert.equal(inkBounds({ data: new Uint8ClampedArray(16), width: 2, height: 2 }), null);
});
