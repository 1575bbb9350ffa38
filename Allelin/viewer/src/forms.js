// The PDF's own form: its fields (AcroForm, as pdf.js reads them) shown over the sheet and filled
// in there, their values kept in the document's annotation storage (the sheet's canvas draws them
// filled, rendered with AnnotationMode.ENABLE_STORAGE) and written into the PDF on Save
// (writeFields, called by save.js); Clear, Highlight, Flatten, and the form data going out and
// coming in as JSON ({ "name": value }) or FDF. A form's own scripts run in pdf.js's sandbox: an
// app.alert reaches the program as "formAlert", a calculated field takes its value.
// The program hears "form" ({ event: "parsed" | "changed", fields }), "formField" (the field with
// the focus: { name, kind, value, options, flags, page }; no name when none has it) and
// "editing" ({ id: "form:<name>" }) while a field is typed into.
//
// The measuring area's other parts are modules of their own, joined here: custom columns'
// formulas (columns.js), the markups' exchange (exchange.js), the list's and drawings' exports
// (exports.js) and placed PDFs and drawings (place.js).

import { lib } from "./annots.js";
import * as columns from "./columns.js";
import * as exchange from "./exchange.js";
import * as exports from "./exports.js";
import * as place from "./place.js";

// pdf-lib as the page loads it (annots.js: the vendored copy, or npm's in node's tests).
const { PDFBool, PDFContext, PDFHexString, PDFName, PDFObjectParser } = lib;

/** Values given to the fields since the document opened (full name → value): Save writes them. */
const edited = new Map();

/** pdf.js's field objects (getFieldObjects) as the form's fields: each named field that has
 *  widgets, with its kind ("text", "checkbox", "radio", "combo", "list", "button", "signature"),
 *  its widgets ({ id, page, rect, on }: on = a check box's or radio button's export value), its
 *  options ({ value, label }), whether it is read-only, multi-line or takes several choices, and
 *  its value: text as text, a check box true or false, a radio group its chosen export value (null
 *  for none), a choice its export value (an array when it takes several; null for none). */
export function fieldsOf(objects) {
  const kinds = { text: "text", checkbox: "checkbox", radiobutton: "radio", combobox: "combo", listbox: "list", button: "button", signature: "signature" };
  const out = [];
  for (const [name, list] of Object.entries(objects || {})) {
    const widgets = list.filter((o) => o.type);
    if (!widgets.length) continue;
    const first = widgets[0], kind = kinds[first.type] || first.type;
    const on = (o) => (typeof o.exportValues === "string" ? o.exportValues : "Yes");
    let value = first.value;
    if (kind === "checkbox") value = widgets.some((o) => o.value === on(o));
    else if (kind === "radio") value = (widgets.find((o) => o.value === on(o)) && first.value) || null;
    else if (kind === "text") value = value == null ? "" : String(value);
    else if (kind === "combo" || kind === "list") value = first.multipleSelection ? [].concat(value ?? []) : Array.isArray(value) ? value[0] ?? null : value ?? null;
    out.push({
      name, kind, value, readOnly: !first.editable, multiline: !!first.multiline, password: !!first.password,
      multiple: !!first.multipleSelection,
      options: (first.items || []).map((i) => ({ value: i.exportValue, label: i.displayValue })),
      widgets: widgets.map((o) => ({ id: o.id, page: o.page, rect: o.rect, on: on(o), hidden: !!o.hidden })),
    });
  }
  return out;
}

/** A value from a data file as one field takes it; undefined when the field can't take it. */
export function coerce(field, value) {
  const text = (v) => (v == null ? "" : Array.isArray(v) ? v.join(", ") : typeof v === "boolean" ? (v ? "Yes" : "") : String(v));
  switch (field.kind) {
    case "text": return text(value);
    case "checkbox": {
      if (typeof value === "boolean") return value;
      const v = text(value).trim();
      if (/^(off|no|false|0|)$/i.test(v)) return false;
      return field.widgets.some((w) => w.on === v) || /^(yes|on|true|1|x)$/i.test(v) ? true : undefined;
    }
    case "radio": {
      const v = text(value).trim();
      if (v === "" || v === "Off") return null;
      return field.widgets.some((w) => w.on === v) ? v : undefined;
    }
    case "combo": case "list": {
      const pick = (v) => {
        const s = text(v);
        const o = field.options.find((opt) => opt.value === s) || field.options.find((opt) => opt.label === s);
        return o ? o.value : field.kind === "combo" && !field.options.length ? s : undefined;
      };
      if (field.multiple) {
        const list = [].concat(value ?? []).map(pick);
        return list.includes(undefined) ? undefined : list;
      }
      return value == null || value === "" ? null : pick(Array.isArray(value) ? value[0] : value);
    }
    default: return undefined;
  }
}

