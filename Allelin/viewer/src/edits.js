// Editing markups (EditOps.cs and the Edit menu): arrange, group and ungroup, align, distribute,
// match size, rotate, flip and warp the selection; copy and paste a style, a markup's look as its
// tool's default and back; select similar, select all on the sheet, every point of a count; move to
// a layer; the Position fields; replace in markups; a markup as a Tool Chest entry. With them the
// clipboard (clipboard.js), numbered boxes (sequences.js) and the history (history.js). Each edit
// is one undoable step of the model; a locked markup is neither moved nor restyled.

import { mapGeometry, translate, union } from "./geometry.js";
import { TOOLS, aligned, box, distributed, flipped, locked, lookOf, matched, stacked, turned, warped } from "./arrange.js";
import { inMarkup, pattern } from "./replace.js";
import * as history from "./history.js";
import * as sequences from "./sequences.js";
import * as clipboard from "./clipboard.js";
import { newId } from "./marks.js";
import { clean } from "./layers.js";

const clone = (v) => JSON.parse(JSON.stringify(v));

export function api(ctx) {
  const { model, state } = ctx;
  const isLocked = (m) => locked(model, m);
  /** The selected markups in the order they were selected (the first is the one others match). */
  const chosen = () => model.selection.map((id) => model.get(id)).filter(Boolean);

  /** Writes each id's new geometry (and style) as one step. */
  function reshape(reason, changes) {
    if (!changes.size) return;
    model.change(reason, () => {
      for (const [id, next] of changes) model.update(id, (m) => Object.assign(m, next));
    });
  }
  const moved = (moves) => new Map([...moves].map(([id, [dx, dy]]) => [id, { geometry: translate(model.get(id).geometry, dx, dy) }]));
  const middle = (list) => {
    const b = union(list.map(box));
    return b ? [(b[0] + b[2]) / 2, (b[1] + b[3]) / 2] : null;
  };

  /** The shown sheet's view at scale 1: PDF points to points from its top left as shown. */
  let sheet = null;
  ctx.events.on("shown", ({ index, page }) => { sheet = { index, viewport: page.getViewport({ scale: 1 }) }; });
  const viewOf = (page) => (sheet && sheet.index === page ? sheet.viewport : null);

  /** Where markups sit on the shown sheet (see selectionGeometry). */
  function placeOf(list) {
    const vp = list.length ? viewOf(list[0].page) : null;
    const b = vp && union(list.map(box));
    if (!b) return null;
    const [[x0, y0], [x1, y1]] = [vp.convertToViewportPoint(b[0], b[1]), vp.convertToViewportPoint(b[2], b[3])];
    return { x: Math.min(x0, x1), y: Math.min(y0, y1), width: Math.abs(x1 - x0), height: Math.abs(y1 - y0), locked: list.some(isLocked) };
  }

  return {
    ...history.api(ctx),
    ...sequences.api(ctx),
    ...clipboard.api(ctx),

    /** Restacks the selection: "front", "forward", "backward", "back" (see stacked). */
    arrange(kind) {
      if (model.selection.length) model.restack(stacked(model.markups, model.selection, kind));
    },
    model: {
      /** Moves the markups to the top of the stack, or the bottom, keeping their order. */
      reorder(ids, toTop) {
        model.restack(stacked(model.markups, ids.map(String), toTop ? "front" : "back"));
      },
    },
    /** Puts two or more selected markups in one new group. */
    groupSelection() {
      const list = chosen();
      if (list.length < 2) return;
      const group = newId();
      model.change("group", () => list.forEach((m) => model.update(m.id, (c) => { c.group = group; })));
    },
    /** Breaks up every group a selected markup belongs to. */
    ungroupSelection() {
      const groups = new Set(chosen().map((m) => m.group).filter(Boolean));
      model.change("ungroup", () => model.markups.filter((m) => groups.has(m.group))
        .forEach((m) => model.update(m.id, (c) => { c.group = ""; })));
    },
    /** Aligns the selection's units by an edge (see aligned). */
    alignSelection: (edge) => reshape("align", moved(aligned(chosen(), edge, isLocked))),
    /** Spaces three or more units evenly (see distributed). */
    distributeSelection: (direction) => reshape("distribute", moved(distributed(chosen(), direction, isLocked))),
    /** Sizes the others like the first selected (see matched). */
    matchSize: (what) => reshape("match", new Map([...matched(chosen(), what, isLocked)].map(([id, geometry]) => [id, { geometry }]))),
    /** Turns the selection by 90, -90 or 180 degrees (clockwise) about its middle. */
    rotateSelection(degrees) {
      const list = chosen().filter((m) => !isLocked(m)), at = middle(list);
      if (at) reshape("rotate", new Map(list.map((m) => [m.id, turned(m, Number(degrees), ...at)])));
    },
    /** Mirrors the selection ("horizontal", "vertical") across its middle. */
    flipSelection(direction) {
      const list = chosen().filter((m) => !isLocked(m)), at = middle(list);
      if (at) reshape("flip", new Map(list.map((m) => [m.id, flipped(m, direction, ...at)])));
    },
    /** Warp to Perspective ("perspective") toward the perspective guide's vanishing point
     *  (ctx.vanishingPoint, the guides area's), or Remove Warp ("none"): the program hears
     *  "warp" with { ok, reason }. */
    warpSelection(kind) {
      const list = chosen();
      let result;
      if (kind === "none") {
        const warpedOnes = list.filter((m) => m.warp && !isLocked(m));
        result = warpedOnes.length ? { ok: true, reason: "" } : { ok: false, reason: "the selection has no warp to remove" };
        reshape("warp", new Map(warpedOnes.map((m) => [m.id, { geometry: m.warp.geometry, warp: undefined }])));
      } else {
        const vp = ctx.vanishingPoint ? ctx.vanishingPoint() : null;
        result = warped(list, vp, isLocked);
        if (result.ok) reshape("warp", new Map([...result.geometries].map(([id, geometry]) => {
          const m = model.get(id);
          return [id, { geometry, warp: { geometry: m.warp ? m.warp.geometry : m.geometry } }];
        })));
      }
      ctx.post({ type: "warp", ok: result.ok, reason: result.reason });
    },
    /** The first selected markup's look ({ type, style }), for Paste Style. */
    copyStyle() {
      const [m] = chosen();
      return m ? { type: m.type, style: lookOf(m.style) } : null;
    },
    /** Lays a copied look ({ type, style }) over the selected markups' styles. */
    pasteStyle(copied) {
      const look = lookOf(copied && copied.style);
      const list = chosen().filter((m) => !isLocked(m));
      if (list.length) model.change("style", () => list.forEach((m) => model.update(m.id, (c) => { c.style = { ...c.style, ...look }; })));
    },
    /** A markup's look (the selected one's without an id) as its tool's look for new markups;
     *  answers { type, style }, null for a kind no tool makes. */
    toolStyleFrom(id) {
      const m = id === undefined || id === null ? chosen()[0] : model.get(id);
      if (!m || !TOOLS.has(m.type)) return null;
      const style = lookOf(m.style);
      ctx.toolStyles.set(m.type, { ...lookOf(ctx.toolStyles.get(m.type)), ...style });
      return { type: m.type, style };
    },
    /** A tool goes back to its starting look, or to the look given (a firm standard's). */
    resetToolStyle(tool, stored) {
      if (stored && typeof stored === "object") ctx.toolStyles.set(tool, clone(stored));
      else ctx.toolStyles.delete(tool);
      return "";
    },
    /** A markup as a Tool Chest entry ({ name, type, style, preset }); null when no tool makes
     *  its kind. A text box keeps its text, a numbered box its sequence. */
    presetFrom(id) {
      const m = model.get(id);
      if (!m || !TOOLS.has(m.type)) return null;
      const preset = {};
      if (m.sequence) {
        const { value, key, ...settings } = m.sequence;
        preset.sequence = settings;
      } else if (sequences.NUMBERED.has(m.type) || m.type === "cloudCallout") {
        if (m.contents) preset.contents = m.contents;
      }
      return { name: m.subject || "", type: m.type, style: lookOf(m.style), preset };
    },
    /** Selects, on the shown sheet, every shown markup of the selected kinds ("type"), or of the
     *  selected kinds and looks ("similar"). */
    selectSimilar(kind) {
      const list = chosen();
      const looks = new Set(list.map((m) => m.type + "\n" + JSON.stringify(lookOf(m.style))));
      const like = (m) => (kind === "type" ? list.some((s) => s.type === m.type) : looks.has(m.type + "\n" + JSON.stringify(lookOf(m.style))));
      if (list.length) model.select(model.onPage(state.pageIndex).filter((m) => ctx.visible(m) && like(m)).map((m) => m.id));
    },
    /** Selects every shown markup of the shown sheet. */
    selectAllOnSheet() {
      model.select(model.onPage(state.pageIndex).filter((m) => ctx.visible(m)).map((m) => m.id));
    },
    count: {
      /** Selects every count of its sheet that counts the same thing (its subject and look). */
      selectAll(id) {
        const c = model.get(id);
        if (!c) return;
        const look = JSON.stringify(lookOf(c.style));
        model.select(model.onPage(c.page).filter((m) => m.type === c.type && m.subject === c.subject
          && JSON.stringify(lookOf(m.style)) === look && ctx.visible(m)).map((m) => m.id));
      },
    },
    /** The document's markup layer names, for Move to Layer (JSON text). */
    markupLayers: () => JSON.stringify(model.layers.map((l) => l.name)),
    /** Moves the selected unlocked markups onto a layer by name, cleaned as the layers area cleans
     *  names (a new name makes the layer; an empty one puts them on none). */
    moveToLayer(name) {
      const layer = clean(name) || "";
      const list = chosen().filter((m) => !isLocked(m) && m.layer !== layer);
      model.change("layer", () => {
        if (layer && !model.layers.some((l) => l.name === layer)) model.layers.push({ id: newId(), name: layer, locked: false });
        list.forEach((m) => model.update(m.id, (c) => { c.layer = layer; }));
      });
    },
    /** Where the markups (their ids one argument each, as PositionFields.Expression passes
     *  them) sit on their sheet as it is shown, in points from its top left:
     *  { x, y, width, height, locked }; null when they aren't on the shown sheet. */
    selectionGeometry: (...ids) => placeOf(ids.map((id) => model.get(id)).filter(Boolean)),
    /** Sets one Position field ("x", "y", "width", "height") of the markups: moves them, or
     *  stretches them from their top left. Answers "" when done, else why not. */
    setSelectionGeometry(ids, key, value) {
      const list = ids.map((id) => model.get(id)).filter(Boolean);
      const now = placeOf(list);
      if (!now) return "The markups aren't on the shown sheet.";
      if (now.locked) return "A locked markup keeps its place and size.";
      const v = Number(value);
      if (!Number.isFinite(v) || ((key === "width" || key === "height") && (v <= 0 || now[key] === 0))) return "That size can't be given.";
      const vp = viewOf(list[0].page);
      const [sx, sy] = [key === "width" ? v / now.width : 1, key === "height" ? v / now.height : 1];
      const [dx, dy] = [key === "x" ? v - now.x : 0, key === "y" ? v - now.y : 0];
      const map = ([x, y]) => {
        const [vx, vy] = vp.convertToViewportPoint(x, y);
        return vp.convertToPdfPoint(now.x + (vx - now.x) * sx + dx, now.y + (vy - now.y) * sy + dy);
      };
      reshape("position", new Map(list.map((m) => [m.id, { geometry: mapGeometry(m.geometry, map) }])));
      return "";
    },
    /** Replace in Markups (see replace.js): { replacements, markups } (what it would do on a
     *  dryRun), or { error }. One undoable step. */
    replaceInMarkups(query, by, o = {}) {
      const { regex, error } = pattern(String(query), o);
      if (!regex) return { replacements: 0, markups: 0, error };
      const changed = model.markups.filter((m) => !isLocked(m)).map((m) => inMarkup(m, regex, String(by), o)).filter((r) => r.count);
      if (!o.dryRun && changed.length) model.change("replace", () => changed.forEach((r) => model.put(r.markup)));
      return { replacements: changed.reduce((n, r) => n + r.count, 0), markups: changed.length };
    },
  };
}
