// The document model the program reads through window.allelin.getModel() and writes the author
// into (window.allelin.model.author): the sheets of the open document, the markups drawn on them,
// the model's revision and whether anything is unsaved. The markup tools add to `markups`.

export class Model {
  constructor() {
    this.author = "";
    this.reset(0, null);
  }

  /** A freshly opened document: one entry per sheet, labelled by the PDF's page labels or by
   *  its number where the PDF has none; no markups, nothing unsaved. */
  reset(count, labels) {
    this.pages = Array.from({ length: count }, (_, i) => ({
      index: i,
      label: (labels && labels[i]) || String(i + 1),
    }));
    this.markups = [];
    this.rev = 0;
    this.dirty = false;
  }

  /** The model as the program parses it (a JSON string). */
  json() {
    return JSON.stringify({ rev: this.rev, dirty: this.dirty, pages: this.pages, markups: this.markups });
  }
}
