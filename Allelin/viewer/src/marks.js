// The document model the program reads through window.allelin.getModel() (DocumentModel.Parse)
// and getModelDelta(rev) (DocumentModel.ApplyDelta): the sheets of the open document, the markups
// drawn on them, the markup layers, the selection, the history of changes and whether anything is
// unsaved. Every area makes, finds and changes markups through it.
//
// A markup, as the program reads it (Markup.cs, MarkupRow, Styles, Counts, CalloutLeaders…):
//   { id, type, page, subject, author, created, modified, layer, group, locked, contents,
//     status?, columns?: { name: value }, style: { stroke, color, fill, width, opacity, dash,
//     lineStart, lineEnd, cloud, hatch, hatchColor, font, fontSize, align, valign, margin, border,
//     rotation, … }, geometry: { … } }
// `type` is the tool's name (Tools.cs: "rect", "pen", "measureLength"…), `page` counts from 0, times are
// ISO text in UTC to the millisecond, and the markups' order is their stacking order (last on top).
// Geometry is in the sheet's PDF space (points, y up), so the annotations Save writes take it as it
// is: `rect: [x0, y0, x1, y1]` for the boxed markups (text, rectangle, ellipse, stamp…),
// `points: [[x, y], …]` for the drawn ones (line, arrow, polyline, polygon, pen, measures, count),
// and what a kind adds (`bulges`, `holes`, a callout's `cloud`…).

/** A new markup id: 32 hex digits, as the program makes them (Guid "N"). */
export const newId = () => (globalThis.crypto && crypto.randomUUID
  ? crypto.randomUUID().replace(/-/g, "")
  : Array.from({ length: 32 }, () => Math.floor(Math.random() * 16).toString(16)).join(""));

/** A time as the model writes it: UTC, to the millisecond (Markup.Iso). */
export const iso = (at = new Date()) => new Date(at).toISOString();

const clone = (value) => (value === undefined ? undefined : JSON.parse(JSON.stringify(value)));

export class Model {
  constructor() {
    this.author = "";
    this.listeners = new Set();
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
    this.byId = new Map();
    /** Markup layers: { id, name, locked, folder? } (which are shown is the layers area's view
     *  state); `layer` is the name of the one new markups go on, as a markup's `layer` names it. */
    this.layers = [];
    this.layer = "";
    /** The layers' folders ({ id, name, locked }) and the Layers panel's top level in order
     *  ("f:" + a folder's id, "l:" + a loose layer's name), kept by the layers area. */
    this.folders = { list: [], order: [] };
    /** The document's custom columns, as the program reads them under "columns". */
    this.columns = [];
    /** The revision schedule ({ list, current }; null while empty), kept by the review area. */
    this.revisions = null;
    this.selection = [];
    this.dirty = false;
    /** The revision: it moves on with every change; `changedAt` keeps when each id last changed. */
    this.rev = 0;
    this.changedAt = new Map();
    this.removedAt = new Map();
    this.pagesRev = 0;
    this.columnsRev = 0;
    this.done = [];
    this.undone = [];
    this.open = null;
  }

  /** Lays a saved document's markups, layers, columns, revision schedule and layer folders (kept as
   *  they are when not given) into the model just reset for it: no history, nothing unsaved,
   *  nobody told (the load's own message follows). */
  load(markups, layers, columns, revisions, folders) {
    this.markups = markups;
    this.byId = new Map(markups.map((m) => [m.id, m]));
    this.layers = layers || [];
    this.columns = columns || [];
    this.revisions = revisions && Array.isArray(revisions.list) ? revisions : null;
    if (folders) this.folders = folders;
  }

  /** Hears every change: fn({ reason, ids, rev }) after a change, fn({ reason: "selection" })
   *  after the selection moves. Answers the function that stops it. */
  on(fn) {
    this.listeners.add(fn);
    return () => this.listeners.delete(fn);
  }

  emit(event) {
    for (const fn of this.listeners) fn(event);
  }

  get(id) {
    return this.byId.get(String(id)) || null;
  }

  /** The markups of one sheet, bottom first. */
  onPage(page) {
    return this.markups.filter((m) => m.page === page);
  }

