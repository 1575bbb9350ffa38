// Spaces (window.allelin.spaces): named rooms or zones drawn on a sheet, each a closed outline in
// the sheet's PDF space with a colour ({ id, page, name, colour, points }), kept on the model's
// sheets (keep.js) and changed in the model's steps. A markup lying in a space carries its name
// (markup.space), filled in as it is drawn and moved and when the spaces change, unless one was
// chosen for it; so the Markups list groups by space and the measures add up by space. The Space
// tool: click the corners, then double-click or press Return (Backspace takes the last corner back,
// Escape gives up). The program hears "spaces" (the shown sheet's) and "spaceAdded" (a drawn one,
// with the name the page gives it: the words inside it that can name a room, else "Space n"). This
// module also joins the links (links.js) and the title block's labels (regions.js).

import { polygonArea } from "./fill.js";
import { bounds } from "./geometry.js";
import { newId } from "./marks.js";
import { inside } from "./overlay.js";
import * as keep from "./keep.js";
import { findRooms, namesRoom, sheetRuns, textLines } from "./rooms.js";
import * as links from "./links.js";
import * as regions from "./regions.js";

/** The colours spaces take in turn. */
export const COLOURS = ["#1E88E5", "#43A047", "#FB8C00", "#8E24AA", "#E53935", "#00897B", "#C0CA33", "#6D4C41"];

const SVG = "http://www.w3.org/2000/svg";

/** The area of a closed point list (unsigned). */
const area = (points) => Math.abs(polygonArea(points));

/** The name of the space a point lies in: the smallest of those round it; "" for none. */
export function spaceAt(spaces, p) {
  let best = null;
  for (const s of spaces) if (s.points.length > 2 && inside(p, s.points) && (!best || area(s.points) < area(best.points))) best = s;
  return best ? best.name : "";
}

/** Where a markup is, for its space: the middle of its bounds; null when it has no geometry. */
export function middle(m) {
  const b = bounds(m);
  return b && [(b[0] + b[2]) / 2, (b[1] + b[3]) / 2];
}

/** The space names a sheet's markups take when its spaces go from `before` to `after`: one whose
 *  name was filled in (none, or the space it lay in) takes the space it lies in now; one whose
 *  space was chosen keeps it. Answers [[id, name]] for those that change. */
export function respace(markups, before, after) {
  const out = [];
  for (const m of markups) {
    const p = middle(m), now = m.space || "";
    if (!p || (now && now !== spaceAt(before, p))) continue;
    const next = spaceAt(after, p);
    if (next !== now) out.push([m.id, next]);
  }
  return out;
}

/** The share of an outline other spaces already cover, from a grid of points inside it. */
export function covered(points, spaces) {
  const xs = points.map((p) => p[0]), ys = points.map((p) => p[1]);
  const [x0, y0, x1, y1] = [Math.min(...xs), Math.min(...ys), Math.max(...xs), Math.max(...ys)];
  let within = 0, under = 0;
  for (let i = 0.5; i < 24; i++) {
    for (let j = 0.5; j < 24; j++) {
      const p = [x0 + ((x1 - x0) * i) / 24, y0 + ((y1 - y0) * j) / 24];
      if (!inside(p, points)) continue;
      within++;
      if (spaces.some((s) => inside(p, s.points))) under++;
    }
  }
  return within ? under / within : 0;
}

// Points to a unit, and how an area in a world unit is shown.
const POINTS = { pt: 1, in: 72, ft: 864, yd: 2592, mm: 72 / 25.4, cm: 72 / 2.54, m: 72000 / 25.4 };

/** An area of `pt2` square points as read in a scale ({ paper, paperUnit, world, worldUnit }):
 *  square feet or inches, else square metres; "" without a scale. */
export function areaText(pt2, scale) {
  if (!scale || !(scale.paper > 0) || !(scale.world > 0) || !POINTS[scale.paperUnit] || !POINTS[scale.worldUnit]) return "";
  // Points of the world per point of paper.
  const k = (scale.world * POINTS[scale.worldUnit]) / (scale.paper * POINTS[scale.paperUnit]);
  const unit = scale.worldUnit === "ft" || scale.worldUnit === "in" || scale.worldUnit === "yd" ? scale.worldUnit === "in" ? "in" : "ft" : "m";
  const value = (pt2 * k * k) / POINTS[unit] ** 2;
  return value.toLocaleString("en-US", { maximumFractionDigits: value < 100 ? 1 : 0 }) + (unit === "m" ? " m²" : " sq " + unit);
}

