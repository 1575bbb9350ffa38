import { test } from "node:test";
import assert from "node:assert/strict";
import { CHUNK, probe, readRange } from "../src/range.js";

// A document server that answers ranges as the programs' document schemes do, or ignores them.
function server(bytes, { ranges = true, status = 200, text = "" } = {}) {
  const asked = [];
  const fetch = async (url, init) => {
    const range = init.headers.Range;
    asked.push(range);
    if (status !== 200) return new Response(text, { status });
    const [, a, b] = /bytes=(\d+)-(\d+)/.exec(range).map(Number);
    if (!ranges) return new Response(bytes, { status: 200 });
    const last = Math.min(b, bytes.length - 1);
    return new Response(bytes.subarray(a, last + 1), {
      status: 206, headers: { "Content-Range": `bytes ${a}-${last}/${bytes.length}` },
    });
  };
  return { fetch, asked };
}

const bytes = Uint8Array.from({ length: 3 * CHUNK + 10 }, (_, i) => i % 251);

test("a large document is read in ranges: the first tells its length", async () => {
  const { fetch, asked } = server(bytes);
  const source = await probe(fetch, "allelin-doc://doc/1");
  assert.deepEqual([source.length, source.initial.length, source.whole], [bytes.length, CHUNK, false]);
  assert.deepEqual(await readRange(fetch, "allelin-doc://doc/1", 3 * CHUNK, bytes.length), bytes.subarray(3 * CHUNK));
  assert.deepEqual(asked, [`bytes=0-${CHUNK - 1}`, `bytes=${3 * CHUNK}-${bytes.length - 1}`]);
});

test("a small document, or a server that ignores ranges, is read whole at once", async () => {
  for (const [doc, ranges] of [[bytes.subarray(0, 100), true], [bytes, false]]) {
    const source = await probe(server(doc, { ranges }).fetch, "x");
    assert.deepEqual([source.length, source.whole], [doc.length, true]);
    assert.deepEqual(source.initial, doc);
  }
  assert.deepEqual(await readRange(server(bytes, { ranges: false }).fetch, "x", 10, 20), bytes.subarray(10, 20));
});

test("a refused read fails with the server's reason, or its status", async () => {
  await assert.rejects(probe(server(bytes, { status: 500, text: "disk gone" }).fetch, "x"), /disk gone/);
  await assert.rejects(probe(server(bytes, { status: 404 }).fetch, "x"), /HTTP 404/);
});
