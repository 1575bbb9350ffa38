// Markup layers, their folders and the drawing's own (PDF) layers, as the Layers panel, the
// View ▸ Layers menu and Move to Layer use them (MarkupLayers.cs, LayerFolders.cs,
// LayerFolderState.cs, PageMessage.Layers). A markup names its layer in `layer` (the layer's
// name; "" for none). The model keeps the layers in `model.layers` ({ id, name, locked, folder? }),
// their folders and the top level's order in `model.folders` (both undone with the markups and
// saved with them) and the one new markups go on in `model.layer` (a name). What shows (a layer's
// eye, a folder's eye and solo, Show Markups) and which folders are collapsed is the view's, kept
// here, undone by nothing and saved with nothing. The program hears a "layers" message whenever
// what it shows of them changes.

import { newId } from "./marks.js";

/** A layer or folder name as the program cleans it: trimmed, inner spaces one; null when blank. */
export function clean(name) {
  const text = String(name ?? "").trim().split(/\s+/).join(" ");
  return text.length ? text : null;
}

const lower = (names) => new Set([...names].map((n) => n.toLowerCase()));

/** The first free "Layer N" (or `base` N) among the names, case ignored. */
export function nextName(names, base = "Layer") {
  const taken = lower(names);
  let n = 1;
  while (taken.has(`${base} ${n}`.toLowerCase())) n++;
  return `${base} ${n}`;
}

/** The name itself when free, else the first free "name (2)", "name (3)"…, case ignored. */
export function unique(name, names) {
  const taken = lower(names);
  if (!taken.has(name.toLowerCase())) return name;
  let n = 2;
  while (taken.has(`${name} (${n})`.toLowerCase())) n++;
  return `${name} (${n})`;
}

const failed = (message, reason = "") => ({ ok: false, reason, message });

/** The layers of one document and what of them shows. */
export class Layers {
  constructor(model) {
    this.model = model;
    this.reset();
  }

  /** A new document: every layer and folder shown and open, no PDF layers yet. */
  reset() {
    this.hidden = new Set();      // ids of markup layers whose eye is shut
    this.shut = new Set();        // ids of folders whose eye is shut
    this.collapsed = new Set();   // ids of collapsed folders
    this.solo = null;             // the folder shown alone
    this.markupsShown = true;
    this.pdf = [];                // { id, name, depth, visible } of the drawing's own layers
  }

  /** The markup layers: the model's, then any a markup names that it lacks (taken in). */
  all() {
    const layers = this.model.layers;
    const known = new Set(layers.map((l) => l.name));
    for (const m of this.model.markups) {
      if (m.layer && !known.has(m.layer)) {
        known.add(m.layer);
        layers.push({ id: newId(), name: m.layer, locked: false });
      }
    }
    return layers;
  }

  find(name) {
    return this.all().find((l) => l.name === name) || null;
  }

  /** The model's folders ({ id, name, locked }). */
  get folders() {
    return this.model.folders.list;
  }

  folder(id) {
    return this.folders.find((f) => f.id === id) || null;
  }

  /** The folder shown alone, when it still stands. */
  soloed() {
    return this.folder(this.solo) ? this.solo : null;
  }

  /** The folder a layer is filed in, when it still stands. */
  folderOf(layer) {
    return (layer.folder && this.folder(layer.folder)) || null;
  }

  /** The folder that hides a layer: its own, shut, or a folder shown alone that isn't its own. */
  hiddenBy(layer) {
    const f = this.folderOf(layer), solo = this.soloed();
    if (f && this.shut.has(f.id)) return f.id;
    if (solo && (!f || f.id !== solo)) return solo;
    return null;
  }

  /** Whether a markup shows: markups shown, and its layer shown through its folder. */
  shows(markup) {
    if (!this.markupsShown) return false;
    const layer = markup.layer ? this.find(markup.layer) : null;
    if (!layer) return !this.soloed();
    return !this.hidden.has(layer.id) && !this.hiddenBy(layer);
  }

  count(name) {
    return this.model.markups.filter((m) => m.layer === name).length;
  }

  /** Every layer as getLayers answers and the "layers" message carries them: the PDF's, then
   *  the markup layers. */
  list() {
    const current = this.model.layer;
    const markup = this.all().map((l) => {
      const by = this.hiddenBy(l), visible = !this.hidden.has(l.id), f = this.folderOf(l);
      return {
        id: l.id, name: l.name, visible, kind: "markup", depth: f ? 1 : 0, count: this.count(l.name),
        locked: !!l.locked, current: l.name === current, trace: !!l.trace, folder: f ? f.id : null, hiddenBy: by, shown: visible && !by,
      };
    });
    return [...this.pdf.map((p) => ({ id: p.id, name: p.name, visible: p.visible, kind: "pdf", depth: p.depth })), ...markup];
  }

