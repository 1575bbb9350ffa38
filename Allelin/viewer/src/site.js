// Site items and the site report (window.allelin.siteItem, siteReport, siteVisit; SitePhotos.cs,
// MainWindow.SiteReport.cs). A site item is a numbered callout ("Site Item", its number from the
// "Site Item" sequence) pointing at a spot of the sheet, with its note (`label`), status, who is
// responsible, its photos and the site visit (the day) it was placed on. The Site Item tool
// (armed from the Site Visits panel) holds the spot clicked and tells the program ("siteItemAt"),
// which asks for the note, status and photos and makes the item (create) or drops it (cancel).
// The Site Visits panel lists the visits with their items, edits them, asks the program for
// photos ("siteVisitPhotos") and for a visit's field report ("fieldReportExport"). The site
// report is a PDF of its own: a cover, a block per item (its place on the sheet, its photos), and
// a summary.

import { Report, putExport, today } from "./report.js";
import { label as sequenceLabel, define } from "./sequences.js";
import { store, jpeg } from "./photos.js";
import { isOpen } from "./rfi.js";
import { panel, button, el } from "./panel.js";

export const SUBJECT = "Site Item";

/** Whether a markup is a site item (as ShowPhotoRows tells one). */
export const isSiteItem = (m) => m.subject === SUBJECT && !!m.sequence && typeof m.sequence === "object";

const number = (m) => Number((m.sequence || {}).value) || 0;

/** The items a report covers (SiteReportOptions: scope "all", "list" with its ids, "selection",
 *  or "visit" with its day; resolved ones only when asked), by number. */
export function reportItems(markups, o, selection = []) {
  const ids = new Set(o.scope === "list" ? o.ids || [] : o.scope === "selection" ? selection : []);
  return markups.filter(isSiteItem)
    .filter((m) => (o.scope === "list" || o.scope === "selection" ? ids.has(m.id) : o.scope === "visit" ? m.visit === o.visit : true))
    .filter((m) => o.includeResolved !== false || isOpen(m.status))
    .sort((a, b) => number(a) - number(b));
}

/** Items in the report's groups: by sheet (in the sheets' order), status (open first), visit
 *  (earliest first), or one group; [{ title, items }]. */
export function groups(items, by, pages) {
  if (by === "none") return items.length ? [{ title: "", items }] : [];
  const keyOf = { sheet: (m) => m.page, status: (m) => m.status || "Open", visit: (m) => m.visit || "" }[by] || ((m) => m.page);
  const titleOf = {
    sheet: (k) => "Sheet " + ((pages[k] || {}).label || String(k + 1)),
    status: (k) => k,
    visit: (k) => (k ? "Site visit " + k : "No visit"),
  }[by] || ((k) => "Sheet " + ((pages[k] || {}).label || String(k + 1)));
  const keys = [...new Set(items.map(keyOf))].sort((a, b) => (by === "status"
    ? (isOpen(b) - isOpen(a)) || String(a).localeCompare(String(b))
    : by === "visit" ? String(a).localeCompare(String(b)) : a - b));
  return keys.map((k) => ({ title: titleOf(k), items: items.filter((m) => keyOf(m) === k) }));
}

/** Photos a row the report lays out for a photo size. */
export const perRow = (size) => ({ small: 3, large: 1 }[size] || 2);

/** Where a site item points: its leader's tip, else the middle of its box. */
export function spotOf(m) {
  const g = m.geometry || {};
  if (Array.isArray(g.leaders) && g.leaders[0]) return g.leaders[0][0];
  const r = g.rect || [0, 0, 0, 0];
  return [(r[0] + r[2]) / 2, (r[1] + r[3]) / 2];
}

/**
 * The site report as a PDF: a cover (title, project, day, who, weather, attendees, notes, counts),
 * then a block per item in its group (its number, status, sheet, note, who is responsible, its
 * place on the sheet as `locate(m)` draws it (JPEG bytes, or null), its photos), then a summary
 * table. Answers { bytes, items, photos, pages }.
 */
