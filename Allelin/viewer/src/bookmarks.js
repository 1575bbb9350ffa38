// The document's bookmarks and sheet names as the PDF keeps them: its outline read with pdf.js
// into the items the program's Bookmarks sidebar shows ({ title, page, url, open, children }, with
// the place in the sheet as `dest`: ["XYZ", left, top, zoom] and the like), and written back with
// pdf-lib as /Outlines; the sheets' labels written as /PageLabels. Save writes what changed here
// (writeSheets, beside the markups' annotations).

import { writeLabels } from "./sheetops.js";

// pdf-lib's low-level classes: the page's vendored copy; the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFDict, PDFHexString, PDFName, PDFNull, PDFRef, PDFString } = lib;

const name = (key) => PDFName.of(key);

/** What Save writes into the document beside the markups, by model: the outline as edited since
 *  it was read (null: the document's own stays), and the labels the document's sheets had. */
export const kept = new WeakMap();

/** The outline of a pdf.js document as the sidebar's items, each going to a sheet (by index, with
 *  the place on it) or a web address. */
export async function readOutline(doc) {
  const items = (await doc.getOutline()) || [];
  return Promise.all(items.map((o) => readItem(doc, o)));
}

async function readItem(doc, o) {
  const item = { title: o.title || "", open: o.count > 0, children: await Promise.all((o.items || []).map((c) => readItem(doc, c))) };
  const dest = typeof o.dest === "string" ? await doc.getDestination(o.dest).catch(() => null) : o.dest;
  if (Array.isArray(dest) && dest[0] != null) {
    const page = Number.isInteger(dest[0]) ? dest[0] : await doc.getPageIndex(dest[0]).catch(() => -1);
    if (page >= 0 && page < doc.numPages) {
      item.page = page;
      item.dest = [(dest[1] && dest[1].name) || "Fit", ...dest.slice(2)];
    }
  }
  if (o.url) item.url = o.url;
  if (o.bold) item.bold = true;
  if (o.italic) item.italic = true;
  if (o.color && (o.color[0] || o.color[1] || o.color[2])) item.color = Array.from(o.color);
  return item;
}

/** The bookmarks under an item ("children", or pdf.js's "items"). */
const kids = (item) => item.children || item.items || [];

/** How many rows open under an item: its children, and theirs where they are open. */
const shown = (item) => kids(item).reduce((n, k) => n + 1 + (k.open ? shown(k) : 0), 0);

/** Writes the items as the document's outline, in place of the one it had (none for none). */
export function writeOutline(pdf, items) {
  const { context, catalog } = pdf;
  const old = catalog.get(name("Outlines"));
  if (old) dropItems(context, old, new Set());
  catalog.delete(name("Outlines"));
  if (!items.length) return;
  const root = context.nextRef();
  const { first, last } = writeItems(pdf, items, root);
  context.assign(root, context.obj({ Type: "Outlines", First: first, Last: last, Count: items.reduce((n, i) => n + 1 + (i.open ? shown(i) : 0), 0) }));
  catalog.set(name("Outlines"), root);
}

// One level: each item linked to its parent and neighbours, its children below it.
function writeItems(pdf, items, parent) {
  const { context } = pdf;
  const pages = pdf.getPages();
  const refs = items.map(() => context.nextRef());
  items.forEach((item, i) => {
    const dict = context.obj({ Title: PDFHexString.fromText(String(item.title || "")), Parent: parent });
    if (i > 0) dict.set(name("Prev"), refs[i - 1]);
    if (i < items.length - 1) dict.set(name("Next"), refs[i + 1]);
    const page = Number.isInteger(item.page) ? pages[item.page] : null;
    if (page) {
      const [fit, ...args] = Array.isArray(item.dest) && item.dest.length ? item.dest : ["Fit"];
      dict.set(name("Dest"), context.obj([page.ref, name(String(fit)), ...args.map((a) => (typeof a === "number" ? a : PDFNull))]));
    } else if (item.url) {
      dict.set(name("A"), context.obj({ S: "URI", URI: PDFString.of(String(item.url)) }));
    }
    if (Array.isArray(item.color)) dict.set(name("C"), context.obj(item.color.map((c) => c / 255)));
    if (item.bold || item.italic) dict.set(name("F"), context.obj((item.italic ? 1 : 0) | (item.bold ? 2 : 0)));
    if (kids(item).length) {
      const { first, last } = writeItems(pdf, kids(item), refs[i]);
      dict.set(name("First"), first);
      dict.set(name("Last"), last);
      dict.set(name("Count"), context.obj(item.open ? shown(item) : -shown(item)));
    }
    context.assign(refs[i], dict);
  });
  return { first: refs[0], last: refs[refs.length - 1] };
}

// The old outline's objects go with it.
function dropItems(context, ref, seen) {
  if (!(ref instanceof PDFRef) || seen.has(ref.tag)) return;
  seen.add(ref.tag);
  const dict = context.lookup(ref);
  context.delete(ref);
  if (!(dict instanceof PDFDict)) return;
  dropItems(context, dict.get(name("First")), seen);
  dropItems(context, dict.get(name("Next")), seen);
}

/** Writes what changed in the model's document since it was read: the edited outline, and the
 *  sheets' labels where any was renamed. */
export function writeSheets(pdf, model) {
  const was = kept.get(model);
  if (!was) return;
  if (was.outline) writeOutline(pdf, was.outline);
  const labels = model.pages.map((p) => p.label || "");
  if (labels.length === pdf.getPageCount() && labels.some((l, i) => l !== (was.labels[i] || ""))) writeLabels(pdf, labels);
}