  /** The selected markups, in stacking order. */
  selected() {
    const ids = new Set(this.selection);
    return this.markups.filter((m) => ids.has(m.id));
  }

  /** A new markup of a tool on a sheet, by the model's author, on the current layer. */
  make(type, page, geometry, style = {}, extra = {}) {
    const at = iso();
    return {
      id: newId(), type, page, subject: extra.subject || "", author: this.author,
      created: at, modified: at, layer: this.layer, group: "", locked: false, contents: "",
      style: clone(style) || {}, geometry: clone(geometry) || {}, ...extra,
    };
  }

  /**
   * One undoable change: `fn` adds, writes and removes markups through put/remove/restack, and
   * may change the layers and their folders, the sheets' fields (a scale) and the custom columns; what each was
   * before is kept, so undo puts it back. Answers fn's answer. A change
   * that touched nothing leaves no history and says nothing.
   */
  change(reason, fn) {
    if (this.open) return fn();
    const step = { reason, before: new Map(), order: this.markups.map((m) => m.id), layers: clone(this.layers), folders: clone(this.folders), pages: clone(this.pages), columns: clone(this.columns) };
    this.open = step;
    let answer;
    try {
      answer = fn();
    } finally {
      this.open = null;
    }
    const sheets = JSON.stringify(step.pages) !== JSON.stringify(this.pages);
    const columns = JSON.stringify(step.columns) !== JSON.stringify(this.columns);
    if (step.before.size === 0 && !step.restacked && !sheets && !columns && JSON.stringify([step.layers, step.folders]) === JSON.stringify([this.layers, this.folders])) return answer;
    step.after = new Map([...step.before.keys()].map((id) => [id, clone(this.get(id))]));
    step.afterOrder = this.markups.map((m) => m.id);
    step.afterLayers = clone(this.layers);
    step.afterFolders = clone(this.folders);
    step.afterPages = clone(this.pages);
    step.afterColumns = clone(this.columns);
    this.done.push(step);
    this.undone = [];
    if (sheets) this.pagesRev = this.rev + 1;
    if (columns) this.columnsRev = this.rev + 1;
    this.changed(reason, [...step.before.keys()]);
    return answer;
  }

  /** Writes through `fn` into the step just made, as part of it (undone with it): a change that
   *  follows from another, such as a numbered box's text after its settings. */
  amend(fn) {
    const step = this.done[this.done.length - 1];
    if (!step || this.open) return this.change("edit", fn);
    this.open = step;
    try {
      fn();
    } finally {
      this.open = null;
    }
    const was = step.after;
    step.after = new Map([...step.before.keys()].map((id) => [id, clone(this.get(id))]));
    step.afterOrder = this.markups.map((m) => m.id);
    if (!step.sheets) Object.assign(step, { afterLayers: clone(this.layers), afterFolders: clone(this.folders), afterPages: clone(this.pages), afterColumns: clone(this.columns) });
    this.changed(step.reason, [...step.after.keys()].filter((id) => JSON.stringify(step.after.get(id)) !== JSON.stringify(was.get(id))));
  }

  /** Notes what a change touched: revision, unsaved (unless it isn't this user's), the program told. */
  changed(reason, ids, unsaved = true) {
    this.rev++;
    for (const id of ids) {
      if (this.byId.has(id)) { this.changedAt.set(id, this.rev); this.removedAt.delete(id); }
      else { this.removedAt.set(id, this.rev); this.changedAt.delete(id); }
    }
    if (unsaved) this.dirty = true;
    const gone = new Set(ids.filter((id) => !this.byId.has(id)));
    if (gone.size && this.selection.some((id) => gone.has(id))) this.select(this.selection.filter((id) => !gone.has(id)));
    this.emit({ reason, ids, rev: this.rev });
  }

  touch(id) {
    if (this.open && !this.open.before.has(id)) this.open.before.set(id, clone(this.get(id)));
  }

  /** What a markup carries that follows from the rest of it, worked out at each write (a measure's
   *  value: the measuring area sets it). */
  derive(markup) {
    return markup;
  }