  /** The top level in order: folders and the layers filed in none, those the model's order
   *  lacks last. */
  tops() {
    const layers = this.all();
    const loose = new Set(layers.filter((l) => !this.folderOf(l)).map((l) => "l:" + l.name));
    const folders = new Set(this.folders.map((f) => "f:" + f.id));
    const keys = [...this.model.folders.order, ...layers.map((l) => "l:" + l.name), ...folders];
    return [...new Set(keys)].filter((k) => loose.has(k) || folders.has(k));
  }

  /** The folders and the tree of rows as LayerFolderState reads them. */
  state() {
    const layers = this.all();
    const tree = [];
    for (const key of this.tops()) {
      if (key.startsWith("l:")) { tree.push({ type: "layer", name: key.slice(2), depth: 0 }); continue; }
      const id = key.slice(2);
      tree.push({ type: "folder", id });
      for (const l of layers) if (l.folder === id) tree.push({ type: "layer", name: l.name, depth: 1, folder: id });
    }
    const solo = this.soloed();
    const folders = this.folders.map((f) => {
      const inside = layers.filter((l) => l.folder === f.id), visible = !this.shut.has(f.id);
      return {
        id: f.id, name: f.name, visible, shown: visible && (!solo || solo === f.id),
        locked: !!f.locked, solo: solo === f.id, collapsed: this.collapsed.has(f.id),
        layers: inside.length, markups: inside.reduce((n, l) => n + this.count(l.name), 0),
      };
    });
    return { folders, tree, soloFolder: solo || "" };
  }

  /** The "layers" message's fields. */
  message() {
    return { layers: this.list(), ...this.state() };
  }

  // -- the Layers panel's calls (window.allelin.layers.*), each answering a LayerResult -------

  /** A new layer, named as given (blank: the next "Layer N"; taken: "name (2)"), made current. */
  add(name) {
    const names = this.all().map((l) => l.name);
    const chosen = unique(clean(name) || nextName(names), names);
    this.model.change("layers", () => {
      this.model.layers.push({ id: newId(), name: chosen, locked: false });
      this.model.layer = chosen;
    });
    return { ok: true, name: chosen };
  }

  /** A layer under another name; its markups (and new ones, when current) follow. */
  rename(from, to) {
    const layer = this.find(from);
    if (!layer) return failed(`There is no layer “${from}”.`, "missing");
    const name = clean(to);
    if (!name) return failed("A layer needs a name.", "blank");
    if (name === from) return { ok: true, name };
    const chosen = unique(name, this.all().filter((l) => l !== layer).map((l) => l.name));
    this.model.change("layers", () => {
      this.model.layers.find((l) => l.id === layer.id).name = chosen;
      for (const m of this.model.markups.filter((m) => m.layer === from)) this.model.update(m.id, (c) => { c.layer = chosen; });
      if (this.model.layer === from) this.model.layer = chosen;
      this.model.folders.order = this.model.folders.order.map((k) => (k === "l:" + from ? "l:" + chosen : k));
    });
    return { ok: true, name: chosen };
  }

  /** A layer gone: its markups put on no layer ("unassign"), or deleted with it ("delete"), the
   *  locked ones kept on no layer. */
  remove(name, mode) {
    const layer = this.find(name);
    if (!layer) return failed(`There is no layer “${name}”.`, "missing");
    let moved = 0, deleted = 0;
    this.model.change("layers", () => {
      for (const m of this.model.markups.filter((m) => m.layer === name)) {
        if (mode === "delete" && !m.locked) { this.model.remove(m.id); deleted++; }
        else { this.model.update(m.id, (c) => { c.layer = ""; }); moved++; }
      }
      this.model.layers.splice(this.model.layers.findIndex((l) => l.id === layer.id), 1);
      if (this.model.layer === name) this.model.layer = "";
    });
    this.hidden.delete(layer.id);
    return { ok: true, name, moved, deleted };
  }

  /** Shows or hides a markup layer (by name, or by id for the View menu). */
  setVisible(name, visible, byId = false) {
    const layer = byId ? this.all().find((l) => l.id === name) : this.find(name);
    if (!layer) return failed(`There is no layer “${name}”.`, "missing");
    if (visible) this.hidden.delete(layer.id); else this.hidden.add(layer.id);
    return { ok: true, name: layer.name };
  }

  /** Locks or unlocks a layer and every markup on it. */
  setLocked(name, locked) {
    const layer = this.find(name);
    if (!layer) return failed(`There is no layer “${name}”.`, "missing");
    return { ok: true, name, changed: this.lock([layer], !!locked) };
  }