export async function reportPdf(lib, markups, pages, o, name, day, selection = [], locate = async () => null) {
  const items = reportItems(markups, o, selection);
  const pdf = await lib.PDFDocument.create();
  const title = o.title || "Site Report";
  pdf.setTitle(title);
  if (o.author) pdf.setAuthor(o.author);
  const r = await new Report(lib, pdf, { paper: o.pageSize, footer: [title, o.project || name].filter(Boolean).join(" · ") }).start();
  const sheetOf = (m) => (pages[m.page] || {}).label || String(m.page + 1);
  const photoCount = items.reduce((n, m) => n + (Array.isArray(m.photos) ? m.photos.filter((p) => store.has(p.ref)).length : 0), 0);
  const open = items.filter((m) => isOpen(m.status)).length;

  r.gap(r.size[1] / 5);
  r.text(title, { size: 28, bold: true, after: 10 });
  r.text(o.project || name, { size: 16, after: 6 });
  r.text([day, o.author && "By " + o.author, o.firm].filter(Boolean).join(" · "), { size: 11, color: [0.3, 0.3, 0.3], after: 18 });
  for (const [head, value] of [["Weather", o.weather], ["Attendees", o.attendees], ["Notes", o.notes]]) {
    if (value) { r.text(head, { size: 10, bold: true, after: 0 }); r.text(value, { size: 10, after: 8 }); }
  }
  r.text(`${items.length} ${items.length === 1 ? "item" : "items"} (${open} open, ${items.length - open} resolved), ${photoCount} ${photoCount === 1 ? "photo" : "photos"}.`, { size: 10 });

  const embedded = new Map();
  let photos = 0;
  if (items.length) r.addPage();
  for (const group of groups(items, o.groupBy, pages)) {
    if (group.title) { r.gap(6); r.text(group.title, { size: 13, bold: true }); }
    for (const m of group.items) {
      r.rule();
      r.text([`Item ${sequenceLabel(m.sequence)}`, m.status || "Open", "Sheet " + sheetOf(m)].join(" · "), { size: 10.5, bold: true });
      if (m.label) r.text(m.label, { size: 10 });
      const by = [m.responsible && "Responsible: " + m.responsible, m.visit && "Visit " + m.visit, m.author && "By " + m.author].filter(Boolean).join(" · ");
      if (by) r.text(by, { size: 8.5, color: [0.35, 0.35, 0.35] });
      const where = await locate(m);
      if (where) r.pictures([{ image: await pdf.embedJpg(where), caption: "Where it is on sheet " + sheetOf(m) }], 2);
      const shown = [];
      for (const p of Array.isArray(m.photos) ? m.photos : []) {
        const kept = store.get(p.ref);
        if (kept && !embedded.has(p.ref)) embedded.set(p.ref, await pdf.embedJpg(kept.bytes));
        if (kept) photos++;
        shown.push({ image: kept ? embedded.get(p.ref) : null, caption: p.caption || "" });
      }
      if (shown.length) r.pictures(shown, perRow(o.photoSize));
    }
  }

  if (items.length) {
    r.gap(10);
    r.text("Summary", { size: 13, bold: true });
    r.table([{ title: "Item", share: 0.6 }, { title: "Sheet", share: 0.8 }, { title: "Status", share: 0.9 }, { title: "Note", share: 3 }, { title: "Responsible", share: 1.4 }, { title: "Photos", share: 0.6 }],
      items.map((m) => [sequenceLabel(m.sequence), sheetOf(m), m.status || "Open", m.label || "", m.responsible || "", String(Array.isArray(m.photos) ? m.photos.length : 0)]));
  } else r.text("No site items to report.");
  const count = r.end();
  return { bytes: await pdf.save(), items: items.length, photos, pages: count };
}

