// Links on the sheets (window.allelin.links), as Links.cs reads them: { id, page, rect, markup?,
// border, colour, auto?, other?, target }, the target { kind: "page" | "view" | "url" | "file",
// page?, fit?, region?, view?, href?, file?, filePage? }. Kept on the model's sheets (keep.js),
// shown with the links the PDF itself brings (other: removable, not ours to edit), which are read
// from the open document and stay out of the model until the user makes one theirs. The Link
// tool drags a box ("linkDrawn"); with Select, a click on a link picks it ("linkSelection"), a
// double-click asks to edit it ("linkEdit"), Ctrl-click follows it, and the link under the
// pointer is named ("linkHover"). Following goes to a sheet or a view of this document, or asks
// the program to open an address or another file ("openLink"). Link Sheet References (autoLink)
// finds references such as "A-102" or "3/A-201" in the sheets' text and links them to the sheets
// (or the set's other files) they name.

import { bounds, union } from "./geometry.js";
import { newId } from "./marks.js";
import { hit } from "./overlay.js";
import { pageText, rectsFor } from "./hits.js";
import { ask, rectOf } from "./pick.js";
import { sheetRuns } from "./rooms.js";

const SVG = "http://www.w3.org/2000/svg";
const WIDTHS = { none: 0, thin: 1, thick: 3, dashed: 1 };

/** A sheet label as references are matched to it: no case, spaces or dashes ("a 101" is "A-101"). */
export const norm = (label) => String(label || "").toUpperCase().replace(/[\s-]/g, "");

/** Where a target goes, in words (the status band's "Link to …"). */
export function targetWords(target, labelOf) {
  const t = target || {};
  if (t.kind === "url") return t.href || "";
  if (t.kind === "file") return (t.file || "") + (Number(t.filePage) > 1 ? ", page " + t.filePage : "");
  return (t.kind === "view" ? "a view of " : "") + labelOf(Number(t.page) || 0);
}

// A token shaped as a sheet number (A-102, E1.01, S201), with a detail's number before it (3/A-201).
const TOKEN = /(?<![A-Za-z0-9.\-/])(\d{1,3}\s*\/\s*)?([A-Za-z]{1,3}[-.]?\d{1,4}(?:\.\d{1,3})?[A-Za-z]?)(?![A-Za-z0-9])/g;

/** The sheets references name, by norm(label) → index: each sheet by its label and by the sheet
 *  number the label begins with ("A-101 First Floor Plan" is "A-101" too); the first one keeps a name. */
export function sheetNames(labels) {
  const sheets = new Map();
  labels.forEach((label, i) => {
    const number = /^\s*([A-Za-z]{1,3}[-.]?\d{1,4}(?:\.\d{1,3})?[A-Za-z]?)(?![A-Za-z0-9])/.exec(label || "");
    for (const key of [label && norm(label), number && norm(number[1])]) if (key && !sheets.has(key)) sheets.set(key, i);
  });
  return sheets;
}

/**
 * The references a sheet's runs make to sheets: to this document's sheets (`sheets`: norm(label)
 * → index; the sheet's own number, `self`, is no reference) and to the set's other files
 * (`files`: norm(label) → file). Answers { links: [{ rect, target, external }], unmatched }: the
 * references to a sheet that neither names, counted when they read as one (after "see", or a
 * detail's number before them).
 */
export function references(runs, sheets, files, self) {
  const { text, spans } = pageText(runs);
  const links = [];
  let unmatched = 0;
  for (const match of text.matchAll(TOKEN)) {
    const key = norm(match[2]);
    const rects = rectsFor(spans, match.index, match.index + match[0].length);
    if (!rects.length) continue;
    const rect = union(rects);
    if (sheets.has(key)) {
      if (sheets.get(key) !== self) links.push({ rect, target: { kind: "page", page: sheets.get(key), fit: "page" }, external: false });
    } else if (files.has(key)) {
      links.push({ rect, target: { kind: "file", file: files.get(key), filePage: 1 }, external: true });
    } else if (match[1] || /\bsee\s*$/i.test(text.slice(Math.max(0, match.index - 8), match.index))) unmatched++;
  }
  return { links, unmatched };
}

/** Links after a change of the sheets (`order`: for each new sheet, the old one it was): a link to
 *  a sheet of this document follows that sheet; one to a sheet taken out goes. */
