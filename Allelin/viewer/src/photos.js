// Photos on markups (window.allelin.photos, SitePhotos.cs, PhotoList): pictures prepared in the
// page (made no longer than the size the program asks on their long side and written again as
// JPEG, which leaves a camera's location and details behind), listed on their markup as
// `photos: [{ ref, name, caption }]` (the Markups list counts them), their bytes kept by ref
// beside the model. Save keeps each as a file embedded in the PDF (allelin-photo-<ref>.jpg),
// which opening reads back; a photo whose bytes this copy lacks (a markup that came by sync)
// lists as missing. Pictures dropped on a markup are held under a token ("photosDropped") until
// the program takes them at a size or lets them go.

import { newId } from "./marks.js";
import { bounds } from "./geometry.js";
import { base64, unbase64 } from "./report.js";

// pdf-lib's low-level classes: the page's vendored copy; the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFArray, PDFDict, PDFHexString, PDFName, PDFString } = lib;

/** The photos' bytes by ref: { bytes (JPEG), width, height }. */
export const store = new Map();

const PREFIX = "allelin-photo-";
const fileOf = (ref) => PREFIX + ref + ".jpg";
const refOf = (file) => (file.startsWith(PREFIX) && file.endsWith(".jpg") ? file.slice(PREFIX.length, -4) : null);

/** The size a picture is kept at: no longer than `maxSide` on its long side (0: as it is). */
export function sizeFor(width, height, maxSide) {
  const long = Math.max(width, height);
  if (!(maxSide > 0) || long <= maxSide) return [width, height];
  const f = maxSide / long;
  return [Math.max(1, Math.round(width * f)), Math.max(1, Math.round(height * f))];
}

/** A markup's photos as photos.list answers them: index, ref, caption, missing. */
export const listOf = (m) => (Array.isArray(m && m.photos) ? m.photos : [])
  .map((p, index) => ({ index, ref: p.ref, caption: p.caption || "", missing: !store.has(p.ref) }));

/** A markup's photos with one moved from `from` to `to`; null when either is out of range. */
export function moved(photos, from, to) {
  if (!(from >= 0 && from < photos.length && to >= 0 && to < photos.length)) return null;
  const list = [...photos];
  list.splice(to, 0, ...list.splice(from, 1));
  return list;
}

/** A photo's file name, ending .jpg as its bytes are (the name it came with, else "Photo n"). */
export const fileName = (photo, index) => (String((photo && photo.name) || "").replace(/\.[^./]*$/, "") || `Photo ${index + 1}`) + ".jpg";

/** The photos of a pdf.js document, by ref, from its embedded files. */
export async function readPhotos(doc) {
  const files = (await doc.getAttachments()) || {};
  const out = new Map();
  for (const [key, file] of Object.entries(files)) {
    const ref = refOf(key);
    // A copy of its own: pdf.js hands a view of the file's bytes, and pdf-lib reads a JPEG from
    // the start of the buffer under the view it is given.
    if (ref && file && file.content) out.set(ref, new Uint8Array(file.content));
  }
  return out;
}

/** Into a document pdf-lib loaded: the photos the model's markups show, as embedded files; those
 *  a Save wrote that no markup shows any more go, those already in the file stay as they are. */
