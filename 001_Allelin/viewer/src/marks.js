// The document model the program reads through window.allelin.getModel() and writes the author
// into (window.allelin.model.author): the sheets of the open document, the markups drawn on them
// and whether anything is unsaved. The markup tools add to `markups`. It keeps no revision: the
// program reads it whole (DocumentModel.Parse), as a page without getModelDelta is read.

export class Model {
  constructor() {
    this.author = "";
    this.reset(0, null);
  }

  /** A freshly opened document: one entry per sheet, with the PDF's page label ("" where it
   *  has none; the program then names the sheet by its number); no markups, nothing unsaved. */
  reset(count, labels) {
    this.pages = Array.from({ length: count }, (_, i) => ({
      index: i,
      label: (labels && labels[i]) || "",
    }));
    this.markups = [];
    this.dirty = false;
  }

  /** The model as the program parses it (a JSON string). */
  json() {
    return JSON.stringify({ dirty: this.dirty, pages: this.pages, markups: this.markups });
  }
}
