// Saves that append: a document's changes written after its bytes as an incremental update (the
// objects pdf-lib added or changed, a cross-reference section of the same kind as the file's last
// one, and a trailer pointing back to it), so the bytes before, and the signatures over them, stay
// as they were. Objects taken out are left unreferenced in the earlier bytes.

const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFRawStream } = lib;

const ascii = (text) => new TextEncoder().encode(text);
const latin = (bytes) => Array.from(bytes, (b) => String.fromCharCode(b)).join("");

/** The file's last cross-reference section: where it starts, whether it is a stream, and how many
 *  object numbers (/Size) it counts. */
function lastSection(bytes) {
  const tail = latin(bytes.subarray(Math.max(0, bytes.length - 1024)));
  const at = tail.lastIndexOf("startxref");
  if (at < 0) throw new Error("The PDF has no cross-reference section to append to.");
  const offset = Number(/startxref\s+(\d+)/.exec(tail.slice(at))[1]);
  // The section runs to the end of the file (a table and its trailer, or a stream's dictionary).
  const section = latin(bytes.subarray(offset, Math.min(bytes.length, offset + 4096)));
  const stream = !section.startsWith("xref");
  const rest = stream ? section : latin(bytes.subarray(offset));
  const size = /\/Size\s+(\d+)/.exec(stream ? rest : rest.slice(rest.lastIndexOf("trailer")));
  return { offset, stream, size: size ? Number(size[1]) : 0 };
}

const look = (object) => (object instanceof PDFRawStream
  ? { object, text: object.dict.toString(), contents: object.contents }
  : { object, text: object.toString() });

/**
 * Notes what a document pdf-lib just loaded from `original` holds (new objects are numbered after
 * every number the file counts), and answers the writer of the update: `original` with the
 * objects added or changed since appended, or `original` itself when nothing changed.
 */
export function appender(pdf, original) {
  const section = lastSection(original);
  const { context } = pdf;
  context.largestObjectNumber = Math.max(context.largestObjectNumber, section.size - 1);
  const before = new Map(context.enumerateIndirectObjects().map(([ref, object]) => [ref.tag, look(object)]));
  return async () => {
    await pdf.flush();
    const changed = context.enumerateIndirectObjects().filter(([ref, object]) => {
      const was = before.get(ref.tag), now = look(object);
      return !was || was.object !== object || was.text !== now.text || was.contents !== now.contents;
    });
    return changed.length ? append(context, original, section, changed) : original;
  };
}

/** The update's bytes after `original`: the objects, the cross-reference section, the trailer. */
function append(context, original, section, objects) {
  const parts = [original], offsets = [];
  let at = original.length;
  const add = (bytes) => { parts.push(bytes); at += bytes.length; };
  const last = original[original.length - 1];
  if (last !== 0x0a && last !== 0x0d) add(ascii("\n"));
  for (const [ref, object] of objects) {
    offsets.push([ref.objectNumber, ref.generationNumber, at]);
    add(ascii(`${ref.objectNumber} ${ref.generationNumber} obj\n`));
    const body = new Uint8Array(object.sizeInBytes());
    object.copyBytesInto(body, 0);
    add(body);
    add(ascii("\nendobj\n"));
  }
  const size = Math.max(section.size, context.largestObjectNumber + 1);
  const { Root, Info, ID } = context.trailerInfo;
  const trailer = { Root, Info, ID, Prev: section.offset };
  const xref = at;
  if (section.stream) {
    // The stream counts itself: one more object number.
    offsets.push([size, 0, xref]);
    const rows = offsets.sort((a, b) => a[0] - b[0]);
    const data = new Uint8Array(rows.length * 7);
    rows.forEach(([, gen, offset], i) => {
      data.set([1, offset >>> 24, (offset >>> 16) & 255, (offset >>> 8) & 255, offset & 255, gen >> 8, gen & 255], i * 7);
    });
    const dict = context.obj({ Type: "XRef", Size: size + 1, Index: runs(rows).flat(), W: [1, 4, 2], Length: data.length, ...trailer });
    add(ascii(`${size} 0 obj\n${dict.toString()}\nstream\n`));
    add(data);
    add(ascii("\nendstream\nendobj\n"));
  } else {
    const rows = offsets.sort((a, b) => a[0] - b[0]);
    let table = "xref\n";
    for (const [first, count] of runs(rows)) {
      table += `${first} ${count}\n`;
      for (const [, gen, offset] of rows.filter(([n]) => n >= first && n < first + count))
        table += `${String(offset).padStart(10, "0")} ${String(gen).padStart(5, "0")} n \n`;
    }
    add(ascii(table + "trailer\n" + context.obj({ Size: size, ...trailer }).toString() + "\n"));
  }
  add(ascii(`startxref\n${xref}\n%%EOF\n`));
  const out = new Uint8Array(at);
  let offset = 0;
  for (const part of parts) { out.set(part, offset); offset += part.length; }
  return out;
}

/** [first, count] of each run of consecutive object numbers in sorted rows. */
function runs(rows) {
  const out = [];
  for (const [n] of rows) {
    const run = out[out.length - 1];
    if (run && run[0] + run[1] === n) run[1] += 1;
    else out.push([n, 1]);
  }
  return out;
}