export function writePhotos(pdf, model) {
  const wanted = new Set(model.markups.flatMap((m) => (Array.isArray(m.photos) ? m.photos.map((p) => p.ref) : [])).filter((ref) => store.has(ref)));
  const { context, catalog } = pdf;
  const names = catalog.lookupMaybe(PDFName.of("Names"), PDFDict);
  const tree = names && names.lookupMaybe(PDFName.of("EmbeddedFiles"), PDFDict);
  const present = new Set();
  const walk = (node) => {
    const list = node.lookupMaybe(PDFName.of("Names"), PDFArray);
    for (let i = list ? list.size() - 2 : -1; i >= 0; i -= 2) {
      const ref = refOf(list.lookup(i).decodeText());
      if (ref === null) continue;
      if (wanted.has(ref) && !present.has(ref)) { present.add(ref); continue; }
      const spec = list.get(i + 1), file = context.lookup(spec, PDFDict);
      const stream = file.lookup(PDFName.of("EF"), PDFDict).get(PDFName.of("F"));
      context.delete(stream);
      context.delete(spec);
      list.remove(i + 1);
      list.remove(i);
    }
    const kids = node.lookupMaybe(PDFName.of("Kids"), PDFArray);
    for (let i = 0; kids && i < kids.size(); i++) walk(kids.lookup(i, PDFDict));
  };
  if (tree) walk(tree);
  const added = [...wanted].filter((ref) => !present.has(ref)).sort();
  if (!added.length) return;
  if (!catalog.has(PDFName.of("Names"))) catalog.set(PDFName.of("Names"), context.obj({}));
  const root = catalog.lookup(PDFName.of("Names"), PDFDict);
  if (!root.has(PDFName.of("EmbeddedFiles"))) root.set(PDFName.of("EmbeddedFiles"), context.obj({ Names: [] }));
  const files = root.lookup(PDFName.of("EmbeddedFiles"), PDFDict);
  const entries = added.flatMap((ref) => {
    const stream = context.register(context.stream(store.get(ref).bytes, { Type: "EmbeddedFile", Subtype: "image/jpeg" }));
    const spec = context.register(context.obj({
      Type: "Filespec", F: PDFString.of(fileOf(ref)), UF: PDFHexString.fromText(fileOf(ref)), EF: { F: stream },
      Desc: PDFHexString.fromText("A photo on a markup"),
    }));
    return [PDFHexString.fromText(fileOf(ref)), spec];
  });
  // Readers look only in the kids of a tree that has them; else the root's names, kept in order.
  if (files.has(PDFName.of("Kids"))) {
    files.lookup(PDFName.of("Kids"), PDFArray).push(context.register(context.obj({ Names: entries, Limits: [entries[0], entries[entries.length - 2]] })));
    return;
  }
  if (!files.has(PDFName.of("Names"))) files.set(PDFName.of("Names"), context.obj([]));
  const list = files.lookup(PDFName.of("Names"), PDFArray);
  for (let k = 0; k < entries.length; k += 2) {
    const key = entries[k].decodeText();
    let at = 0;
    while (at < list.size() && list.lookup(at).decodeText() < key) at += 2;
    list.insert(at, entries[k + 1]);
    list.insert(at, entries[k]);
  }
}

/** What draw(g) (which may await) draws on a white canvas of width × height, as JPEG bytes;
 *  null when the canvas couldn't be written. */
export async function jpeg(width, height, draw, quality) {
  const canvas = document.createElement("canvas");
  canvas.width = width;
  canvas.height = height;
  const g = canvas.getContext("2d");
  // See-through parts on white, as JPEG has none.
  g.fillStyle = "#fff";
  g.fillRect(0, 0, width, height);
  await draw(g);
  const blob = await new Promise((resolve) => canvas.toBlob(resolve, "image/jpeg", quality));
  return blob ? new Uint8Array(await blob.arrayBuffer()) : null;
}

/** A picture's bytes decoded, drawn at a size and written as JPEG: { bytes, width, height }. */
async function encode(bytes, maxSide, quality) {
  const picture = await createImageBitmap(new Blob([bytes]));
  const [width, height] = sizeFor(picture.width, picture.height, maxSide);
  const out = await jpeg(width, height, (g) => g.drawImage(picture, 0, 0, width, height), quality);
  picture.close();
  if (!out) throw new Error("the picture couldn't be written");
  return { bytes: out, width, height };
}

/** Prepares pictures ([{ name, bytes }]) as photos the store holds: { photos: [{ ref, name }],
 *  failed: [name] }. */
export async function prepare(items, options = {}) {
  const maxSide = Number(options.maxSide) || 0, quality = Number(options.quality) || 0.85;
  const photos = [], failed = [];
  for (const item of items) {
    try {
      const made = await encode(item.bytes, maxSide, quality);
      const ref = newId();
      store.set(ref, made);
      photos.push({ ref, name: String(item.name || "") });
    } catch {
      failed.push(String(item.name || "a picture"));
    }
  }
  return { photos, failed };
}

/** Why some pictures weren't added, as the program shows it ("" when all were). */
const reasonFor = (failed) => (failed.length ? `${failed.join(", ")} couldn't be read as ${failed.length === 1 ? "a picture" : "pictures"}` : "");

