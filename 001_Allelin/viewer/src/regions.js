// Sheet Labels from Title Block (window.allelin.regionLabels, TitleBlockLabels.Page.cs): the user
// drags a box round the sheet number in the title block, then one round its title; the boxes are
// kept as shares of the sheet as seen ({ number, title }: [x0, y0, x1, y1] from the top left), so
// they fall in the same place on sheets of another size. Reading takes each sheet's text whose
// middle lies in a box; the labels are the number, the title or both; applying writes them as the
// PDF's page labels (and bookmarks named "Number - Title") through the document's sheets change
// (ctx.replaceDocument), so they are in the file that Save writes.

import { pageText } from "./hits.js";
import { ask } from "./pick.js";
import { sheetRuns } from "./rooms.js";

const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFArray, PDFDict, PDFHexString, PDFName, PDFNull, PDFNumber } = lib;

const SVG = "http://www.w3.org/2000/svg";
const name = (key) => PDFName.of(key);

/** The sheets a range names ("1-3, 5"; "" for every one), counted from 0, in order, each once. */
export function sheetsIn(range, count) {
  const text = String(range || "").trim();
  if (!text) return Array.from({ length: count }, (_, i) => i);
  const out = new Set();
  for (const part of text.split(/[,;\s]+/).filter(Boolean)) {
    const m = /^(\d+)(?:-(\d+))?$/.exec(part);
    if (!m) continue;
    const [a, b] = [Number(m[1]), Number(m[2] || m[1])].sort((x, y) => x - y);
    for (let n = Math.max(1, a); n <= Math.min(count, b); n++) out.add(n - 1);
  }
  return [...out].sort((x, y) => x - y);
}

/** The text of the runs whose middle, as a share of the sheet seen (`at(run)` → [fx, fy]), lies
 *  in a box; lines joined by a space. */
export function boxText(runs, box, at) {
  if (!Array.isArray(box)) return "";
  const within = runs.filter((run) => {
    const [fx, fy] = at(run);
    return fx >= box[0] && fx <= box[2] && fy >= box[1] && fy <= box[3];
  });
  return pageText(within).text.replace(/\s+/g, " ").trim();
}

/** A sheet's label in a format: "number", "title" or "numberTitle" (both, a space between). */
export function labelFor(row, format) {
  const number = String(row.number || "").trim(), title = String(row.title || "").trim();
  if (format === "number") return number;
  if (format === "title") return title;
  return [number, title].filter(Boolean).join(" ");
}

/** A sheet's label as it travels: its own text, or null for one numbered by its place. */
const ownLabel = (label, index) => (label && label !== String(index + 1) ? String(label) : null);

/** The /PageLabels ranges for the sheets' labels (text or null): [start, text or null (numbered
 *  from start + 1)]. */
export function labelRanges(labels) {
  const out = [];
  labels.forEach((text, i) => {
    if (text) out.push([i, text]);
    else if (i === 0 || labels[i - 1]) out.push([i, null]);
  });
  return out;
}

function writeLabels(pdf, labels) {
  const own = labels.map(ownLabel);
  if (!own.some(Boolean)) { pdf.catalog.delete(name("PageLabels")); return; }
  const nums = labelRanges(own).flatMap(([at, text]) => [at, pdf.context.obj(text ? { P: PDFHexString.fromText(text) } : { S: "D", St: at + 1 })]);
  pdf.catalog.set(name("PageLabels"), pdf.context.obj({ Nums: nums }));
}

/** Names bookmarks for sheets ([[index, title]]): with `rename`, a bookmark that goes to a whole
 *  sheet takes the name in place; the other sheets get a new bookmark at the end. Answers how many
 *  were named or made. */
