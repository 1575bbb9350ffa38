// The area program (window.allelin.program, AllelinAreaProgramText.cs, MainWindow.BandGroup.cs): a panel
// that sets the brief (rooms and the areas asked for, from a workbook or CSV the program opens on
// "programOpen") against the Spaces drawn on the sheets (model.pages[i].spaces, measured in their
// sheet's scale), works out the occupant load of each space from a code table (area per
// occupant by use: the firm's table the program keeps, else the one built in from the IBC's
// Table 1004.5, else one imported), the exits and egress width that load needs, the floor area
// ratio and lot coverage for a lot's area, and exports the code summary (PDF, workbook or CSV)
// and the code table through the program ("programSave"); a table chosen as the firm's goes to
// the program to keep ("programFirmTable").

import { readScale, forUnit, perPoint, DEFAULT_SCALE } from "./measure.js";
import { Report, base64, unbase64, today } from "./report.js";
import { workbook } from "./xlsx.js";
import { readWorkbook } from "./readxlsx.js";
import { panel, button, el } from "./panel.js";
import { polygonArea } from "./fill.js";
import { csv } from "./exports.js";

/** Area per occupant (sq ft) by use, as the IBC's Table 1004.5 gives it. */
export const BUILT_IN = {
  name: "IBC Table 1004.5 (built in)", unit: "ft",
  rows: [
    ["Assembly, concentrated (chairs only)", 7, "net"], ["Assembly, standing space", 5, "net"],
    ["Assembly, unconcentrated (tables and chairs)", 15, "net"], ["Business", 150, "gross"],
    ["Classroom", 20, "net"], ["Exercise room", 50, "gross"], ["Industrial", 100, "gross"],
    ["Institutional sleeping", 120, "gross"], ["Kitchen, commercial", 200, "gross"], ["Library, reading room", 50, "net"],
    ["Library, stack area", 100, "gross"], ["Mercantile", 60, "gross"], ["Parking garage", 200, "gross"],
    ["Residential", 200, "gross"], ["Storage, stock, shipping", 300, "gross"],
  ].map(([use, factor, basis]) => ({ use, factor, basis })),
};

/** Rows of a CSV (or, with tabs in it, tab-separated) text; quoted cells may hold commas, quotes
 *  doubled and line breaks. */
export function parseCsv(text) {
  const body = String(text).replace(/^\uFEFF/, "");
  const sep = body.includes("\t") && !body.split("\n")[0].includes(",") ? "\t" : ",";
  const rows = [];
  let row = [], cell = "", quoted = false;
  for (let i = 0; i < body.length; i++) {
    const c = body[i];
    if (quoted) {
      if (c === '"' && body[i + 1] === '"') { cell += '"'; i++; } else if (c === '"') quoted = false; else cell += c;
    } else if (c === '"' && cell === "") quoted = true;
    else if (c === sep) { row.push(cell); cell = ""; }
    else if (c === "\n" || c === "\r") {
      if (c === "\r" && body[i + 1] === "\n") i++;
      row.push(cell); rows.push(row); row = []; cell = "";
    } else cell += c;
  }
  if (cell !== "" || row.length) { row.push(cell); rows.push(row); }
  return rows.filter((r) => r.some((v) => String(v).trim() !== ""));
}

/** A cell as a number ("1,250 sf" → 1250); null when it holds none. */
export function amount(value) {
  if (typeof value === "number") return Number.isFinite(value) ? value : null;
  const m = /-?\d[\d,]*(\.\d+)?|-?\.\d+/.exec(String(value ?? ""));
  return m ? Number(m[0].replace(/,/g, "")) : null;
}

/** The column of a heading row whose words one of `words` starts; -1 for none. */
const find = (head, words) => head.findIndex((h) => words.some((w) => String(h).trim().toLowerCase().startsWith(w)));

/** A table's columns: those its heading names, else the first text column, the first number
 *  column, and the next text one. Answers { rows (without the heading), cols }. */
function columns(rows, names) {
  const head = rows[0] || [];
  const named = names.map((words) => find(head, words));
  if (named[0] >= 0 && named[1] >= 0) return { rows: rows.slice(1), cols: named, head };
  const sample = rows.find((r) => r.some((v) => amount(v) !== null)) || [];
  const num = sample.findIndex((v) => amount(v) !== null);
  const texts = sample.map((v, i) => i).filter((i) => i !== num && amount(sample[i]) === null);
  const hasHead = head.length && !head.some((v) => amount(v) !== null);
  return { rows: hasHead ? rows.slice(1) : rows, cols: [texts[0] ?? 0, num, texts[1] ?? -1], head: hasHead ? head : [] };
}