/** The fields' values as JSON text: { "name": value } (see fieldsOf), buttons and signatures left out. */
export function formJson(fields) {
  const data = {};
  for (const f of fields) if (f.kind !== "button" && f.kind !== "signature") data[f.name] = f.value;
  return JSON.stringify(data, null, 2);
}

/** A PDF string for FDF: as it is when it is plain ASCII, else UTF-16 in hex. */
const pdfText = (s) => (/^[\x20-\x7e]*$/.test(s) ? "(" + s.replace(/[\\()]/g, "\\$&") + ")" : PDFHexString.fromText(s).toString());
/** A PDF name, its unusual characters as #hex. */
const pdfName = (s) => "/" + [...new TextEncoder().encode(s)].map((b) => (b > 0x20 && b < 0x7f && !"#/()<>[]{}%".includes(String.fromCharCode(b)) ? String.fromCharCode(b) : "#" + b.toString(16).padStart(2, "0"))).join("");

/** The fields' values as an FDF file (what Acrobat imports): check boxes and radio buttons as the
 *  name of their state, choices as text (an array for several). */
export function formFdf(fields) {
  const entries = [];
  for (const f of fields) {
    if (f.kind === "button" || f.kind === "signature") continue;
    let v;
    if (f.kind === "checkbox") v = pdfName(f.value ? f.widgets[0].on : "Off");
    else if (f.kind === "radio") v = pdfName(f.value || "Off");
    else if (Array.isArray(f.value)) v = "[" + f.value.map(pdfText).join(" ") + "]";
    else v = pdfText(f.value == null ? "" : String(f.value));
    entries.push(`<< /T ${pdfText(f.name)} /V ${v} >>`);
  }
  return `%FDF-1.2\n1 0 obj\n<< /FDF << /Fields [\n${entries.join("\n")}\n] >> >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n`;
}

/** A form data file's values by full field name: JSON ({ "name": value }) or FDF (its /Fields,
 *  /Kids naming fields below them by their parents' names and a dot). Throws on anything else. */
export function readFormData(text) {
  const source = String(text || "").trim();
  if (source.startsWith("{")) {
    let data;
    try { data = JSON.parse(source); } catch (error) { throw new Error("The JSON file doesn't read: " + error.message); }
    return new Map(Object.entries(data));
  }
  if (!source.startsWith("%FDF")) throw new Error("This isn't form data: a JSON file of { \"name\": value } or an FDF file was expected.");
  const at = source.indexOf("<<");
  const bytes = new Uint8Array([...source.slice(at)].map((c) => c.charCodeAt(0) & 0xff));
  const root = PDFObjectParser.forBytes(bytes, PDFContext.create()).parseObject();
  const fdf = root.lookup(PDFName.of("FDF"));
  const values = new Map();
  const plain = (o) => {
    if (!o) return null;
    if (o instanceof PDFName) return o.decodeText();
    if (o.decodeText) return o.decodeText();
    if (o.asArray) return o.asArray().map(plain);
    return String(o);
  };
  const walk = (list, prefix) => {
    for (const item of list ? list.asArray() : []) {
      const name = plain(item.lookup(PDFName.of("T")));
      const full = name == null ? prefix : prefix ? prefix + "." + name : name;
      const kids = item.lookup(PDFName.of("Kids"));
      if (kids) walk(kids, full);
      if (item.has(PDFName.of("V"))) values.set(full, plain(item.lookup(PDFName.of("V"))));
    }
  };
  walk(fdf && fdf.lookup(PDFName.of("Fields")), "");
  return values;
}

/** Flattens a pdf-lib document's form: each field drawn into its page and taken out, its widgets
 *  out of their pages' annotations too (pdf-lib's flatten takes them out of the file but leaves
 *  them listed there, pointing at nothing). */
export function flattenFields(pdf) {
  pdf.getForm().flatten();
  for (const page of pdf.getPages()) {
    const annots = page.node.Annots();
    for (let i = annots ? annots.size() - 1 : -1; i >= 0; i--) {
      const ref = annots.get(i);
      if (!pdf.context.lookup(ref)) annots.remove(i);
    }
  }
}

/** Writes the values given to the form's fields into a document pdf-lib loaded (Save, Flatten):
 *  each field's value and its appearance (a value the standard font can't show leaves the
 *  appearances to the reader: NeedAppearances). */