export function api(ctx) {
  const { model, post, state } = ctx;
  const held = new Map();    // token → { id, files }
  const thumbs = new Map();  // ref + px → data URL

  ctx.events.on("open", async (doc) => {
    store.clear();
    thumbs.clear();
    held.clear();
    try {
      for (const [ref, bytes] of await readPhotos(doc)) store.set(ref, { bytes });
    } catch (error) {
      post({ type: "log", text: "photos: " + ((error && error.message) || error) });
    }
  });

  // The Photos section shows for one selected markup: each can take photos.
  ctx.addSummary(() => (model.selection.length === 1 ? { takesPhotos: true } : {}));

  const items = (list) => (Array.isArray(list) ? list : []).map((i) => ({ name: i.name, bytes: unbase64(i.data) }));

  /** Adds prepared photos to a markup (one step): { ok, added, reason }. */
  async function attach(id, pictures, options) {
    const m = model.get(id);
    if (!m) return { ok: false, added: 0, reason: "that markup is gone" };
    if (m.locked) return { ok: false, added: 0, reason: "the markup is locked" };
    const { photos, failed } = await prepare(pictures, options);
    if (photos.length) model.update(id, (x) => { x.photos = [...(Array.isArray(x.photos) ? x.photos : []), ...photos.map((p) => ({ ...p, caption: "" }))]; });
    return { ok: photos.length > 0, added: photos.length, reason: reasonFor(failed) };
  }

  /** Changes one markup's photos through fn(list) → the new list (null: no such photo). */
  function edit(id, fn) {
    const m = model.get(id);
    if (!m || m.locked) throw new Error("The photos can't be changed.");
    const next = fn(Array.isArray(m.photos) ? m.photos : []);
    if (!next) throw new Error("There is no such photo.");
    model.update(id, (x) => { x.photos = next; });
    return true;
  }

  // Pictures dropped on a markup (the one under the pointer, else the one selected) are held for
  // the program, which asks at what size to keep them.
  const pictures = (e) => [...((e.dataTransfer && e.dataTransfer.files) || [])].filter((f) => /^image\//.test(f.type));
  const target = (e) => {
    if (!state.viewport) return null;
    const [x, y] = ctx.toPdf(e);
    const under = model.onPage(state.pageIndex).filter((m) => ctx.visible(m) && !m.locked).reverse()
      .find((m) => { const b = bounds(m); return b && x >= b[0] && x <= b[2] && y >= b[1] && y <= b[3]; });
    const selected = model.selected();
    return under || (selected.length === 1 && !selected[0].locked ? selected[0] : null);
  };
  ctx.view.addEventListener("dragover", (e) => {
    if (pictures(e).length || [...((e.dataTransfer && e.dataTransfer.items) || [])].some((i) => i.kind === "file" && /^image\//.test(i.type))) e.preventDefault();
  });
  ctx.view.addEventListener("drop", (e) => {
    const files = pictures(e), m = files.length && target(e);
    if (!files.length) return;
    e.preventDefault();
    if (!m) return;
    const token = newId();
    held.set(token, { id: m.id, files });
    post({ type: "photosDropped", token });
  });

  return {
    photos: {
      /** Prepares pictures ([{ name, data }]) for a site item to be made: its photos as JSON. */
      async prepare(list, options) {
        const { photos, failed } = await prepare(items(list), options || {});
        if (!photos.length && failed.length) return JSON.stringify({ error: reasonFor(failed) });
        return JSON.stringify(photos.map((p) => ({ ...p, caption: "" })));
      },
      /** Adds pictures to a markup: { ok, added, reason } as JSON. */
      add: async (id, list, options) => JSON.stringify(await attach(id, items(list), options || {})),
      list: (id) => JSON.stringify(listOf(model.get(id))),
      /** A photo's picture no longer than `px` on its long side, as a data URL; null when missing. */
      async thumb(ref, px) {
        const kept = store.get(ref), size = Number(px) || 160;
        if (!kept) return null;
        if (!thumbs.has(ref + "@" + size)) {
          const small = await encode(kept.bytes, size, 0.8);
          thumbs.set(ref + "@" + size, "data:image/jpeg;base64," + base64(small.bytes));
        }
        return thumbs.get(ref + "@" + size);
      },
      /** The whole photo as a data URL; null when this copy lacks it. */
      full: (ref) => (store.has(ref) ? "data:image/jpeg;base64," + base64(store.get(ref).bytes) : null),
      fileName(id, index) {
        const m = model.get(id), photos = (m && Array.isArray(m.photos) && m.photos) || [];
        return fileName(photos[index], Number(index));
      },
      remove: (id, index) => edit(id, (list) => (index >= 0 && index < list.length ? list.filter((_, i) => i !== Number(index)) : null)),
      move: (id, from, to) => edit(id, (list) => moved(list, Number(from), Number(to))),
      setCaption: (id, index, text) => edit(id, (list) => (index >= 0 && index < list.length
        ? list.map((p, i) => (i === Number(index) ? { ...p, caption: String(text ?? "").trim() } : p)) : null)),
      /** Adds the pictures dropped under `token` at the size asked: { ok, added, reason } as JSON. */
      async takeDropped(token, options) {
        const drop = held.get(token);
        held.delete(token);
        if (!drop) return JSON.stringify({ ok: false, added: 0, reason: "the dropped pictures are gone" });
        const list = await Promise.all(drop.files.map(async (f) => ({ name: f.name, bytes: new Uint8Array(await f.arrayBuffer()) })));
        return JSON.stringify(await attach(drop.id, list, options || {}));
      },
      cancelDropped: (token) => held.delete(token),
    },
  };
}