/** A brief from a sheet's rows: [{ name, area, use }] (rooms named more than once add up). */
export function readBrief(rows) {
  const { rows: body, cols: [n, a, u] } = columns(rows, [["room", "space", "name"], ["area", "required", "program", "net", "size"], ["use", "occupancy", "function"]]);
  const out = [];
  for (const r of body) {
    const name = String(r[n] ?? "").trim(), area = amount(r[a]);
    if (!name || area === null) continue;
    const use = u >= 0 ? String(r[u] ?? "").trim() : "";
    const same = out.find((x) => x.name.toLowerCase() === name.toLowerCase());
    if (same) same.area += area; else out.push({ name, area, use });
  }
  return out;
}

/** A code table from a sheet's rows: { unit ("ft" or "m" as its heading says), rows: [{ use,
 *  factor, basis }] }. */
export function readCodeTable(rows, name = "") {
  const { rows: body, cols: [u, f, b], head } = columns(rows, [["use", "occupancy", "function"], ["area per", "factor", "load factor", "occupant"], ["basis", "gross", "net"]]);
  const unit = head.some((h) => /m2|m²|sq\.? ?m|square met/i.test(String(h))) ? "m" : "ft";
  const out = body.map((r) => ({ use: String(r[u] ?? "").trim(), factor: amount(r[f]), basis: b >= 0 && /net/i.test(String(r[b] ?? "")) ? "net" : "gross" }))
    .filter((r) => r.use && r.factor > 0);
  if (!out.length) throw new Error("The table has no uses with an area per occupant.");
  return { name, unit, rows: out };
}

/** A code table as CSV, as the firm's table is kept and the table exports. */
export const tableCsv = (table) => csv([[`Use`, `Area per occupant (${table.unit === "m" ? "m²" : "sq ft"})`, "Basis"], ...table.rows.map((r) => [r.use, r.factor, r.basis])]);

/** The sheets' spaces with their areas in square `unit` ("ft" or "m"): [{ name, page, area }]. */
export function spacesOf(pages, unit, fallback = DEFAULT_SCALE) {
  const out = [];
  pages.forEach((p, page) => {
    const scale = forUnit(unit, readScale((p.scales || [])[0]) || fallback);
    const k = perPoint(scale);
    for (const s of p.spaces || []) if (Array.isArray(s.points) && s.points.length > 2) out.push({ name: String(s.name || ""), page, area: Math.abs(polygonArea(s.points)) * k * k });
  });
  return out;
}

const same = (a, b) => a.trim().toLowerCase() === b.trim().toLowerCase();
/** Whether a space is one of a brief's rooms: its name, or its name and a number ("Office 2"). */
const isRoom = (space, room) => {
  const name = space.trim().toLowerCase(), base = room.trim().toLowerCase();
  return name === base || (name.startsWith(base) && /^[ -]*\d+$/.test(name.slice(base.length)));
};

/** The exits a storey's occupant load needs (IBC 1006.3.3). */
export const exitsFor = (load) => (load <= 0 ? 0 : load <= 49 ? 1 : load <= 500 ? 2 : load <= 1000 ? 3 : 4);

/**
 * The code summary: the brief against the spaces (each room's drawn area and the difference), the
 * spaces not in the brief, each space's use (its room's, else a use of the table its name starts,
 * else `otherUse`), area per occupant and load, the total load, the exits and egress width it
 * needs (0.2 in a person, 0.3 in on stairs), and with a lot's area the floor area ratio and the
 * coverage of the footprint (the spaces of sheet `footprint`).
 */
export function summarize(brief, spaces, table, { otherUse = "Business", lot = 0, footprint = 0 } = {}) {
  const rooms = brief.map((r) => {
    const drawn = spaces.filter((s) => isRoom(s.name, r.name)).reduce((sum, s) => sum + s.area, 0);
    return { ...r, drawn, difference: drawn - r.area };
  });
  const extra = spaces.filter((s) => !brief.some((r) => isRoom(s.name, r.name)));
  const useOf = (s) => {
    const room = brief.find((r) => isRoom(s.name, r.name));
    const wanted = room && room.use ? room.use : s.name;
    return table.rows.find((t) => same(t.use, wanted)) || table.rows.find((t) => wanted.toLowerCase().startsWith(t.use.toLowerCase()))
      || table.rows.find((t) => t.use.toLowerCase().startsWith(wanted.trim().toLowerCase()) && wanted.trim())
      || table.rows.find((t) => same(t.use, otherUse)) || table.rows[0];
  };
  const loads = spaces.map((s) => { const t = useOf(s); return { ...s, use: t.use, factor: t.factor, load: Math.ceil(s.area / t.factor - 1e-9) }; });
  const load = loads.reduce((sum, s) => sum + s.load, 0);
  const gross = spaces.reduce((sum, s) => sum + s.area, 0);
  const foot = spaces.filter((s) => s.page === footprint).reduce((sum, s) => sum + s.area, 0);
  return {
    unit: table.unit, rooms, extra, loads, load, exits: exitsFor(load),
    egress: Math.ceil(load * 2 - 1e-9) / 10, stairs: Math.ceil(load * 3 - 1e-9) / 10,
    gross, footprint: foot, lot, far: lot > 0 ? gross / lot : null, coverage: lot > 0 ? foot / lot : null,
  };
}