export function api(ctx) {
  const { model, state, post } = ctx;
  const svg = document.createElementNS(SVG, "svg");
  svg.style.cssText = "position:absolute;pointer-events:none;overflow:visible";
  const [spacesLayer, linksLayer, drawnLayer, regionsLayer] = ["g", "g", "g", "g"].map((tag) => svg.appendChild(document.createElementNS(SVG, tag)));
  ctx.paper.insertBefore(svg, document.getElementById("marks"));
  const marks = document.getElementById("marks");
  const linkArea = links.area(ctx, linksLayer);
  let visible = true, busy = false, told = "";
  let drawing = null;          // { page, points, hover } while a space is drawn
  const seen = new Map();      // markup id → { page, at, key, space } as last seen

  const sheet = (i) => (model.pages[i] && model.pages[i].spaces) || [];
  const all = () => model.pages.flatMap((p) => p.spaces || []);
  const find = (id) => all().find((s) => s.id === id) || null;

  // ---- drawing --------------------------------------------------------------------------

  const el = (tag, attrs, text) => {
    const node = document.createElementNS(SVG, tag);
    for (const [k, v] of Object.entries(attrs)) node.setAttribute(k, v);
    if (text) node.textContent = text;
    return node;
  };
  const path = (points, close) => "M" + points.map((p) => ctx.toView(p).map((n) => n.toFixed(1)).join(" ")).join("L") + (close ? "Z" : "");

  function draw() {
    const view = state.viewport;
    if (!view) return;
    Object.assign(svg.style, { left: ctx.canvas.offsetLeft + "px", top: ctx.canvas.offsetTop + "px" });
    svg.setAttribute("width", String(Math.floor(view.width)));
    svg.setAttribute("height", String(Math.floor(view.height)));
    // Hidden spaces show while the Space tool is up.
    spacesLayer.replaceChildren(...(visible || ctx.tool.name === "space" ? sheet(state.pageIndex) : []).flatMap((s) => {
      // The name in the top left corner, clear of the room's own words.
      const corner = s.points.map(ctx.toView).reduce((a, p) => (p[0] + p[1] < a[0] + a[1] ? p : a));
      return [el("path", { d: path(s.points, true), fill: s.colour, "fill-opacity": 0.12, stroke: s.colour, "stroke-width": 1.5 }),
        el("text", { x: corner[0] + 4, y: corner[1] + 13, fill: s.colour, "font-size": 11, "font-family": "sans-serif", "font-weight": "bold" }, s.name)];
    }));
    const d = drawing && drawing.page === state.pageIndex ? [...drawing.points, ...(drawing.hover ? [drawing.hover] : [])] : [];
    drawnLayer.replaceChildren(...(d.length > 1 ? [el("path", { d: path(d, false), fill: "none", stroke: "#1a73e8", "stroke-width": 1.5, "stroke-dasharray": "5 3" })] : []));
    linkArea.draw();
  }

  /** Tells the program the shown sheet's spaces, when they changed. */
  function say() {
    const list = sheet(state.pageIndex).map((s) => ({ id: s.id, name: s.name, colour: s.colour }));
    const key = state.pageIndex + JSON.stringify(list);
    if (key === told) return;
    told = key;
    post({ type: "spaces", spaces: list });
  }

  // ---- the markups' spaces --------------------------------------------------------------

  const remember = (m) => seen.set(m.id, { page: m.page, at: middle(m), key: JSON.stringify(m.geometry), space: m.space || "" });
  const rememberAll = () => { seen.clear(); model.markups.forEach(remember); };

  /** A markup drawn or moved takes the space it lies in, one whose space was cleared too; one
   *  whose space was chosen keeps it. The name joins the step that drew or moved it (amend). */
  function follow(ids) {
    const writes = [];
    for (const id of ids) {
      const m = model.get(id);
      if (!m) { seen.delete(id); continue; }
      const was = seen.get(id), space = m.space || "", here = sheet(m.page), at = middle(m);
      if (!at || (!here.length && !(was && sheet(was.page).length))) continue;
      let next = null;
      if (was && was.space !== space) { if (!space) next = spaceAt(here, at); }
      else if (!was || was.page !== m.page || was.key !== JSON.stringify(m.geometry)) {
        if (!was || !was.space || !was.at || was.space === spaceAt(sheet(was.page), was.at)) next = spaceAt(here, at);
      }
      if (next !== null && next !== space) writes.push([id, next]);
    }
    if (writes.length) {
      busy = true;
      try {
        model.amend(() => writes.forEach(([id, name]) => model.update(id, (m) => { m.space = name; })));
      } finally {
        busy = false;
      }
    }
    ids.forEach((id) => model.get(id) && remember(model.get(id)));
  }

  model.on((event) => {
    if (busy || event.reason === "selection") return;
    if (event.reason === "undo" || event.reason === "redo" || event.reason === "pages") {
      rememberAll();
      say();
      draw();
      return;
    }
    follow(event.ids);
  });

  /** One step of the spaces: `fn` changes the sheets' spaces; the markups of `pages` whose names
   *  were filled in take the spaces they now lie in. Answers fn's answer. */
  function edit(reason, pages, fn) {
    const before = pages.map((i) => sheet(i));
    busy = true;
    try {
      return model.change(reason, () => {
        const answer = fn();
        pages.forEach((i, k) => {
          for (const [id, name] of respace(model.onPage(i), before[k], sheet(i))) model.put({ ...model.get(id), space: name }, false);
        });
        return answer;
      });
    } finally {
      busy = false;
      rememberAll();
      say();
      draw();
    }
  }

  const setSheet = (i, list) => { model.pages[i].spaces = list; };

  /** A space from a description ({ page, points, name?, colour? }): a new id, and the next
   *  name and colour of its sheet where it brings none. */
  function made(spec) {
    const page = Number.isInteger(spec.page) && model.pages[spec.page] ? spec.page : state.pageIndex;
    const n = sheet(page).length;
    return { id: newId(), page, name: String(spec.name || "").trim() || "Space " + (n + 1),
      colour: /^#[0-9a-f]{6}$/i.test(spec.colour || "") ? spec.colour.toUpperCase() : COLOURS[n % COLOURS.length],
      points: spec.points.map(([x, y]) => [Number(x), Number(y)]) };
  }

  /** Adds spaces (one step); answers them as made. */
  function addMany(list) {
    const specs = (Array.isArray(list) ? list : []).filter((s) => s && Array.isArray(s.points) && s.points.length > 2);
    if (!specs.length) return [];
    const pages = [...new Set(specs.map((s) => (Number.isInteger(s.page) && model.pages[s.page] ? s.page : state.pageIndex)))];
    return edit("spaces", pages, () => specs.map((spec) => {
      const s = made(spec);
      setSheet(s.page, [...sheet(s.page), s]);
      return s;
    }));
  }

  // ---- the Space tool -----------------------------------------------------------------------

  /** Closes the space being drawn: the program hears of it with the words inside as its name. */
  async function close() {
    const d = drawing;
    drawing = null;
    draw();
    const least = 3 / (state.viewport ? state.viewport.scale : 1);
    const points = (d ? d.points : []).filter((p, i, list) => i === 0 || Math.hypot(p[0] - list[i - 1][0], p[1] - list[i - 1][1]) >= least);
    if (points.length > 2 && Math.hypot(points[0][0] - points.at(-1)[0], points[0][1] - points.at(-1)[1]) < least) points.pop();
    if (points.length < 3) return;
    const words = textLines(await sheetRuns(state.doc, d.page))
      .filter((l) => namesRoom(l.text) && inside([(l.box[0] + l.box[2]) / 2, (l.box[1] + l.box[3]) / 2], points));
    const [space] = addMany([{ page: d.page, points, name: words.slice(0, 3).map((l) => l.text).join(" ") }]);
    post({ type: "spaceAdded", id: space.id, name: space.name });
  }

  ctx.toolHandlers.set("space", {
    down(p) {
      if (!drawing || drawing.page !== state.pageIndex) drawing = { page: state.pageIndex, points: [] };
      drawing.points.push(p);
      drawing.hover = p;
      draw();
    },
    move(p) { drawing.hover = p; draw(); },
    up() {},
    cancel() { drawing = null; draw(); },
  });
  marks.addEventListener("pointermove", (e) => {
    if (!drawing || ctx.tool.name !== "space") return;
    drawing.hover = ctx.toPdf(e);
    draw();
  });
  marks.addEventListener("dblclick", () => { if (drawing && ctx.tool.name === "space") close(); });
  window.addEventListener("keydown", (e) => {
    if (!drawing || ctx.tool.name !== "space" || !["Enter", "Escape", "Backspace"].includes(e.key)) return;
    e.preventDefault();
    e.stopImmediatePropagation();
    if (e.key === "Enter") close();
    else if (e.key === "Escape" || drawing.points.length < 2) { drawing = null; draw(); }
    else { drawing.points.pop(); draw(); }
  }, true);
  // Another tool put up ends the drawing under way (and shows or hides what only a tool shows).
  new MutationObserver(() => {
    if (ctx.tool.name !== "space") drawing = null;
    draw();
  })
    .observe(marks, { attributes: true, attributeFilter: ["data-tool"] });

  ctx.events.on("open", async (doc) => {
    drawing = null;
    told = "";
    let kept = null;
    try {
      kept = await keep.readKept(doc);
    } catch (error) {
      post({ type: "log", text: "kept spaces and links: " + ((error && error.message) || error) });
    }
    if (kept) keep.loadKept(model, kept);
    linkArea.opened(kept);
    rememberAll();
  });
  // The spaces go with their sheets.
  ctx.events.on("pages", () => model.pages.forEach((p, i) => (p.spaces || []).forEach((s) => { s.page = i; })));
  ctx.events.on("shown", ({ index }) => {
    if (drawing && drawing.page !== index) drawing = null;
    say();
    draw();
  });

  return {
    spaces: {
      /** Adds one space ({ page?, points, name?, colour? }); answers it, null when it has no
       *  outline. */
      add: (spec) => addMany([spec])[0] || null,
      addMany,
      /** The rooms found on sheets ({ pages }), proposed as spaces: [{ name, colour, area, label,
       *  covered, page, points }]. */
      fromRooms: async ({ pages } = {}) => {
        const out = [];
        for (const page of (Array.isArray(pages) ? pages : [state.pageIndex]).filter((i) => model.pages[i])) {
          const info = model.pages[page];
          for (const room of await findRooms(ctx, page)) {
            out.push({ name: room.name, colour: COLOURS[out.length % COLOURS.length], area: areaText(area(room.points), (info.scales || [])[0]),
              label: info.label || String(page + 1), covered: covered(room.points, sheet(page)), page, points: room.points });
          }
        }
        return out;
      },
      /** Puts a sheet's spaces on every other sheet that has none of their names, in the same
       *  place (one step); answers how many were made. */
      copyToAll: (page) => {
        const from = sheet(Number(page));
        const others = model.pages.map((_, i) => i).filter((i) => i !== Number(page));
        return edit("spaces", others, () => {
          let copied = 0;
          for (const i of others) {
            const names = new Set(sheet(i).map((s) => s.name));
            const copies = from.filter((s) => !names.has(s.name)).map((s) => ({ ...JSON.parse(JSON.stringify(s)), id: newId(), page: i }));
            if (copies.length) setSheet(i, [...sheet(i), ...copies]);
            copied += copies.length;
          }
          return copied;
        });
      },
      /** Removes a space; the markups in it lose its name. */
      remove: (id) => {
        const s = find(id);
        if (s) edit("spaces", [s.page], () => setSheet(s.page, sheet(s.page).filter((o) => o.id !== s.id)));
      },
      /** Renames a space; the markups in it take the new name. */
      rename: (id, name) => {
        const s = find(id), clean = String(name || "").trim();
        if (s && clean && clean !== s.name) edit("spaces", [s.page], () => setSheet(s.page, sheet(s.page).map((o) => (o.id === s.id ? { ...o, name: clean } : o))));
      },
      /** Shows or hides the spaces on the sheet (the Space tool shows them still). */
      setVisible: (on) => { visible = !!on; draw(); },
    },
    ...linkArea.api,
    ...regions.api(ctx, regionsLayer),
  };
}