export function retarget(links, order) {
  const inside = (l) => l.target && (l.target.kind === "page" || l.target.kind === "view");
  const to = (l) => order.indexOf(Number(l.target.page) || 0);
  return links.filter((l) => !inside(l) || to(l) >= 0).map((l) => (inside(l) ? { ...l, target: { ...l.target, page: to(l) } } : l));
}

/** The share of box b that box a covers. */
const covers = (a, b) => {
  const w = Math.min(a[2], b[2]) - Math.max(a[0], b[0]), h = Math.min(a[3], b[3]) - Math.max(a[1], b[1]);
  return w > 0 && h > 0 ? (w * h) / ((b[2] - b[0]) * (b[3] - b[1]) || 1) : 0;
};

/** A PDF text string as pdf.js hands a file's name over: UTF-16 after its mark, else as it is. */
const pdfText = (s) => (s.startsWith("\xFE\xFF")
  ? String.fromCharCode(...Array.from({ length: (s.length - 2) >> 1 }, (_, i) => (s.charCodeAt(2 + 2 * i) << 8) | s.charCodeAt(3 + 2 * i))) : s);

/** What a link annotation of the PDF (pdf.js's data) goes to, as a target. */
export async function pdfTarget(doc, a) {
  if (a.dest) {
    const dest = typeof a.dest === "string" ? await doc.getDestination(a.dest) : a.dest;
    const page = dest && dest[0] ? (typeof dest[0] === "number" ? dest[0] : await doc.getPageIndex(dest[0]).catch(() => 0)) : 0;
    return { kind: "page", page, fit: "page" };
  }
  const href = a.unsafeUrl || a.url || "";
  if (/^[a-z][a-z0-9+.-]*:/i.test(href)) return { kind: "url", href };
  const at = href.indexOf("#"), rest = at < 0 ? "" : href.slice(at + 1);
  const page = /^\[\s*(\d+)/.exec(rest);
  return { kind: "file", file: pdfText(at < 0 ? href : href.slice(0, at)), filePage: page ? Number(page[1]) + 1 : 1 };
}

/** The links' part of the page: its functions (api), and what the spaces module calls: draw()
 *  into `layer` (an SVG group over the sheet), opened(kept) once a document is in. */
export function area(ctx, layer) {
  const { model, state, post } = ctx;
  const marks = document.getElementById("marks");
  let visible = true, selected = null, hovered = null, dragged = null;
  const ours = new Set();             // pdf.js ids ("12R") of the annotations an earlier Save wrote
  const read = new WeakMap();         // document → sheet → the links the PDF brings there

  /** A sheet's links: the PDF's own (those not gone), then the model's. */
  const mine = (i) => (model.pages[i] && model.pages[i].links) || [];
  const theirs = (i) => {
    const out = new Set((model.pages[i] && model.pages[i].gone) || []);
    return ((read.get(state.doc) || new Map()).get(i) || []).filter((l) => !out.has(l.ref));
  };
  const sheet = (i) => [...theirs(i), ...mine(i)];
  const find = (id) => model.pages.flatMap((_, i) => sheet(i)).find((l) => l.id === id) || null;
  const labelOf = (i) => (model.pages[i] && model.pages[i].label) || "Sheet " + (i + 1);
  const setSheet = (i, list) => { model.pages[i].links = list; };
  const gone = (link) => { model.pages[link.page].gone = [...(model.pages[link.page].gone || []), link.ref]; };

  /** One step of the links (the model's); the program hears the document changed. */
  function edit(reason, fn) {
    const answer = model.change(reason, fn);
    post({ type: "links", dirty: true });
    if (selected) post({ type: "linkSelection", link: find(selected) });
    draw();
    return answer;
  }

  // ---- drawing ----------------------------------------------------------------------------

  const rectIn = (r) => {
    const [a, b] = [ctx.toView([r[0], r[1]]), ctx.toView([r[2], r[3]])];
    return { x: Math.min(a[0], b[0]), y: Math.min(a[1], b[1]), width: Math.abs(b[0] - a[0]), height: Math.abs(b[1] - a[1]) };
  };
  const box = (r, attrs) => {
    const node = document.createElementNS(SVG, "rect");
    for (const [k, v] of Object.entries({ ...rectIn(r), ...attrs })) node.setAttribute(k, v);
    return node;
  };

  function draw() {
    if (!state.viewport) return;
    const scale = state.viewport.scale;
    // Hidden frames show while the Link tool is up; the link under the pointer and the one
    // picked show always.
    const frames = visible || ctx.tool.name === "link";
    const shown = sheet(state.pageIndex).filter((l) => frames || l.id === hovered || l.id === selected);
    layer.replaceChildren(
      ...shown.map((l) => box(l.rect, {
        fill: l.id === hovered ? l.colour || "#1E64C8" : "none", "fill-opacity": 0.12,
        stroke: l.colour || "#1E64C8", "stroke-width": (WIDTHS[l.border] ?? 1) * scale, ...(l.border === "dashed" ? { "stroke-dasharray": `${3 * scale} ${2 * scale}` } : {}),
      })),
      ...shown.filter((l) => l.id === selected).map((l) => box(l.rect, { fill: "none", stroke: "#1a73e8", "stroke-width": 1, "stroke-dasharray": "4 3" })),
      ...(dragged ? [box(dragged, { fill: "rgba(26,115,232,0.1)", stroke: "#1a73e8", "stroke-width": 1 })] : []));
  }

  // ---- the sheet's own links --------------------------------------------------------------

  /** Reads the links the PDF brings on a sheet, once a document: those an earlier Save wrote are
   *  ours (the kept file has them); the others are the PDF's own (`other`). */
  async function readOwn(index) {
    const doc = state.doc;
    if (!read.has(doc)) read.set(doc, new Map());
    if (read.get(doc).has(index)) return;
    read.get(doc).set(index, []);
    const annots = await (await doc.getPage(index + 1)).getAnnotations();
    const own = [];
    for (const a of annots) {
      if (a.subtype !== "Link" || ours.has(a.id)) continue;
      const colour = a.color ? "#" + [...a.color].map((c) => c.toString(16).padStart(2, "0")).join("").toUpperCase() : "#1E64C8";
      own.push({ id: "pdf" + a.id, page: index, rect: a.rect, border: a.borderStyle && a.borderStyle.width ? "thin" : "none", colour, other: true, ref: a.id, target: await pdfTarget(doc, a) });
    }
    read.get(doc).set(index, own);
    if (own.length && state.doc === doc) draw();
  }

  // ---- the pointer ------------------------------------------------------------------------

  /** The link under a pointer event, the topmost. */
  function linkAt(e) {
    if (!state.viewport) return null;
    const [x, y] = ctx.toPdf(e), reach = 2 / state.viewport.scale;
    return [...sheet(state.pageIndex)].reverse().find((l) => x >= l.rect[0] - reach && x <= l.rect[2] + reach && y >= l.rect[1] - reach && y <= l.rect[3] + reach) || null;
  }
  const markupAt = (e) => {
    const p = ctx.toPdf(e);
    return model.onPage(state.pageIndex).some((m) => ctx.visible(m) && hit(m, p, 3 / state.viewport.scale));
  };
  function choose(link) {
    if ((link && link.id) === selected) return;
    selected = link ? link.id : null;
    if (link) model.select([]);
    post({ type: "linkSelection", link });
    draw();
  }

  ctx.paper.addEventListener("pointerdown", (e) => {
    if (ctx.tool.name !== "select" || e.button) return;
    const link = linkAt(e);
    if (link && (e.ctrlKey || e.metaKey)) {
      e.stopPropagation();
      ctx.moved(() => follow(link.id));
    } else if (link && !markupAt(e)) {
      e.stopPropagation();
      choose(link);
    } else choose(null);
  }, true);
  marks.addEventListener("dblclick", (e) => {
    const link = ctx.tool.name === "select" && linkAt(e);
    if (link && !link.other && !markupAt(e)) post({ type: "linkEdit", link });
  });
  marks.addEventListener("pointermove", (e) => {
    const link = linkAt(e);
    if ((link && link.id) === hovered) return;
    hovered = link ? link.id : null;
    marks.style.cursor = link && ctx.tool.name === "select" ? "pointer" : "";
    post({ type: "linkHover", text: link ? targetWords(link.target, labelOf) : "" });
    draw();
  });
  window.addEventListener("keydown", (e) => {
    if (!selected || !(e.key === "Delete" || e.key === "Backspace") || model.selection.length || /^(INPUT|TEXTAREA|SELECT)$/.test(e.target.tagName || "")) return;
    e.preventDefault();
    remove();
  }, true);

  let from = null;
  ctx.toolHandlers.set("link", {
    down(p) { from = p; dragged = rectOf(p, p); draw(); },
    move(p) { dragged = rectOf(from, p); draw(); },
    up(p) {
      const rect = rectOf(from, p), least = 4 / state.viewport.scale;
      dragged = null;
      draw();
      if (rect[2] - rect[0] < least || rect[3] - rect[1] < least) return;
      post({ type: "linkDrawn", page: state.pageIndex, rect });
      if (!ctx.tool.sticky) window.allelin.setTool("select");
    },
    cancel() { dragged = null; draw(); },
  });

  // A link drawn over a markup keeps to it as it moves; a markup picked ends a link's picking.
  model.on((event) => {
    if (event.reason === "selection") {
      if (model.selection.length && selected) choose(null);
      return;
    }
    const ids = new Set(event.ids);
    for (const l of model.pages.flatMap((p) => p.links || [])) {
      const m = l.markup && ids.has(l.markup) && model.get(l.markup);
      if (m && m.page === l.page) l.rect = bounds(m);
    }
    draw();
  });

  // The links go with their sheets; a link to a sheet of this document follows that sheet (one to
  // a sheet taken out goes). An undo brings the sheets back with their links as they were; a
  // change of the sheets, or its redo, brings them as it left them, their targets still to follow.
  ctx.events.on("pages", ({ order, reason }) => model.pages.forEach((p, i) => {
    if (!p.links) return;
    if (reason !== "undo") p.links = retarget(p.links, order);
    for (const l of p.links) l.page = i;
  }));

  ctx.events.on("shown", ({ index }) => {
    hovered = null;
    if (selected && !sheet(index).some((l) => l.id === selected)) choose(null);
    readOwn(index).catch((error) => post({ type: "log", text: "links: " + ((error && error.message) || error) }));
  });

  // ---- following ----------------------------------------------------------------------------

  /** Scrolls the view so the sheet's PDF point p is at (fx, fy) of the view (fractions). */
  function scrollTo(p, fx, fy) {
    const [vx, vy] = ctx.toView(p), sheetBox = ctx.canvas.getBoundingClientRect(), host = ctx.view.getBoundingClientRect();
    ctx.view.scrollLeft += sheetBox.left + vx - host.left - fx * ctx.view.clientWidth;
    ctx.view.scrollTop += sheetBox.top + vy - host.top - fy * ctx.view.clientHeight;
  }

  /** Follows a link: to a sheet (whole, its width or a region) or a view of this document, or the
   *  program opens the address or the other file. */
  async function follow(id) {
    const link = find(id);
    const t = (link && link.target) || {};
    if (!link) return;
    if (t.kind === "url") { post({ type: "openLink", href: t.href || "" }); return; }
    if (t.kind === "file") { post({ type: "openLink", file: t.file || "", filePage: Math.max(1, Number(t.filePage) || 1) }); return; }
    const allelin = window.allelin;
    await allelin.goTo(Number(t.page) || 0);
    if (t.kind === "view" && t.view) {
      await allelin.zoomTo(t.view.zoom);
      scrollTo([t.view.x, t.view.y], 0, 0);
    } else if (t.fit === "region" && Array.isArray(t.region)) {
      const r = rectIn(t.region);
      await allelin.zoomTo(state.zoom * 0.9 * Math.min(ctx.view.clientWidth / (r.width || 1), ctx.view.clientHeight / (r.height || 1)));
      scrollTo([(t.region[0] + t.region[2]) / 2, (t.region[1] + t.region[3]) / 2], 0.5, 0.5);
    } else if (t.fit === "width") await allelin.fitWidth();
    else await allelin.fit();
  }

  /** Removes the picked link (one step); a link the PDF brought goes from it at the next Save. */
  function remove() {
    const link = find(selected);
    if (!link) return 0;
    choose(null);
    edit("link", () => {
      if (link.other) gone(link);
      else setSheet(link.page, mine(link.page).filter((l) => l.id !== link.id));
    });
    return 1;
  }
  ctx.removeLink = remove;

  /** A link's fields from a spec ({ page, rect, border, colour, target, markup? }). */
  const fields = (spec) => Object.fromEntries(["page", "rect", "border", "colour", "target", "markup"].filter((k) => spec[k] !== undefined).map((k) => [k, spec[k]]));

  /** Link Sheet References: the references on every sheet linked to the sheets and files they
   *  name (one step), those made before by it replaced unless they were edited since. Answers
   *  { links, external, unmatched } as JSON. */
  async function autoLink({ external } = {}) {
    const sheets = sheetNames(model.pages.map((p) => p.label)), files = new Map(Object.entries(external || {}).map(([label, file]) => [norm(label), String(file)]));
    const found = [];
    let unmatched = 0;
    for (let i = 0; i < model.pages.length; i++) {
      const refs = references(await sheetRuns(state.doc, i), sheets, files, i);
      found.push(refs.links.map((l) => ({ ...l, page: i })));
      unmatched += refs.unmatched;
    }
    let made = 0, outside = 0;
    edit("autoLink", () => found.forEach((list, i) => {
      const kept = mine(i).filter((l) => !l.auto);
      const fresh = list.filter((f) => ![...theirs(i), ...kept].some((l) => covers(l.rect, f.rect) > 0.5)).map((f) => ({
        id: newId(), page: i, rect: f.rect, border: "thin", colour: "#1E64C8", auto: true, target: f.target,
      }));
      made += fresh.length;
      outside += fresh.filter((l) => l.target.kind === "file").length;
      setSheet(i, [...kept, ...fresh]);
    }));
    post({ type: "autoLinked" });
    return JSON.stringify({ links: made, external: outside, unmatched });
  }

  return {
    draw,
    /** Takes the kept file's links as ours (their annotations are no links of the PDF's own). */
    opened(kept) {
      ours.clear();
      for (const ref of Object.values((kept && kept.annots) || {})) ours.add(ref);
      selected = hovered = null;
    },
    api: {
      links: {
        /** Adds a link from the link dialog's spec; the page draws it. */
        add: (spec) => edit("link", () => {
          const link = { id: newId(), page: state.pageIndex, border: "thin", colour: "#1E64C8", ...fields(spec || {}) };
          setSheet(link.page, [...mine(link.page), link]);
          return link.id;
        }),
        /** Changes a link (the dialog's spec, or the inspector's border and colour): it is then
         *  the user's, no longer Link Sheet References'; a link the PDF brought becomes ours. */
        update: (id, patch) => {
          const link = find(id);
          if (!link) return;
          edit("link", () => {
            const next = { ...link, ...fields(patch || {}) };
            delete next.auto;
            if (link.other) {
              delete next.other;
              delete next.ref;
              gone(link);
            }
            setSheet(link.page, mine(link.page).filter((l) => l.id !== id));
            setSheet(next.page, [...mine(next.page), next]);
          });
        },
        /** Starts a link over a markup: the program hears linkDrawn with the markup's box. */
        drawFor: (markupId) => {
          const m = model.get(markupId);
          if (m) post({ type: "linkDrawn", page: m.page, rect: bounds(m), markup: m.id });
        },
        /** Lets the user pick a region or a view on a sheet for the link dialog ("linkTarget"). */
        pick: async (what, page) => {
          await window.allelin.goTo(page);
          if (what === "region") {
            const answer = await ask(ctx, { text: "Drag a box round the part of the sheet the link should show.", box: true, show: (r) => { dragged = r; draw(); } });
            post({ type: "linkTarget", what, page: state.pageIndex, ...(answer ? { rect: answer.rect } : {}) });
            return;
          }
          const answer = await ask(ctx, { text: "Pan and zoom to the view the link should show.", buttons: [{ key: "view", label: "Use This View" }] });
          const host = ctx.view.getBoundingClientRect();
          const [x, y] = ctx.toPdf({ clientX: host.left, clientY: host.top });
          post({ type: "linkTarget", what: "view", page: state.pageIndex, ...(answer ? { view: { zoom: state.zoom, x, y } } : {}) });
        },
        follow: (id) => ctx.moved(() => follow(id)),
        remove,
        /** Shows or hides the links' frames on the sheet (the links still follow). */
        setVisible: (on) => { visible = !!on; draw(); },
      },
      autoLink,
    },
  };
}