function writeBookmarks(pdf, marks, rename) {
  const { context, catalog } = pdf;
  const pages = pdf.getPages();
  if (!catalog.has(name("Outlines"))) catalog.set(name("Outlines"), context.register(context.obj({ Type: "Outlines", Count: 0 })));
  const rootRef = catalog.get(name("Outlines")), root = context.lookup(rootRef, PDFDict);
  const wanted = new Map(marks);
  const items = [];
  const walk = (ref) => {
    for (let at = ref; at; ) {
      const item = context.lookup(at, PDFDict);
      items.push(item);
      walk(item.get(name("First")));
      at = item.get(name("Next"));
    }
  };
  walk(root.get(name("First")));
  let done = 0;
  if (rename) {
    for (const item of items) {
      const action = item.lookupMaybe(name("A"), PDFDict);
      const dest = item.lookupMaybe(name("Dest"), PDFArray) || (action && action.lookupMaybe(name("D"), PDFArray));
      if (!dest) continue;
      const index = pages.findIndex((p) => p.ref === dest.get(0));
      const fit = dest.lookup(1);
      const whole = fit === name("Fit") || fit === name("FitB") || (fit === name("XYZ") && [2, 3].every((k) => !dest.get(k) || dest.get(k) === PDFNull));
      if (!whole || !wanted.has(index)) continue;
      item.set(name("Title"), PDFHexString.fromText(wanted.get(index)));
      wanted.delete(index);
      done++;
    }
  }
  let last = root.get(name("Last"));
  for (const [index, title] of wanted) {
    const ref = context.register(context.obj({ Title: PDFHexString.fromText(title), Parent: rootRef, Dest: [pages[index].ref, name("Fit")] }));
    if (last) {
      context.lookup(last, PDFDict).set(name("Next"), ref);
      context.lookup(ref, PDFDict).set(name("Prev"), last);
    } else root.set(name("First"), ref);
    last = ref;
    done++;
  }
  if (last) root.set(name("Last"), last);
  let top = 0;
  for (let at = root.get(name("First")); at; at = context.lookup(at, PDFDict).get(name("Next"))) top++;
  root.set(name("Count"), PDFNumber.of(top));
  return done;
}

/** How many bookmarks an outline (pdf.js's) holds, at every depth. */
const countOutline = (items) => (items || []).reduce((n, item) => n + 1 + countOutline(item.items), 0);