const round = (n) => Math.round(n).toLocaleString("en-US");
const areaUnit = (unit) => (unit === "m" ? "m²" : "sq ft");

/** The summary as tables: [{ title, rows }] (each its heading row first), as every export writes it. */
export function summaryTables(s) {
  const u = areaUnit(s.unit);
  return [
    { title: "Program", rows: [["Room", `Brief (${u})`, `Drawn (${u})`, `Difference (${u})`], ...s.rooms.map((r) => [r.name, Math.round(r.area), Math.round(r.drawn), Math.round(r.difference)]),
      ...s.extra.map((x) => [x.name + " (not in the brief)", "", Math.round(x.area), ""])] },
    { title: "Occupant load", rows: [["Space", "Use", `Area (${u})`, `Area per occupant (${u})`, "Occupants"], ...s.loads.map((x) => [x.name, x.use, Math.round(x.area), x.factor, x.load])] },
    { title: "Summary", rows: [["Item", "Value"], ["Occupant load", s.load], ["Exits required", s.exits], ["Egress width (in)", s.egress], ["Stair width (in)", s.stairs],
      [`Gross floor area (${u})`, Math.round(s.gross)], [`Footprint (${u})`, Math.round(s.footprint)], [`Lot area (${u})`, s.lot || ""],
      ["Floor area ratio", s.far === null ? "" : Math.round(s.far * 100) / 100], ["Lot coverage (%)", s.coverage === null ? "" : Math.round(s.coverage * 1000) / 10]] },
  ];
}