  /** Adds or replaces a markup (its place in the stack kept); stamps it modified unless told not. */
  put(markup, stamp = true) {
    return this.change("edit", () => {
      const m = this.derive(clone(markup));
      if (!m.id) m.id = newId();
      if (stamp) m.modified = iso();
      this.touch(m.id);
      const old = this.byId.get(m.id);
      if (old) this.markups[this.markups.indexOf(old)] = m;
      else this.markups.push(m);
      this.byId.set(m.id, m);
      return m;
    });
  }

  /** Changes a markup in place through `fn(markup)`; stamped modified. */
  update(id, fn) {
    const m = this.get(id);
    if (!m) return null;
    const copy = clone(m);
    fn(copy);
    return this.put(copy);
  }

  remove(ids) {
    return this.change("delete", () => {
      for (const id of [].concat(ids)) {
        const m = this.get(id);
        if (!m) continue;
        this.touch(m.id);
        this.markups.splice(this.markups.indexOf(m), 1);
        this.byId.delete(m.id);
      }
    });
  }

  /** Puts the markups in a new stacking order (ids; any left out keep their places after). */
  restack(ids) {
    return this.change("arrange", () => {
      const wanted = ids.map((id) => this.get(id)).filter(Boolean);
      const rest = this.markups.filter((m) => !wanted.includes(m));
      const next = [...wanted, ...rest];
      if (next.every((m, i) => m === this.markups[i])) return;
      this.markups = next;
      this.open.restacked = true;
      for (const m of wanted) this.touch(m.id);
    });
  }

  /** The program's edits (applyEdits/applyOps): [{ op: "put", id?, markup } | { op: "delete", id }];
   *  without `history`, as others' changes come in, they are no undo step of this user's and
   *  leave the document as saved or unsaved as it was. */
  applyOps(ops, { history = true } = {}) {
    if (!history) {
      const step = { before: new Map() };
      this.open = step;
      try {
        this.applyOps(ops);
      } finally {
        this.open = null;
      }
      if (step.before.size) this.changed("edit", [...step.before.keys()], false);
      return;
    }
    return this.change("edit", () => {
      for (const op of ops || []) {
        if (op.op === "put" && op.markup) this.put({ ...op.markup, id: op.markup.id || op.id }, false);
        else if (op.op === "delete") this.remove(op.id);
      }
    });
  }

  select(ids) {
    const next = [...new Set([].concat(ids || []).map(String))].filter((id) => this.byId.has(id));
    if (next.length === this.selection.length && next.every((id, i) => id === this.selection[i])) return;
    this.selection = next;
    this.emit({ reason: "selection", ids: next });
  }

  canUndo() { return this.done.length > 0; }
  canRedo() { return this.undone.length > 0; }

  /** Undoes the last step; a change of the sheets goes through `sheetsBack(step, side)`, which
   *  brings that side's document back (the page sets it). */
  undo() {
    const s = this.done[this.done.length - 1];
    return s && s.sheets ? this.sheetsBack(s, "before") : this.step(this.done, this.undone, "before", "order", "layers", "folders", "pages", "columns");
  }

  redo() {
    const s = this.undone[this.undone.length - 1];
    return s && s.sheets ? this.sheetsBack(s, "after") : this.step(this.undone, this.done, "after", "afterOrder", "afterLayers", "afterFolders", "afterPages", "afterColumns");
  }

  step(from, to, side, order, layers, folders, pages, columns) {
    const s = from.pop();
    if (!s) return false;
    for (const [id, m] of s[side]) {
      if (m) this.byId.set(id, clone(m));
      else this.byId.delete(id);
    }
    const placed = s[order].filter((id) => this.byId.has(id));
    const seen = new Set(placed);
    const rest = this.markups.filter((m) => !seen.has(m.id) && this.byId.has(m.id)).map((m) => m.id);
    this.markups = [...placed, ...rest, ...[...this.byId.keys()].filter((id) => !seen.has(id) && !rest.includes(id))]
      .map((id) => this.byId.get(id));
    this.layers = clone(s[layers]);
    this.folders = clone(s[folders]);
    if (s[pages] && JSON.stringify(s[pages]) !== JSON.stringify(this.pages)) {
      this.pages = clone(s[pages]);
      this.pagesRev = this.rev + 1;
    }
    if (s[columns] && JSON.stringify(s[columns]) !== JSON.stringify(this.columns)) {
      this.columns = clone(s[columns]);
      this.columnsRev = this.rev + 1;
    }
    to.push(s);
    this.changed(side === "before" ? "undo" : "redo", [...s.before.keys()]);
    return true;
  }

