import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument } from "pdf-lib";
import { Model } from "../src/marks.js";
import { autosave, save } from "../src/save.js";

async function drawing(pages) {
  const pdf = await PDFDocument.create();
  for (let i = 0; i < pages; i++) pdf.addPage([1224, 792]).drawLine({ start: { x: 0, y: 0 }, end: { x: 1224, y: 792 } });
  return pdf.save();
}

// The document scheme's PUT: records what reached it and answers as told.
function scheme(status = 200, text = "") {
  const puts = [];
  const fetch = async (url, init) => {
    puts.push({ url, method: init.method, type: init.headers["Content-Type"], body: init.body });
    return new Response(status === 200 ? "" : text, { status });
  };
  return { fetch, puts };
}

function io(fetch, original, model = new Model()) {
  return { PDFDocument, fetch, url: "allelin-doc://doc/1", original: async () => original, model };
}

test("Save PUTs a PDF written by pdf-lib that opens again, and says saved", async () => {
  const { fetch, puts } = scheme();
  const model = new Model();
  model.reset(2, null);
  model.dirty = true;
  const posted = [];
  assert.equal(await save(io(fetch, await drawing(2), model), (m) => posted.push(m)), true);
  assert.deepEqual(puts.map((p) => [p.url, p.method, p.type]), [["allelin-doc://doc/1", "PUT", "application/pdf"]]);
  assert.equal((await PDFDocument.load(puts[0].body)).getPageCount(), 2);
  assert.deepEqual(posted, [{ type: "saved", dirty: false, compacted: false, written: true }]);
  assert.equal(model.dirty, false);
});

test("a refused Save says saveFailed with the program's reason, and the document stays unsaved", async () => {
  const model = new Model();
  model.dirty = true;
  const posted = [];
  assert.equal(await save(io(scheme(500, "The disk is full.").fetch, await drawing(1), model), (m) => posted.push(m)), false);
  assert.deepEqual(posted, [{ type: "saveFailed", status: 500, message: "The disk is full." }]);
  assert.equal(model.dirty, true);
});

test("the autosave copy goes to ?autosave and says how big it was", async () => {
  const { fetch, puts } = scheme();
  const posted = [];
  await autosave(io(fetch, await drawing(1)), (m) => posted.push(m));
  assert.equal(puts[0].url, "allelin-doc://doc/1?autosave");
  assert.equal(posted[0].type, "autosaved");
  assert.equal(posted[0].bytes, puts[0].body.length);
});

test("a document pdf-lib can't read is written back as it was while nothing is added", async () => {
  const { fetch, puts } = scheme();
  const original = new TextEncoder().encode("%PDF-1.4 unreadable");
  await save(io(fetch, original), () => {});
  assert.equal(puts[0].body, original);
  const model = new Model();
  model.markups.push({ id: "m1" });
  const posted = [];
  await save(io(fetch, original, model), (m) => posted.push(m));
  assert.equal(posted[0].type, "saveFailed");
});
