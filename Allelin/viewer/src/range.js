// Reading a document in ranges. pdf.js asks for ranges by itself only over http(s), and the Linux
// program serves documents on allelin-doc://, so the page asks for them itself: a first range that
// also tells the length, then whatever pdf.js's range transport wants (the end of the file first,
// for its cross-reference). A server that answers a range with the whole file gets read once.

export const CHUNK = 65536;

async function failure(answer) {
  return new Error((await answer.text()) || `The document couldn't be read (HTTP ${answer.status}).`);
}

/** The first chunk and the document's length; `whole` when that chunk is all of it. */
export async function probe(fetch, url) {
  const answer = await fetch(url, { headers: { Range: `bytes=0-${CHUNK - 1}` } });
  if (!answer.ok) throw await failure(answer);
  const initial = new Uint8Array(await answer.arrayBuffer());
  const total = /\/(\d+)\s*$/.exec(answer.headers.get("Content-Range") || "");
  const length = answer.status === 206 && total ? Number(total[1]) : initial.length;
  return { length, initial, whole: initial.length >= length };
}

/** Bytes begin to end (exclusive) of the document. */
export async function readRange(fetch, url, begin, end) {
  const answer = await fetch(url, { headers: { Range: `bytes=${begin}-${end - 1}` } });
  if (!answer.ok) throw await failure(answer);
  const data = new Uint8Array(await answer.arrayBuffer());
  return answer.status === 206 ? data : data.subarray(begin, end);
}
