// The sheets' spaces and links, kept on the model's sheets (model.pages[i].spaces, .links): they
// are changed inside the model's steps (model.change), so undo and redo put them back, and they go
// where their sheet goes when the sheets change. In the PDF: Save writes each link as a Link
// annotation (so other readers follow it) and keeps the spaces and links whole in an embedded JSON
// file, which opening the file reads back. A link the PDF itself brought (another program's) that
// the user removed or made their own is named on its sheet (model.pages[i].gone: its pdf.js id);
// the next Save takes its annotation out.

import { embedJson, takeJson } from "./annots.js";

// pdf-lib's low-level classes: the page's vendored copy; the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFDict, PDFHexString, PDFName, PDFString } = lib;

/** The embedded file that keeps the spaces and links. */
export const FILE = "allelin-spaces.json";

const name = (key) => PDFName.of(key);
const text = (value) => PDFHexString.fromText(String(value));

/** The kept file of a pdf.js document, parsed: { spaces, links, annots }; null when it has none. */
export async function readKept(doc) {
  const files = await doc.getAttachments();
  const file = files && files[FILE];
  return file ? JSON.parse(new TextDecoder().decode(file.content)) : null;
}

/** Lays a kept file's spaces and links on the model's sheets just opened (those past the last
 *  sheet left out). */
export function loadKept(model, kept) {
  for (const s of kept.spaces || []) if (model.pages[s.page]) (model.pages[s.page].spaces ||= []).push(s);
  for (const l of kept.links || []) if (model.pages[l.page]) (model.pages[l.page].links ||= []).push(l);
}

// ---- Save ---------------------------------------------------------------------------------

const BORDERS = { none: 0, thin: 1, thick: 3, dashed: 1 };

/** "#RRGGBB" as PDF's three components. */
const rgb = (hex) => {
  const m = /^#?([0-9a-f]{6})$/i.exec(String(hex || ""));
  const n = m ? parseInt(m[1], 16) : 0x1e64c8;
  return [(n >> 16) & 255, (n >> 8) & 255, n & 255].map((c) => Math.round((c / 255) * 1000) / 1000);
};

/** The PDF destination of a sheet or view target: [page, /Fit] and the like; null past the sheets. */
function destination(pdf, target, pages) {
  const page = pages[target.page];
  if (!page) return null;
  const fit = (kind, ...numbers) => pdf.context.obj([page.ref, name(kind), ...numbers]);
  const view = target.view || {};
  if (target.kind === "view") return fit("XYZ", Number(view.x) || 0, Number(view.y) || 0, Number(view.zoom) || 0);
  if (target.fit === "width") return fit("FitH", page.getHeight());
  if (target.fit === "region" && Array.isArray(target.region)) return fit("FitR", ...target.region.slice(0, 4));
  return fit("Fit");
}

/** A link as a Link annotation: where it goes (a sheet or view of this document, a web address,
 *  a page of another file) and its border as other readers draw it. */
function linkAnnot(pdf, link, pages) {
  const t = link.target || {};
  const width = BORDERS[link.border] ?? 1;
  const dict = {
    Type: "Annot", Subtype: "Link", Rect: link.rect, NM: text(link.id), F: 4, P: pages[link.page].ref,
    Border: [0, 0, width], C: rgb(link.colour), ...(link.border === "dashed" ? { BS: { W: 1, S: "D", D: [3, 2] } } : {}),
  };
  if (t.kind === "url") dict.A = { S: "URI", URI: PDFString.of(String(t.href || "")) };
  else if (t.kind === "file") {
    const file = String(t.file || "");
    dict.A = { S: "GoToR", F: { Type: "Filespec", F: PDFString.of(file), UF: text(file) }, D: [Math.max(0, (Number(t.filePage) || 1) - 1), name("Fit")] };
  }
  const d = t.kind === "url" || t.kind === "file" ? null : destination(pdf, t, pages);
  const annot = pdf.context.obj(dict);
  if (d) annot.set(name("Dest"), d);
  return annot;
}

/** Takes out annotations off the sheets: those whose object is one of `refs` ("12R") or whose
 *  /NM is one of `ids`. */
function dropAnnots(pdf, refs, ids) {
  const { context } = pdf;
  for (const page of pdf.getPages()) {
    const list = page.node.Annots();
    for (let i = list ? list.size() - 1 : -1; i >= 0; i--) {
      const ref = list.get(i), annot = context.lookup(ref);
      const nm = annot instanceof PDFDict && annot.lookup(name("NM"));
      const own = ref.objectNumber !== undefined && refs.has(ref.objectNumber + "R");
      if (!own && !(nm && nm.decodeText && ids.has(nm.decodeText()))) continue;
      context.delete(ref);
      list.remove(i);
    }
  }
}

/** Writes the sheets' spaces and links into a document pdf-lib loaded (Save): what an earlier
 *  Save wrote for them goes, the links the user removed from the PDF's own go, each link becomes
 *  a Link annotation and the kept file is written anew (none when there is nothing to keep). */
export function writeSpaces(pdf, model) {
  const before = takeJson(pdf, FILE);
  const links = model.pages.flatMap((p) => p.links || []);
  const spaces = model.pages.flatMap((p) => p.spaces || []);
  const gone = model.pages.flatMap((p) => p.gone || []);
  dropAnnots(pdf, new Set([...Object.values(before ? before.annots : {}), ...gone]), new Set(links.map((l) => l.id)));
  if (!links.length && !spaces.length) return;
  const pages = pdf.getPages();
  const annots = {};
  for (const link of links) {
    if (!pages[link.page]) continue;
    const ref = pdf.context.register(linkAnnot(pdf, link, pages));
    // Added to the list as it is: pdf-lib's addAnnot would wrap the sheet's content in one more
    // q … Q at each Save.
    const list = pages[link.page].node.Annots();
    if (list) list.push(ref);
    else pages[link.page].node.set(name("Annots"), pdf.context.obj([ref]));
    annots[link.id] = ref.objectNumber + "R";
  }
  embedJson(pdf, FILE, { spaces, links, annots }, "The spaces and links, kept so that Allelin PDF opens them again");
}