  lock(layers, locked) {
    const names = new Set(layers.map((l) => l.name));
    let changed = 0;
    this.model.change("layers", () => {
      for (const l of layers) this.model.layers.find((x) => x.id === l.id).locked = locked;
      for (const m of this.model.markups.filter((m) => names.has(m.layer) && !!m.locked !== locked)) {
        this.model.update(m.id, (c) => { c.locked = locked; });
        changed++;
      }
    });
    return changed;
  }

  /** The layer new markups go on; null or "" for none. */
  setCurrent(name) {
    if (name && !this.find(name)) return failed(`There is no layer “${name}”.`, "missing");
    this.model.layer = name || "";
    return { ok: true, name: this.model.layer };
  }

  /** The selected markups put on a layer (null: on none); the locked ones and those already
   *  there stay. */
  moveSelection(name) {
    const target = name || "";
    if (target && !this.find(target)) return failed(`There is no layer “${target}”.`, "missing");
    const selected = this.model.selected();
    const moving = selected.filter((m) => !m.locked && (m.layer || "") !== target);
    this.model.change("layers", () => {
      for (const m of moving) this.model.update(m.id, (c) => { c.layer = target; });
    });
    return { ok: true, name: target, moved: moving.length, selected: selected.length };
  }

  // -- folders (window.allelin.folders.*), markup layers' only --------------------------------

  /** The name a new folder would take. */
  suggest() {
    return nextName(this.folders.map((f) => f.name), "Folder");
  }

  addFolder(kind, name) {
    if (kind !== "markup") return failed("Only markup layers go in folders here.", "kind");
    const chosen = unique(clean(name) || this.suggest(), this.folders.map((f) => f.name));
    const id = newId();
    this.model.change("layers", () => {
      this.model.folders.order = [...this.tops(), "f:" + id];
      this.folders.push({ id, name: chosen, locked: false });
    });
    return { ok: true, name: chosen, id };
  }

  renameFolder(id, name) {
    const f = this.folder(id);
    if (!f) return failed("That folder is gone.", "missing");
    const chosen = clean(name);
    if (!chosen) return failed("A folder needs a name.", "blank");
    this.model.change("layers", () => { f.name = unique(chosen, this.folders.filter((x) => x !== f).map((x) => x.name)); });
    return { ok: true, name: f.name };
  }

  /** A folder gone; what was in it stays, at the top level where the folder was. */
  removeFolder(id) {
    const f = this.folder(id);
    if (!f) return failed("That folder is gone.", "missing");
    const inside = this.all().filter((l) => l.folder === id).map((l) => "l:" + l.name);
    this.model.change("layers", () => {
      this.model.folders.order = this.tops().flatMap((k) => (k === "f:" + id ? inside : [k]));
      for (const l of this.model.layers) if (l.folder === id) delete l.folder;
      this.folders.splice(this.folders.indexOf(f), 1);
    });
    return { ok: true, name: f.name };
  }

  /** Sets a folder's eye, solo or collapsed flag. */
  setFolder(id, key, on) {
    const f = this.folder(id);
    if (!f) return failed("That folder is gone.", "missing");
    if (key === "solo") this.solo = on ? id : this.solo === id ? null : this.solo;
    else if (key === "visible") { if (on) this.shut.delete(id); else this.shut.add(id); }
    else if (on) this.collapsed.add(id);
    else this.collapsed.delete(id);
    return { ok: true, name: f.name };
  }

  /** Locks or unlocks a folder and everything in it. */
  lockFolder(id, locked) {
    const f = this.folder(id);
    if (!f) return failed("That folder is gone.", "missing");
    const changed = this.model.change("layers", () => {
      f.locked = !!locked;
      return this.lock(this.all().filter((l) => l.folder === id), !!locked);
    });
    return { ok: true, name: f.name, changed };
  }

  /** Files a layer in a folder or puts it (or a folder) at the top level, at `index` among
   *  that folder's layers or the top level's rows (none: last); folders go in no folder. */
  move({ kind, item, folder, index } = {}) {
    if (kind !== "markup" || !item) return failed("Only markup layers go in folders here.", "kind");
    const at = Number.isInteger(index) && index >= 0 ? index : Infinity;
    const place = (key) => {
      const tops = this.tops().filter((k) => k !== key);
      tops.splice(Math.min(at, tops.length), 0, key);
      this.model.folders.order = tops;
    };
    if (item.type === "folder") {
      if (!this.folder(item.id)) return failed("That folder is gone.", "missing");
      if (folder) return failed("Folders don't go inside folders.", "cycle");
      this.model.change("layers", () => place("f:" + item.id));
      return { ok: true, name: this.folder(item.id).name };
    }
    const layer = this.find(item.name);
    if (!layer) return failed(`There is no layer “${item.name}”.`, "missing");
    if (folder && !this.folder(folder)) return failed("That folder is gone.", "missing");
    this.model.change("layers", () => {
      const list = this.model.layers, own = list.find((l) => l.id === layer.id);
      if (!folder) { delete own.folder; place("l:" + layer.name); return; }
      own.folder = folder;
      list.splice(list.indexOf(own), 1);
      const inside = list.filter((l) => l.folder === folder);
      const before = inside[at];
      list.splice(before ? list.indexOf(before) : inside.length ? list.indexOf(inside[inside.length - 1]) + 1 : list.length, 0, own);
      this.model.folders.order = this.model.folders.order.filter((k) => k !== "l:" + layer.name);
    });
    return { ok: true, name: layer.name };
  }
}