export function api(ctx) {
  const { model, post, state } = ctx;
  let brief = { name: "", rows: [] };
  let firm = null, imported = null;
  let settings = { lot: 0, footprint: 0, otherUse: "Business" };
  let note = "";
  const table = () => imported || firm || BUILT_IN;
  const summary = () => summarize(brief.rows, spacesOf(model.pages, table().unit, ctx.defaultScale || DEFAULT_SCALE), table(), settings);
  const docName = () => (state.name || "Drawing").replace(/\.pdf$/i, "");

  const view = panel("Area Program", post);

  /** The code summary as a file of a format: base64. */
  async function summaryFile(format) {
    const tables = summaryTables(summary());
    if (format === "xlsx") return base64(workbook(tables.map((t) => ({ name: t.title, rows: t.rows }))));
    if (format === "csv") {
      const text = tables.map((t) => csv([[t.title], ...t.rows])).join("\r\n");
      return base64(new TextEncoder().encode("\uFEFF" + text));
    }
    const lib = ctx.pdflib, pdf = await lib.PDFDocument.create();
    pdf.setTitle("Code Summary");
    const r = await new Report(lib, pdf, { footer: docName() + " · Code Summary" }).start();
    r.text("Code Summary", { size: 18, bold: true });
    r.text([docName(), today(), model.author, "Code table: " + (table().name || "imported")].filter(Boolean).join(" · "), { size: 9, color: [0.3, 0.3, 0.3], after: 8 });
    for (const t of tables) {
      r.text(t.title, { size: 12, bold: true });
      if (t.rows.length > 1) r.table(t.rows[0].map((title, i) => ({ title, share: i === 0 ? 2.2 : 1 })), t.rows.slice(1).map((row) => row.map((v) => (typeof v === "number" ? v.toLocaleString("en-US") : String(v)))));
      else r.text("None.", { size: 9 });
    }
    r.end();
    return base64(await pdf.save());
  }

  function render() {
    if (!view.open) return;
    const s = summary(), u = areaUnit(s.unit), body = view.body;
    body.replaceChildren();
    const line = (...children) => { const d = el("div", "", "row"); d.append(...children); body.append(d); return d; };
    line(el("span", "Brief: " + (brief.name || "none")), button("Import Brief…", () => post({ type: "programOpen", kind: "brief", title: "Import Brief" })));
    line(el("span", "Code table: " + (table().name || "imported")), button("Import Code Table…", () => post({ type: "programOpen", kind: "codeTable", title: "Import Code Table" })));
    line(button("Export Table…", () => post({ type: "programSave", kind: "codeTable", format: "csv", name: "Code table.csv", data: base64(new TextEncoder().encode(tableCsv(table()))) })),
      button("Use as the Firm's Table", () => { firm = { ...table(), name: "The firm's table" }; imported = null; post({ type: "programFirmTable", table: tableCsv(firm) }); render(); }));
    if (note) body.append(el("p", note, "short"));

    const grid = (head, rows, cls = () => "") => {
      const t = el("table");
      const tr = el("tr");
      head.forEach((h, i) => tr.append(el("th", h, i ? "n" : "")));
      t.append(tr);
      for (const r of rows) {
        const row = el("tr");
        r.forEach((v, i) => row.append(el("td", String(v), (i ? "n " : "") + cls(r, i))));
        t.append(row);
      }
      body.append(t);
    };
    body.append(el("h3", "Program against the Spaces"));
    if (!brief.rows.length) body.append(el("p", "Import a brief: a workbook or CSV of rooms and their areas.", "muted"));
    else grid(["Room", "Brief", "Drawn", "Difference"], s.rooms.map((r) => [r.name, round(r.area), round(r.drawn), round(r.difference)]), (r, i) => (i === 3 && r[3].startsWith("-") ? "short" : ""));
    if (s.extra.length) body.append(el("p", "Not in the brief: " + s.extra.map((x) => `${x.name} (${round(x.area)} ${u})`).join(", "), "muted"));
    body.append(el("h3", "Occupant load and egress"));
    if (!s.loads.length) body.append(el("p", "No Spaces are drawn yet.", "muted"));
    else grid(["Space", "Use", "Area", "Occupants"], s.loads.map((x) => [x.name, x.use, round(x.area), x.load]));
    body.append(el("p", `Occupant load ${s.load}: ${s.exits} ${s.exits === 1 ? "exit" : "exits"}, egress width ${s.egress} in (stairs ${s.stairs} in). Areas in ${u}.`));
    const other = el("select");
    for (const t of table().rows) other.append(new Option(t.use, t.use, false, t.use === settings.otherUse));
    other.addEventListener("change", () => { settings.otherUse = other.value; render(); });
    line(el("span", "Other spaces are"), other);

    body.append(el("h3", "FAR and lot coverage"));
    const lot = el("input");
    lot.type = "number";
    lot.min = "0";
    lot.value = settings.lot || "";
    lot.style.width = "110px";
    lot.addEventListener("change", () => { settings.lot = Number(lot.value) || 0; render(); });
    lot.addEventListener("keydown", (e) => e.stopPropagation());
    const foot = el("select");
    model.pages.forEach((p, i) => foot.append(new Option(p.label || String(i + 1), String(i), false, i === settings.footprint)));
    foot.addEventListener("change", () => { settings.footprint = Number(foot.value); render(); });
    line(el("span", `Lot area (${u})`), lot);
    line(el("span", "Footprint: the Spaces of sheet"), foot);
    body.append(el("p", s.far === null ? "Give the lot's area for the floor area ratio and lot coverage."
      : `Gross floor area ${round(s.gross)} ${u}: FAR ${(Math.round(s.far * 100) / 100).toFixed(2)}, lot coverage ${(Math.round(s.coverage * 1000) / 10).toFixed(1)}%.`));

    body.append(el("h3", "Code summary"));
    line(...[["pdf", "PDF…"], ["xlsx", "Excel…"], ["csv", "CSV…"]].map(([format, text]) => button(text, async () => {
      post({ type: "programSave", kind: "summary", format, name: `${docName()} code summary.${format}`, data: await summaryFile(format) });
    })));
  }
  model.on((event) => { if (event.reason !== "selection") render(); });
  ctx.events.on("open", () => { settings = { ...settings, footprint: 0 }; render(); });

  return {
    program: {
      /** Shows or hides the panel. */
      toggle() {
        if (view.open) view.hide(); else { view.show(); render(); }
        return view.open;
      },
      /** A file the program opened for "programOpen" ({ name, data } base64; null: none chosen),
       *  read as the brief or the code table; answers what was read. */
      async opened(kind, file) {
        if (!file) return { ok: false, cancelled: true };
        const name = String(file.name || "");
        try {
          const bytes = unbase64(file.data);
          const rows = /\.xlsx$/i.test(name) ? await readWorkbook(bytes) : parseCsv(new TextDecoder().decode(bytes));
          if (kind === "codeTable") imported = readCodeTable(rows, name);
          else {
            const read = readBrief(rows);
            if (!read.length) throw new Error("The brief has no rooms with areas.");
            brief = { name, rows: read };
          }
          note = "";
        } catch (error) {
          note = `“${name}” couldn't be read: ${(error && error.message) || error}`;
        }
        if (!view.open) view.show();
        render();
        return { ok: !note, rows: kind === "codeTable" ? (imported || { rows: [] }).rows.length : brief.rows.length, error: note };
      },
      /** The firm's code table the program keeps (CSV text), used unless one is imported. */
      setFirmTable(text) {
        try {
          firm = { ...readCodeTable(parseCsv(String(text || ""))), name: "The firm's table" };
        } catch {
          firm = null;
        }
        render();
      },
    },
  };
}