  /** The model as the program parses it (a JSON string). */
  json() {
    return JSON.stringify({ rev: this.rev, dirty: this.dirty, pages: this.pages, markups: this.markups.map((m) => this.forProgram(m)), columns: this.columns });
  }

  /** A markup as the program reads it: the markup, with what an area works out for the program
   *  alone at the read (the custom columns' formula values: columns.js sets it). */
  forProgram(markup) {
    return markup;
  }

  /** What changed since revision `since` ({ rev, base, changed, removed, pages?, columns? }); the whole
   *  model since -1 (the program then knows no revision); `{ whole: true }` for a revision this
   *  model never had. */
  delta(since) {
    const base = Number(since);
    if (base === -1) return this.json();
    if (!(Number.isInteger(base) && base >= 0 && base <= this.rev)) return JSON.stringify({ whole: true, rev: this.rev });
    const changed = this.markups.filter((m) => (this.changedAt.get(m.id) || 0) > base);
    const removed = [...this.removedAt].filter(([, rev]) => rev > base).map(([id]) => id);
    const delta = { rev: this.rev, base, changed: changed.map((m) => this.forProgram(m)), removed };
    if (this.pagesRev > base) delta.pages = this.pages;
    if (this.columnsRev > base) delta.columns = this.columns;
    return JSON.stringify(delta);
  }

  /**
   * The document's sheets changed: `order` gives, for each new sheet, the old sheet it was (-1 for
   * a new one). `adjust()` first writes what the change does to markups besides (as sheets
   * resized); then each markup follows its sheet (to the first place it went), the markups of a
   * removed sheet go with it, and each sheet keeps its fields (title, scales…) with the new
   * label, a new sheet taking those `fields[i]` gives. One undo step: the sheets and markups
   * before and after, to which `extra` (the documents' bytes) is added. From now on deltas carry
   * the sheets.
   */
  reorderPages(order, labels, fields = [], adjust = null, extra = {}) {
    const snapshot = () => ({ markups: clone(this.markups), pages: clone(this.pages) });
    const step = { reason: "pages", before: new Map(), sheets: { order, before: { ...snapshot(), ...extra.before } } };
    this.open = step;
    try {
      if (adjust) adjust();
      for (const m of [...this.markups]) {
        const to = order.indexOf(m.page);
        if (to === m.page) continue;
        this.touch(m.id);
        if (to < 0) { this.markups.splice(this.markups.indexOf(m), 1); this.byId.delete(m.id); }
        else m.page = to;
      }
    } finally {
      this.open = null;
    }
    const old = step.sheets.before.pages;
    this.pages = order.map((from, i) => ({ ...(from >= 0 ? old[from] : {}), ...(fields[i] || {}), index: i, label: (labels && labels[i]) || "" }));
    step.after = new Map([...step.before.keys()].map((id) => [id, clone(this.get(id))]));
    step.sheets.after = { ...snapshot(), ...extra.after };
    this.done.push(step);
    this.undone = [];
    this.pagesRev = this.rev + 1;
    this.changed("pages", [...step.before.keys()]);
  }

  /** Brings a change of the sheets back (undo: "before") or again (redo: "after"); the page
   *  replaces it to bring that side's document back first. */
  sheetsBack(step, side) {
    this.restoreSheets(step, side);
    return true;
  }

  /** Undoes or redoes a change of the sheets (`side` "before" or "after"), once the document
   *  of that side is back: the sheets and markups as they were then. */
  restoreSheets(step, side) {
    const snap = step.sheets[side];
    this.markups = clone(snap.markups);
    this.byId = new Map(this.markups.map((m) => [m.id, m]));
    this.pages = clone(snap.pages);
    (side === "before" ? this.done : this.undone).pop();
    (side === "before" ? this.undone : this.done).push(step);
    this.pagesRev = this.rev + 1;
    this.changed(side === "before" ? "undo" : "redo", [...step.before.keys()]);
  }
}