export function api(ctx, layer) {
  const { model, state } = ctx;
  let shown = [];   // boxes drawn while picking: [x0, y0, x1, y1] shares of the sheet

  function draw() {
    const view = state.viewport;
    layer.replaceChildren(...(view ? shown : []).map(([x0, y0, x1, y1]) => {
      const node = document.createElementNS(SVG, "rect");
      for (const [k, v] of Object.entries({ x: x0 * view.width, y: y0 * view.height, width: (x1 - x0) * view.width, height: (y1 - y0) * view.height,
        fill: "rgba(251,140,0,0.12)", stroke: "#FB8C00", "stroke-width": 1.5 })) node.setAttribute(k, v);
      return node;
    }));
  }

  /** A box in PDF space of the shown sheet as shares of it seen. */
  function share(rect) {
    const view = state.viewport;
    const [a, b] = [ctx.toView([rect[0], rect[1]]), ctx.toView([rect[2], rect[3]])];
    return [Math.min(a[0], b[0]) / view.width, Math.min(a[1], b[1]) / view.height, Math.max(a[0], b[0]) / view.width, Math.max(a[1], b[1]) / view.height];
  }

  /** Asks for one box; the boxes so far stay drawn. */
  const askBox = (text, buttons) => ask(ctx, { text, buttons, box: true, show: (r) => { draw(); if (r) { shown.push(share(r)); draw(); shown.pop(); } } });

  ctx.events.on("shown", draw);

  const parse = (regions) => {
    try {
      const boxes = typeof regions === "string" ? JSON.parse(regions) : regions;
      return boxes && Array.isArray(boxes.number) ? boxes : null;
    } catch {
      return null;
    }
  };

  return {
    regionLabels: {
      /** The title block's boxes, dragged on the shown sheet ({ regions }: those kept before, to
       *  use again); answers them as text, null when given up. */
      pick: async (o = {}) => {
        const before = parse(o.regions);
        shown = before ? [before.number, before.title].filter(Boolean) : [];
        draw();
        try {
          const first = await askBox(before ? "Use the boxes drawn before, or drag a box round the sheet number again." : "Drag a box round the sheet number in the title block.",
            before ? [{ key: "keep", label: "Use These Boxes" }] : []);
          if (!first) return null;
          if (first.button) return JSON.stringify(before);
          shown = [share(first.rect)];
          draw();
          const second = await askBox("Now drag a box round the sheet title.", [{ key: "none", label: "No Title" }]);
          if (!second) return null;
          return JSON.stringify({ number: shown[0], ...(second.rect ? { title: share(second.rect) } : {}) });
        } finally {
          shown = [];
          draw();
        }
      },
      /** Reads the boxes on the sheets of a range ({ regions, range }): { rows: [{ index, number,
       *  title }], count, bookmarks } as JSON. */
      read: async (o = {}) => {
        const boxes = parse(o.regions);
        if (!boxes) throw new Error("Draw the boxes round the sheet number and title first.");
        const doc = state.doc, rows = [];
        for (const index of sheetsIn(o.range, state.pageCount)) {
          const view = (await doc.getPage(index + 1)).getViewport({ scale: 1 });
          const at = (run) => {
            const [x, y] = view.convertToViewportPoint(run.x + (Math.cos(run.a) * run.w) / 2 - Math.sin(run.a) * run.h * 0.35,
              run.y + (Math.sin(run.a) * run.w) / 2 + Math.cos(run.a) * run.h * 0.35);
            return [x / view.width, y / view.height];
          };
          const runs = await sheetRuns(doc, index);
          rows.push({ index, number: boxText(runs, boxes.number, at), title: boxText(runs, boxes.title, at) });
        }
        return JSON.stringify({ rows, count: state.pageCount, bookmarks: countOutline(await doc.getOutline()) });
      },
      /** The labels the rows make in a format ({ rows, format }): { rows: [{ index, label }] }. */
      preview: (o = {}) => JSON.stringify({ rows: (o.rows || []).map((row) => ({ index: row.index, label: labelFor(row, o.format) })) }),
      /** Writes the labels (and bookmarks) the rows make ({ rows, format, labels, bookmarks,
       *  replace }): { labels, kept, blank, bookmarks, failed } as JSON. */
      apply: async (o = {}) => {
        const labels = model.pages.map((p) => p.label || "");
        const done = { labels: 0, kept: 0, blank: 0, bookmarks: 0, failed: 0 };
        const marks = [];
        for (const row of o.rows || []) {
          const label = labelFor(row, o.format);
          if (!(row.index >= 0 && row.index < labels.length)) done.failed++;
          else if (!label) done.blank++;
          else {
            if (o.labels && labels[row.index] === label) done.kept++;
            else if (o.labels) { labels[row.index] = label; done.labels++; }
            if (o.bookmarks) marks.push([row.index, [row.number, row.title].map((t) => String(t || "").trim()).filter(Boolean).join(" - ")]);
          }
        }
        if (!done.labels && !marks.length) return JSON.stringify(done);
        const pdf = await ctx.editable();
        if (done.labels) writeLabels(pdf, labels);
        if (marks.length) done.bookmarks = writeBookmarks(pdf, marks, !!o.replace);
        // The sheets keep what the model holds on them besides their labels (spaces, links…), shown
        // again.
        const kept = model.pages.map(({ index, label, ...fields }) => fields);
        await ctx.replaceDocument(await pdf.save(), model.pages.map((_, i) => i), "labels", state.pageIndex);
        kept.forEach((fields, i) => Object.assign(model.pages[i], fields));
        await ctx.render();
        return JSON.stringify(done);
      },
    },
  };
}
