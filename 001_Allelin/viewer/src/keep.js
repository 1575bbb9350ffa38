// The sheets' spaces and links, kept on the model's sheets (model.pages[i].spaces, .links), so
// that they go where their sheet goes when the sheets change; their changes as steps of the
// model's history; and in the PDF: Save writes each link as a Link annotation (so other readers
// follow it) and keeps the spaces and links whole in an embedded JSON file, which opening the
// file reads back. A link the PDF brought (another program's) is read from its sheet when the
// sheet is first shown; removing it takes its annotation out at the next Save (model.pages[i].gone).
//
// The model's history holds markups and layers only: a change of the spaces or links here is
// still one step of it, the step carrying the sheets' spaces and links before and after
// (step.sheets), which undo and redo put back. A markup's space name filled in after it was
// drawn or moved joins the step that drew or moved it (amend).

// pdf-lib's low-level classes: the page's vendored copy; the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFArray, PDFDict, PDFHexString, PDFName, PDFRawStream, PDFString } = lib;

/** The embedded file that keeps the spaces and links. */
export const FILE = "allelin-spaces.json";

const clone = (value) => JSON.parse(JSON.stringify(value));
const name = (key) => PDFName.of(key);
const text = (value) => PDFHexString.fromText(String(value));

/** What the sheets hold of spaces and links, to be put back by undo and redo. */
const sheetsOf = (model) => model.pages.map((p) => clone({ spaces: p.spaces || [], links: p.links || [], gone: p.gone || [] }));

function putSheets(model, sheets) {
  model.pages.forEach((p, i) => Object.assign(p, clone(sheets[i] || { spaces: [], links: [], gone: [] })));
}

/**
 * One undoable change of the spaces or links: `fn` changes model.pages[i].spaces / .links (and
 * .gone) and may write markups through the model (their space names). Answers fn's answer.
 */
export function change(model, reason, fn) {
  const before = sheetsOf(model), steps = model.done.length;
  let answer;
  model.change(reason, () => { answer = fn(); });
  const after = sheetsOf(model);
  const made = model.done.length > steps;
  if (!made && JSON.stringify(before) === JSON.stringify(after)) return answer;
  let step = made ? model.done[model.done.length - 1] : null;
  if (!step) {
    const order = model.markups.map((m) => m.id);
    step = { reason, before: new Map(), after: new Map(), order, afterOrder: order, layers: clone(model.layers), afterLayers: clone(model.layers) };
    model.done.push(step);
    model.undone = [];
    step.sheets = { before, after };
    model.changed(reason, []);
  } else step.sheets = { before, after };
  return answer;
}

/** Puts back the sheets' spaces and links an undo or redo of one of these steps names; true when
 *  it did. */
export function undone(model, event) {
  const step = event.reason === "undo" ? model.undone[model.undone.length - 1]
    : event.reason === "redo" ? model.done[model.done.length - 1] : null;
  if (!step || !step.sheets) return false;
  putSheets(model, event.reason === "undo" ? step.sheets.before : step.sheets.after);
  return true;
}

/** Sets fields of markups the step just made touched, as part of that step (undo takes them off
 *  with it): writes [[id, fields]]. */
export function amend(model, writes) {
  const step = model.done[model.done.length - 1];
  for (const [id, fields] of writes) {
    Object.assign(model.get(id), fields);
    const after = step && step.after.get(id);
    if (after) Object.assign(after, fields);
  }
  model.changed("space", writes.map(([id]) => id));
}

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
  const before = takeFile(pdf, FILE);
  const links = model.pages.flatMap((p) => (p.links || []).filter((l) => !l.other));
  const spaces = model.pages.flatMap((p) => p.spaces || []);
  const gone = model.pages.flatMap((p) => p.gone || []);
  dropAnnots(pdf, new Set([...Object.values(before ? before.annots : {}), ...gone]), new Set(links.map((l) => l.id)));
  if (!links.length && !spaces.length) return;
  const pages = pdf.getPages();
  const annots = {};
  for (const link of links) {
    if (!pages[link.page]) continue;
    const ref = pdf.context.register(linkAnnot(pdf, link, pages));
    pages[link.page].node.addAnnot(ref);
    annots[link.id] = ref.objectNumber + "R";
  }
  putFile(pdf, FILE, { spaces, links, annots }, "The spaces and links, kept so that Allelin PDF opens them again");
}

// ---- the embedded file ----------------------------------------------------------------------

/** Takes a file out of the document's embedded files; answers its JSON, null if none. */
function takeFile(pdf, file) {
  const names = pdf.catalog.lookupMaybe(name("Names"), PDFDict);
  const tree = names && names.lookupMaybe(name("EmbeddedFiles"), PDFDict);
  return tree ? take(pdf.context, tree, file) : null;
}

// One node of the name tree: its own names, then its kids (a kid left empty goes too).
function take(context, node, file) {
  const names = node.lookupMaybe(name("Names"), PDFArray);
  for (let i = 0; names && i < names.size(); i += 2) {
    if (names.lookup(i).decodeText() !== file) continue;
    const spec = names.get(i + 1);
    const stream = context.lookup(spec, PDFDict).lookup(name("EF"), PDFDict).get(name("F"));
    const bytes = lib.decodePDFRawStream(context.lookup(stream, PDFRawStream)).decode();
    names.remove(i + 1);
    names.remove(i);
    context.delete(spec);
    context.delete(stream);
    return JSON.parse(new TextDecoder().decode(bytes));
  }
  const kids = node.lookupMaybe(name("Kids"), PDFArray);
  for (let i = 0; kids && i < kids.size(); i++) {
    const kid = kids.lookup(i, PDFDict);
    const found = take(context, kid, file);
    if (!found) continue;
    if (!kid.has(name("Kids")) && kid.lookup(name("Names"), PDFArray).size() === 0) {
      context.delete(kids.get(i));
      kids.remove(i);
    }
    return found;
  }
  return null;
}

/** Embeds a JSON file in the root of the embedded files' name tree (a kid of its own when the
 *  root has kids, as readers then look only there). */
function putFile(pdf, file, data, description) {
  const { context, catalog } = pdf;
  const stream = context.register(context.flateStream(new TextEncoder().encode(JSON.stringify(data)),
    { Type: "EmbeddedFile", Subtype: "application/json" }));
  const spec = context.register(context.obj({ Type: "Filespec", F: PDFString.of(file), UF: text(file), EF: { F: stream }, Desc: text(description) }));
  if (!catalog.has(name("Names"))) catalog.set(name("Names"), context.obj({}));
  const names = catalog.lookup(name("Names"), PDFDict);
  if (!names.has(name("EmbeddedFiles"))) names.set(name("EmbeddedFiles"), context.obj({ Names: [] }));
  const tree = names.lookup(name("EmbeddedFiles"), PDFDict);
  const key = text(file);
  if (tree.has(name("Kids"))) {
    tree.lookup(name("Kids"), PDFArray).push(context.register(context.obj({ Names: [key, spec], Limits: [key, key] })));
    return;
  }
  if (!tree.has(name("Names"))) tree.set(name("Names"), context.obj([]));
  const list = tree.lookup(name("Names"), PDFArray);
  let at = 0;
  while (at < list.size() && list.lookup(at).decodeText() < file) at += 2;
  list.insert(at, spec);
  list.insert(at, key);
}