export function writeFields(pdf, values = edited) {
  if (!values.size) return;
  const form = pdf.getForm();
  const font = form.getDefaultFont();
  for (const [name, value] of values) {
    const field = form.getFieldMaybe(name);
    if (!field) continue;
    const acro = field.acroField;
    if (field instanceof lib.PDFTextField) {
      try { field.setText(value || undefined); } catch { acro.setValue(PDFHexString.fromText(value || "")); form.markFieldAsDirty(field.ref); }
    } else if (field instanceof lib.PDFCheckBox) {
      if (value) field.check(); else field.uncheck();
    } else if (field instanceof lib.PDFRadioGroup) {
      acro.setValue(PDFName.of(value || "Off"));
    } else if (field instanceof lib.PDFDropdown || field instanceof lib.PDFOptionList) {
      acro.setValues([].concat(value ?? []).map((v) => PDFHexString.fromText(v)));
      form.markFieldAsDirty(field.ref);
    }
    if (!form.fieldIsDirty(field.ref)) continue;
    try {
      field.defaultUpdateAppearances(font);
    } catch {
      form.acroForm.dict.set(PDFName.of("NeedAppearances"), PDFBool.True);
    }
    form.markFieldAsClean(field.ref);
  }
}

const STYLE = `
#fields { position: absolute; left: 16px; top: 16px; pointer-events: none; }
#fields .field { position: absolute; box-sizing: border-box; }
#marks[data-tool="select"] ~ #fields .field { pointer-events: auto; cursor: pointer; }
#marks[data-tool="select"] ~ #fields .field.readonly { cursor: default; }
#fields.highlight .field { background: rgba(204, 215, 255, 0.45); outline: 1px solid rgba(26, 115, 232, 0.35); }
#fields .focused { outline: 2px solid #1a73e8; }
#fields input, #fields select, #fields textarea { position: absolute; box-sizing: border-box; margin: 0; padding: 0 2px; border: 1px solid #1a73e8; background: #fff; font-family: Helvetica, Arial, sans-serif; pointer-events: auto; resize: none; }
`;