/** The drawing's own layers from pdf.js's optional content, in the PDF's order, nested ones one
 *  deeper; none when it has none. */
export function pdfLayers(config) {
  const out = [];
  const walk = (items, depth) => {
    for (const item of items || []) {
      if (typeof item === "string") {
        const g = config.getGroup(item);
        if (g) out.push({ id: "pdf:" + item, ocg: item, name: g.name || "", depth, visible: g.visible });
      } else if (Array.isArray(item)) walk(item, depth + 1);
      else if (item && Array.isArray(item.order)) walk(item.order, item.name ? depth + 1 : depth);
    }
  };
  walk(config ? config.getOrder() : null, 0);
  return out;
}

export function api(ctx) {
  const layers = new Layers(ctx.model);
  let told = "";
  /** Tells the program of the layers when what it would show of them changed. */
  const report = () => {
    const message = layers.message();
    const text = JSON.stringify(message);
    if (text === told) return;
    told = text;
    ctx.post({ type: "layers", ...message });
  };
  /** After a change of what shows: the hidden markups out of the selection, the program told,
   *  the markups drawn again. */
  const shown = () => {
    ctx.model.select(ctx.model.selection.filter((id) => layers.shows(ctx.model.get(id))));
    report();
    ctx.redraw();
  };
  /** A panel call, answering its LayerResult as JSON text. */
  const call = (fn) => (...args) => {
    const result = fn(...args);
    shown();
    return JSON.stringify(result);
  };

  ctx.visible = (m) => layers.shows(m);
  ctx.model.on((event) => { if (event.reason !== "selection") report(); });
  ctx.events.on("open", async (doc) => {
    layers.reset();
    told = "";
    ctx.optionalContent = null;
    const config = await doc.getOptionalContentConfig().catch(() => null);
    layers.pdf = pdfLayers(config);
    if (layers.pdf.length) ctx.optionalContent = config;
  });
  ctx.events.on("shown", report);

  return {
    /** Every layer, the PDF's and the markups', as JSON text. */
    getLayers: () => JSON.stringify(layers.list()),
    /** Shows or hides one layer of the View menu, by id. */
    setLayerVisible(id, visible) {
      const pdf = layers.pdf.find((p) => p.id === id);
      if (pdf) {
        pdf.visible = !!visible;
        ctx.optionalContent.setVisibility(pdf.ocg, !!visible);
        // The sheet drawn again with the drawing's layers as set (viewer.js's render takes
        // ctx.optionalContent).
        ctx.render();
      } else layers.setVisible(id, !!visible, true);
      shown();
    },
    /** Shows or hides every markup (View ▸ Show Markups). */
    setMarkupsVisible(visible) {
      layers.markupsShown = !!visible;
      shown();
    },
    layers: {
      add: call((name) => layers.add(name)),
      rename: call((from, to) => layers.rename(from, to)),
      remove: call((name, mode) => layers.remove(name, mode)),
      setVisible: call((name, visible) => layers.setVisible(name, !!visible)),
      setLocked: call((name, locked) => layers.setLocked(name, locked)),
      setCurrent: call((name) => layers.setCurrent(name)),
      moveSelection: call((name) => layers.moveSelection(name)),
    },
    folders: {
      suggest: () => layers.suggest(),
      add: call((kind, name) => layers.addFolder(kind, name)),
      rename: call((id, name) => layers.renameFolder(id, name)),
      remove: call((id) => layers.removeFolder(id)),
      setVisible: call((id, visible) => layers.setFolder(id, "visible", visible)),
      setLocked: call((id, locked) => layers.lockFolder(id, locked)),
      setSolo: call((id, on) => layers.setFolder(id, "solo", on)),
      setCollapsed: call((id, collapsed) => layers.setFolder(id, "collapsed", collapsed)),
      move: call((request) => layers.move(request)),
    },
  };
}
