// Sheet Labels from Title Block (window.allelin.regionLabels, TitleBlockLabels.Page.cs): the user
// drags a box round the sheet number in the title block, then one round its title; the boxes are
// kept as shares of the sheet as seen ({ number, title }: [x0, y0, x1, y1] from the top left), so
// they fall in the same place on sheets of another size. Reading takes each sheet's text whose
// middle lies in a box; the labels are the number, the title or both; applying names the sheets
// with them through the outline area (ctx.relabel: one undo step) and adds bookmarks named
// "Number - Title" to its outline (setOutline), both of which Save writes into the PDF.

import { pageText } from "./hits.js";
import { ask } from "./pick.js";
import { sheetRuns } from "./rooms.js";

const SVG = "http://www.w3.org/2000/svg";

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

const kids = (item) => item.children || item.items || [];

/** Names bookmarks for sheets ([[index, title]]) in an outline's items (the sidebar's, changed in
 *  place): with `rename`, a bookmark that goes to a whole sheet takes the name in place; the other
 *  sheets get a new bookmark at the end. Answers how many were named or made. */
export function nameBookmarks(items, marks, rename) {
  const wanted = new Map(marks);
  let done = 0;
  const walk = (list) => list.forEach((item) => {
    const [fit, left, top] = Array.isArray(item.dest) ? item.dest : ["Fit"];
    const whole = fit === "Fit" || fit === "FitB" || (fit === "XYZ" && left == null && top == null);
    if (rename && whole && wanted.has(item.page)) {
      item.title = wanted.get(item.page);
      wanted.delete(item.page);
      done++;
    }
    walk(kids(item));
  });
  walk(items);
  for (const [page, title] of wanted) items.push({ title, page, dest: ["Fit"], open: false, children: [] });
  return done + wanted.size;
}

/** How many bookmarks an outline's items hold, at every depth. */
const countOutline = (items) => items.reduce((n, item) => n + 1 + countOutline(kids(item)), 0);

export function api(ctx, layer) {
  const { model, state, post } = ctx;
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
        return JSON.stringify({ rows, count: state.pageCount, bookmarks: countOutline(JSON.parse(await window.allelin.outline())) });
      },
      /** The labels the rows make in a format ({ rows, format }): { rows: [{ index, label }] }. */
      preview: (o = {}) => JSON.stringify({ rows: (o.rows || []).map((row) => ({ index: row.index, label: labelFor(row, o.format) })) }),
      /** Names the sheets (and bookmarks them) as the rows say ({ rows, format, labels, bookmarks,
       *  replace }): { labels, kept, blank, bookmarks, failed } as JSON. */
      apply: async (o = {}) => {
        const done = { labels: 0, kept: 0, blank: 0, bookmarks: 0, failed: 0 };
        const labels = [], marks = [];
        for (const row of o.rows || []) {
          const label = labelFor(row, o.format), page = Number.isInteger(row.index) && model.pages[row.index];
          if (!page) done.failed++;
          else if (!label) done.blank++;
          else {
            if (o.labels && (page.label || "") === label) done.kept++;
            else if (o.labels) { labels.push([row.index, { label }]); done.labels++; }
            if (o.bookmarks) marks.push([row.index, [row.number, row.title].map((t) => String(t || "").trim()).filter(Boolean).join(" - ")]);
          }
        }
        if (labels.length) ctx.relabel(labels);
        if (marks.length) {
          const items = JSON.parse(await window.allelin.outline());
          done.bookmarks = nameBookmarks(items, marks, !!o.replace);
          window.allelin.setOutline(items);
          post({ type: "outline" });
        }
        return JSON.stringify(done);
      },
    },
  };
}