export function api(ctx) {
  const { post, state, paper, events } = ctx;
  const style = document.createElement("style");
  style.textContent = STYLE;
  document.head.appendChild(style);
  const layer = document.createElement("div");
  layer.id = "fields";
  paper.appendChild(layer);

  let form = { doc: null, fields: [] };  // the shown document's fields
  let shown = null;                      // { index, viewport } of the shown sheet
  let focused = null;                    // the field with the focus
  let editor = null;                     // the input over a field being filled: { field, widget, element }
  let sandbox = null;                    // the form's scripts, when it has any

  const count = () => form.fields.length;
  const byName = (name) => form.fields.find((f) => f.name === name) || null;
  const byWidget = (id) => form.fields.find((f) => f.widgets.some((w) => w.id === id)) || null;
  const flags = (f) => [f.readOnly && "readonly", f.multiline && "multiline", f.password && "password", f.multiple && "multiple"].filter(Boolean);
  const shownValue = (f) => (f.kind === "checkbox" ? (f.value ? f.widgets[0].on : "Off")
    : Array.isArray(f.value) ? f.value.join(", ") : f.value == null ? "" : String(f.value));

  /** Says which field has the focus (none: no name). */
  function sayFocus(f) {
    focused = f;
    post(f ? { type: "formField", name: f.name, kind: f.kind, value: shownValue(f), options: f.options.map((o) => o.label || o.value), flags: flags(f), page: f.widgets[0].page }
      : { type: "formField", name: "" });
    layout();
  }

  /** Puts a value into a field and its widgets' storage, so the sheet draws it; Save writes it. */
  function give(f, value) {
    f.value = value;
    edited.set(f.name, value);
    const storage = form.doc.annotationStorage;
    for (const w of f.widgets) {
      if (f.kind === "checkbox") storage.setValue(w.id, { value: !!value && w.on === f.widgets[0].on });
      else if (f.kind === "radio") storage.setValue(w.id, { value: value === w.on });
      else storage.setValue(w.id, { value: value ?? (f.multiple ? [] : "") });
    }
  }

  /** The fields changed by the user (or a data file, or Clear): drawn again, the program told
   *  (the field with the focus again too, with its value now). */
  function changed() {
    ctx.render();
    post({ type: "form", event: "changed", fields: count() });
    if (focused) sayFocus(focused);
  }

  /** Reads the document's form: its fields, the values given before (kept where the names still
   *  are), its scripts; the program hears "parsed". */
  async function read(doc) {
    closeEditor(false);
    if (focused) sayFocus(null);
    if (sandbox) { sandbox.nukeSandbox(); sandbox = null; }
    form = { doc, fields: [] };
    const objects = await doc.getFieldObjects().catch(() => null);
    if (form.doc !== doc) return;
    form.fields = fieldsOf(objects);
    for (const [name, value] of [...edited]) {
      const f = byName(name);
      if (f) give(f, value); else edited.delete(name);
    }
    post({ type: "form", event: "parsed", fields: count() });
    layout();
    if (count()) await startScripts(doc, objects);
  }

  // ---- the form's scripts ----------------------------------------------------------------

  /** Runs the form's scripts in pdf.js's sandbox, when the document or a field has any. */
  async function startScripts(doc, objects) {
    const [docActions, order] = await Promise.all([doc.getJSActions(), doc.getCalculationOrderIds()]);
    const scripted = docActions || order || Object.values(objects).flat().some((o) => o.actions);
    if (!scripted) return;
    const { QuickJSSandbox } = await import("./vendor/pdfjs/build/pdf.sandbox.mjs");
    const box = await QuickJSSandbox();
    if (doc !== form.doc) { box.nukeSandbox(); return; }
    const { info, metadata } = await doc.getMetadata().catch(() => ({}));
    box.create({
      objects, calculationOrder: order,
      appInfo: { platform: navigator.platform, language: navigator.language },
      docInfo: { ...info, baseURL: "", filesize: 0, filename: state.name, metadata: metadata && metadata.getRaw(), numPages: doc.numPages, URL: "", actions: docActions },
    });
    sandbox = box;
    sandbox.dispatchEvent({ id: "doc", name: "Open" });
  }

  /** Tells the scripts of a field what the user did to it. */
  const dispatch = (event) => { if (sandbox) sandbox.dispatchEvent(event); };

  // A script's app.alert: pdf.js's sandbox shows it through window.alert, which the program shows
  // (the page itself never alerts).
  window.alert = (message) => post({ type: "formAlert", title: state.name, message: String(message ?? "") });
  // A script's new value for a field is shown.
  window.addEventListener("updatefromsandbox", (e) => {
    const detail = e.detail || {};
    const f = detail.id && byWidget(detail.id);
    if (!f || !("value" in detail)) return;
    const value = coerce(f, detail.value);
    if (value === undefined) return;
    give(f, value);
    changed();
  });

  // ---- the fields over the sheet ----------------------------------------------------------

  /** Lays a box over each field of the shown sheet, and the input of the one being filled. */
  function layout() {
    layer.replaceChildren();
    if (!shown || !form.doc) return;
    const { viewport, index } = shown;
    layer.style.width = viewport.width + "px";
    layer.style.height = viewport.height + "px";
    for (const f of form.fields) {
      for (const w of f.widgets) {
        if (w.page !== index || w.hidden || !w.rect) continue;   // an invisible signature has no box
        const box = document.createElement("div");
        box.className = "field" + (f.readOnly ? " readonly" : "") + (f === focused ? " focused" : "");
        Object.assign(box.style, boxOf(viewport, w.rect));
        box.addEventListener("pointerdown", (e) => { e.stopPropagation(); e.preventDefault(); press(f, w); });
        layer.appendChild(box);
      }
    }
    if (editor) layer.appendChild(editor.element);
  }

  /** A PDF box as CSS on the sheet. */
  function boxOf(viewport, rect) {
    const [x0, y0, x1, y1] = viewport.convertToViewportRectangle(rect);
    return { left: Math.min(x0, x1) + "px", top: Math.min(y0, y1) + "px", width: Math.abs(x1 - x0) + "px", height: Math.abs(y1 - y0) + "px" };
  }

  /** A press on a field: the focus goes to it; a check box or radio button turns, a text or
   *  choice field opens its input. */
  function press(f, w) {
    if (editor && editor.field !== f) closeEditor(true);
    sayFocus(f);
    if (f.readOnly) return;
    dispatch({ id: w.id, name: "Focus" });
    if (f.kind === "checkbox" || f.kind === "radio") {
      const value = f.kind === "checkbox" ? !f.value : w.on;
      if (value === f.value) return;
      give(f, value);
      dispatch({ id: w.id, name: "Validate", value: f.kind === "checkbox" ? value : true });
      changed();
    } else if (f.kind === "text" || f.kind === "combo" || f.kind === "list") openEditor(f, w);
  }

  /** The input over a text or choice field. */
  function openEditor(f, w) {
    let element;
    if (f.kind === "text") {
      element = document.createElement(f.multiline ? "textarea" : "input");
      if (f.password) element.type = "password";
      element.value = f.value || "";
    } else {
      element = document.createElement("select");
      element.multiple = f.multiple;
      if (!f.multiple) element.appendChild(new Option("", ""));
      for (const o of f.options) element.appendChild(new Option(o.label || o.value, o.value, false, [].concat(f.value ?? []).includes(o.value)));
      if (!f.multiple && f.value == null) element.value = "";
      element.addEventListener("change", () => { if (!f.multiple) closeEditor(true); });
    }
    const box = boxOf(shown.viewport, w.rect);
    Object.assign(element.style, box, { fontSize: Math.max(9, Math.min(parseFloat(box.height) * 0.7, 16 * ctx.state.zoom)) + "px" });
    element.addEventListener("pointerdown", (e) => e.stopPropagation());
    element.addEventListener("keydown", (e) => {
      e.stopPropagation();
      if (e.key === "Escape") { e.preventDefault(); closeEditor(false); }
      else if (e.key === "Enter" && element.tagName !== "TEXTAREA") { e.preventDefault(); closeEditor(true); }
    });
    element.addEventListener("blur", () => closeEditor(true));
    editor = { field: f, widget: w, element };
    layer.appendChild(element);
    element.focus();
    post({ type: "editing", id: "form:" + f.name, active: true, typing: true });
  }

  /** Ends the input: its value given to the field when `keep`. */
  function closeEditor(keep) {
    if (!editor) return;
    const { field: f, widget: w, element } = editor;
    editor = null;
    element.remove();
    post({ type: "editing", id: "form:" + f.name, active: false, typing: false });
    if (keep) {
      const value = f.kind === "text" ? element.value
        : f.multiple ? [...element.selectedOptions].map((o) => o.value) : element.value || null;
      if (JSON.stringify(value) !== JSON.stringify(f.value)) {
        give(f, value);
        changed();
        dispatch({ id: w.id, name: "Keystroke", value, willCommit: true, commitKey: 1, selStart: -1, selEnd: -1, change: "" });
      }
    }
    dispatch({ id: w.id, name: "Blur" });
    sayFocus(f);
  }

  // A press anywhere else takes the focus off the field.
  ctx.view.addEventListener("pointerdown", () => {
    if (editor) closeEditor(true);
    if (focused) sayFocus(null);
  });

  let reading = Promise.resolve();        // the reading of the form under way
  events.on("open", async (doc) => {
    edited.clear();
    await (reading = read(doc));
  });
  events.on("shown", (shownSheet) => {
    shown = shownSheet;
    // A change of the document's sheets (flattening, another area's page work) brings another
    // document: its form is read again.
    if (state.doc && form.doc !== state.doc) reading = read(state.doc);
    layout();
  });

  /** Every value given to the fields, as the fields stand. */
  const current = () => form.fields;

  const formsApi = {
    /** Tints every field (Highlight Fields). */
    highlightFormFields(on) {
      layer.classList.toggle("highlight", !!on);
    },
    /** Empties the fields that can be filled: text blank, boxes off, no choice. */
    clearForm() {
      closeEditor(false);
      for (const f of form.fields) {
        if (f.readOnly || f.kind === "button" || f.kind === "signature") continue;
        give(f, f.kind === "text" ? "" : f.kind === "checkbox" ? false : f.multiple ? [] : null);
      }
      changed();
    },
    /** The fields' values as JSON or FDF text (format "json" or "fdf"). */
    exportFormData(format) {
      closeEditor(true);
      if (!count()) throw new Error("This document has no form fields.");
      return format === "fdf" ? formFdf(current()) : formJson(current());
    },
    /** Fills the fields a JSON or FDF file names; answers { filled } (how many took a value). */
    importFormData(text) {
      closeEditor(false);
      const values = readFormData(text);
      let filled = 0;
      for (const [name, raw] of values) {
        const f = byName(name);
        if (!f || f.readOnly) continue;
        const value = coerce(f, raw);
        if (value === undefined) continue;
        give(f, value);
        filled++;
      }
      if (filled) changed();
      return { filled };
    },
    /** Makes the fields part of their sheets, showing their values; the form is gone. */
    async flattenForm() {
      closeEditor(true);
      const pdf = await ctx.editable();
      writeFields(pdf);
      try {
        flattenFields(pdf);
      } catch (error) {
        throw new Error("A field has no appearance to flatten: " + error.message);
      }
      edited.clear();
      await ctx.replaceDocument(await pdf.save(), Array.from({ length: state.pageCount }, (_, i) => i), "flattenForm");
      await reading;
      return true;
    },
  };

  return Object.assign(formsApi, columns.api(ctx), exchange.api(ctx), exports.api(ctx), place.api(ctx));
}
