// Flattening: markups drawn into their sheets' content, so that they are part of the drawing and
// no longer markups. Each markup is drawn by its appearance as Save writes it (annots.js), a form
// placed in the sheet's content after the sheet's own, which is wrapped in q … Q so that nothing
// it leaves changes where they land. So that Markups ▸ Unflatten can take it back, a flattening
// marks the two streams it adds to each sheet's content and keeps, with the last, the markups it
// drew (as JSON) and the forms' names; those go with the sheet wherever it moves and are saved
// with it, and unflatten() takes the drawing out again and answers the markups.

import { appearances, dropTree } from "./annots.js";
import { newId } from "./marks.js";

// pdf-lib's low-level classes: the page's vendored copy, the npm package in node's tests.
const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFArray, PDFDict, PDFName, PDFRawStream, PDFStream } = lib;

const name = (key) => PDFName.of(key);
/** The keys of the marked streams' dictionaries: the mark, the markups drawn, the forms' names. */
const MARK = "AllelinFlattened", KEPT = "AllelinMarkups", FORMS = "AllelinForms";

/** The refs of a sheet's content streams, in order. */
function contentRefs(node) {
  const contents = node.get(name("Contents"));
  if (!contents) return [];
  const looked = node.context.lookup(contents);
  return looked instanceof PDFArray ? looked.asArray() : [contents];
}

/** The sheet's XObject resources made its own (resources are often shared by sheets, or
 *  inherited), to change. */
function ownForms(node) {
  const { context } = node;
  const resources = (node.Resources() || context.obj({})).clone(context);
  const forms = (resources.lookupMaybe(name("XObject"), PDFDict) || context.obj({})).clone(context);
  resources.set(name("XObject"), forms);
  node.set(name("Resources"), resources);
  return forms;
}

/** Draws the markups into the sheets of a document pdf-lib loaded (its sheets without the
 *  markups' annotations: ctx.editable()), with what unflatten() needs to take them out again. */
export async function flatten(pdf, markups) {
  const { context } = pdf, pages = pdf.getPages();
  const drawn = await appearances(pdf, markups.filter((m) => pages[m.page]));
  const bySheet = new Map();
  for (const d of drawn) {
    if (!bySheet.has(d.markup.page)) bySheet.set(d.markup.page, []);
    bySheet.get(d.markup.page).push(d);
  }
  for (const [index, list] of bySheet) {
    const node = pages[index].node, forms = ownForms(node), tag = "AF" + newId().slice(0, 10);
    const names = list.map((d, i) => {
      forms.set(name(tag + i), d.ref);
      return tag + i;
    });
    const open = context.register(context.flateStream("q", { [MARK]: true }));
    const close = context.register(context.flateStream(["Q", ...names.map((n) => `q /${n} Do Q`)].join("\n"), {
      [MARK]: true, [FORMS]: names, [KEPT]: context.register(context.flateStream(JSON.stringify(list.map((d) => d.markup)))),
    }));
    node.set(name("Contents"), context.obj([open, ...contentRefs(node), close]));
  }
}

/** Takes out of a document pdf-lib loaded every flattening flatten() kept, sheet by sheet, and
 *  answers the markups they drew, each on the sheet it is on now. */
export function unflatten(pdf) {
  const { context } = pdf, back = [], seen = new Set();
  pdf.getPages().forEach((page, index) => {
    const refs = contentRefs(page.node);
    const marked = refs.filter((ref) => {
      const stream = context.lookup(ref);
      return stream instanceof PDFStream && stream.dict.has(name(MARK));
    });
    if (!marked.length) return;
    const forms = ownForms(page.node);
    for (const ref of marked) {
      const dict = context.lookup(ref).dict, kept = dict.get(name(KEPT));
      if (kept) {
        const json = new TextDecoder().decode(lib.decodePDFRawStream(context.lookup(kept, PDFRawStream)).decode());
        back.push(...JSON.parse(json).map((m) => ({ ...m, page: index })));
        context.delete(kept);
      }
      const names = dict.lookupMaybe(name(FORMS), PDFArray);
      for (const form of names ? names.asArray() : []) {
        dropTree(context, forms.get(form), seen);
        forms.delete(form);
      }
      context.delete(ref);
    }
    page.node.set(name("Contents"), context.obj(refs.filter((ref) => !marked.includes(ref))));
  });
  return back;
}