export function api(ctx) {
  const { model, post, state } = ctx;
  let pending = null;       // { page, at } the Site Item tool holds for the program
  let options = { statuses: ["Open"], photos: true };
  const marker = el("div");
  marker.style.cssText = "position:absolute;width:14px;height:14px;margin:-7px 0 0 -7px;border-radius:50%;border:2px solid #e00000;background:rgba(224,0,0,.25);pointer-events:none;z-index:1";
  marker.hidden = true;
  ctx.paper.appendChild(marker);

  const sheetOf = (page) => (model.pages[page] || {}).label || String(page + 1);
  /** The number the next site item takes, as its text. */
  const nextLabel = () => {
    const known = JSON.parse(window.allelin.sequence.list()).find((s) => s.key === SUBJECT);
    return sequenceLabel({ ...define({ name: SUBJECT }), ...(known || {}), value: known ? known.next : 1 });
  };

  function showMarker() {
    marker.hidden = !pending || pending.page !== state.pageIndex || !state.viewport;
    if (marker.hidden) return;
    const [x, y] = ctx.toView(pending.at), sheet = ctx.canvas;
    marker.style.left = sheet.offsetLeft + x + "px";
    marker.style.top = sheet.offsetTop + y + "px";
  }
  ctx.events.on("shown", showMarker);
  ctx.events.on("open", () => { pending = null; showMarker(); });

  // The Site Item tool: a click holds the spot and asks the program for the rest.
  ctx.toolHandlers.set("siteItem", {
    down() {},
    move() {},
    up(pt) {
      pending = { page: state.pageIndex, at: pt };
      showMarker();
      window.allelin.setTool("select");
      post({ type: "siteItemAt", page: pending.page, x: pt[0], y: pt[1], label: nextLabel(), sheet: sheetOf(pending.page) });
    },
    cancel() {},
  });

  /** The callout of a new site item: its leader from the spot to a box holding its number. */
  function item(o) {
    const at = [Number(o.at[0]), Number(o.at[1])];
    const style = { ...(ctx.toolLook ? ctx.toolLook("callout") : {}), align: "center", valign: "middle" };
    const { sequence, contents } = ctx.sequenceNext({ name: SUBJECT });
    const h = (Number(style.fontSize) || 12) * 1.2 + 2 * (Number(style.margin) || 4) + 2;
    const w = Math.max(h, contents.length * (Number(style.fontSize) || 12) * 0.6 + 2 * (Number(style.margin) || 4) + 4);
    const knee = [at[0] + 24, at[1] + 24];
    const geometry = { rect: [knee[0], knee[1] - h / 2, knee[0] + w, knee[1] + h / 2], leaders: [[at, knee]] };
    return model.make("callout", Number(o.page), geometry, style, {
      subject: SUBJECT, contents, sequence, label: String(o.note || ""), status: String(o.status || "Open"),
      visit: today(), photos: Array.isArray(o.photos) ? o.photos.filter((p) => p && store.has(p.ref)).map((p) => ({ ref: p.ref, name: p.name || "", caption: p.caption || "" })) : [],
    });
  }

  /** A site item's place on its sheet: the part of the sheet round its spot, drawn by pdf.js with
   *  a ring at the spot, as JPEG bytes. */
  async function locate(m) {
    const page = await state.doc.getPage(m.page + 1);
    const scale = 2, w = 360 * scale, h = 240 * scale;
    const [cx, cy] = page.getViewport({ scale }).convertToViewportPoint(...spotOf(m));
    return jpeg(w, h, async (g) => {
      await page.render({ canvasContext: g, viewport: page.getViewport({ scale, offsetX: w / 2 - cx, offsetY: h / 2 - cy }) }).promise;
      g.strokeStyle = "#e00000";
      g.lineWidth = 4;
      g.beginPath();
      g.arc(w / 2, h / 2, 18, 0, 2 * Math.PI);
      g.stroke();
      g.strokeRect(1, 1, w - 2, h - 2);
    }, 0.85);
  }

  // ---- the Site Visits panel -----------------------------------------------------------

  const visits = panel("Site Visits", post);
  let editing = false;

  function render() {
    if (!visits.open || editing) return;
    const body = visits.body;
    body.replaceChildren();
    const place = button("Place Site Item", () => window.allelin.setTool("siteItem"));
    place.title = "Click the spot on the sheet; then give its note, status and photos";
    body.append(el("div", "", "row"));
    body.lastChild.append(place);
    const items = model.markups.filter(isSiteItem);
    if (!items.length) body.append(el("p", "No site items yet. Place one on the sheet, and it joins today's visit.", "muted"));
    for (const group of groups(items, "visit", model.pages).reverse()) {
      const day = group.items[0].visit || "";
      const head = el("h3", `${group.title} · ${group.items.length} ${group.items.length === 1 ? "item" : "items"}`);
      const report = button("Field Report…", () => post({
        type: "fieldReportExport", name: `Field Report ${day || today()}.pdf`,
        options: { scope: "visit", visit: day, title: "Field Report", project: (state.name || "").replace(/\.pdf$/i, ""), groupBy: "sheet", includeResolved: true, pageSize: "letter", photoSize: "medium", ...(options.firm ? { firm: options.firm } : {}) },
      }));
      body.append(head, report);
      for (const m of group.items) body.append(row(m));
    }
  }

  function row(m) {
    const box = el("div", "", "item");
    const line = el("div", "", "row");
    const go = button(`${sequenceLabel(m.sequence)} · ${sheetOf(m.page)}`, async () => { await ctx.goTo(m.page); model.select([m.id]); });
    go.title = "Show it on its sheet";
    const status = el("select");
    for (const s of [...new Set([...(options.statuses || ["Open"]), m.status || "Open"])]) status.append(new Option(s, s, false, s === (m.status || "Open")));
    status.addEventListener("change", () => model.update(m.id, (x) => { x.status = status.value; }));
    line.append(go, status);
    const count = Array.isArray(m.photos) ? m.photos.length : 0;
    if (options.photos !== false) {
      const photos = button(`Photos… (${count})`, () => post({ type: "siteVisitPhotos", id: m.id }));
      photos.disabled = !!m.locked;
      line.append(photos);
    }
    const field = (value, placeholder, key) => {
      const input = el("input");
      input.value = value || "";
      input.placeholder = placeholder;
      input.style.width = "100%";
      input.disabled = !!m.locked;
      input.addEventListener("focus", () => { editing = true; });
      input.addEventListener("blur", () => {
        editing = false;
        if (input.value.trim() !== (m[key] || "")) model.update(m.id, (x) => { x[key] = input.value.trim(); });
        else render();
      });
      input.addEventListener("keydown", (e) => { e.stopPropagation(); if (e.key === "Enter") input.blur(); });
      return input;
    };
    box.append(line, field(m.label, "Note", "label"), field(m.responsible, "Responsible", "responsible"));
    return box;
  }
  model.on((event) => { if (event.reason !== "selection") render(); });
  ctx.events.on("open", render);

  return {
    siteItem: {
      /** Makes the site item the program asked about ({ page, at, note, status, photos }); answers
       *  its id. */
      create(o) {
        pending = null;
        showMarker();
        const m = item(o || {});
        model.change("siteItem", () => model.put(m));
        model.select([m.id]);
        return m.id;
      },
      /** Drops the spot the Site Item tool holds. */
      cancel() {
        pending = null;
        showMarker();
        return true;
      },
    },
    siteReport: {
      /** The report's starting options for the listed ids (JSON): the scope, how many items each
       *  scope holds, and the heading's fields. */
      defaults(ids) {
        const items = model.markups.filter(isSiteItem);
        const of = (list) => items.filter((m) => new Set(list).has(m.id)).length;
        const selected = of(model.selection);
        return JSON.stringify({
          scope: selected ? "selection" : "all", counts: { all: items.length, list: of(ids || []), selection: selected },
          title: "Site Report", project: (state.name || "").replace(/\.pdf$/i, ""), groupBy: "sheet", includeResolved: true, pageSize: "letter", photoSize: "medium",
        });
      },
      /** Writes the report (or a visit's field report) to the file the program chose; it hears
       *  "exported" (kind "siteReport", with the items, photos and pages) or "saveFailed"
       *  (message "siteReport"). */
      async export(options) {
        if (!state.url) throw new Error("No document is open.");
        const o = options || {};
        const made = await reportPdf(ctx.pdflib, model.markups, model.pages, o, (state.name || "").replace(/\.pdf$/i, ""), today(), model.selection, locate);
        const sent = await putExport(state.url, made.bytes);
        post(sent.ok ? { type: "exported", kind: "siteReport", items: made.items, photos: made.photos, pages: made.pages, bytes: made.bytes.length }
          : { type: "saveFailed", status: sent.status, message: "siteReport" });
        return { ok: sent.ok, items: made.items, photos: made.photos, pages: made.pages };
      },
    },
    siteVisit: {
      /** Shows or hides the Site Visits panel with the program's options ({ photos, statuses,
       *  author, firm }); answers whether it is shown. */
      togglePanel(o) {
        options = { ...options, ...(o || {}) };
        if (visits.open) visits.hide(); else { visits.show(); render(); }
        return visits.open;
      },
    },
  };
}
