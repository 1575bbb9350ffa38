import { test } from "node:test";
import assert from "node:assert/strict";
import { PDFDocument } from "pdf-lib";
import { coerce, fieldsOf, flattenFields, formFdf, formJson, readFormData, writeFields } from "../src/forms.js";

globalThis.DOMMatrix ??= class DOMMatrix {};
const pdfjs = await import("pdfjs-dist/legacy/build/pdf.mjs");

// A form of each kind of field, as pdf-lib makes one.
async function formPdf() {
  const pdf = await PDFDocument.create();
  const page = pdf.addPage([612, 792]);
  const form = pdf.getForm();
  form.createTextField("name").addToPage(page, { x: 100, y: 700, width: 200, height: 24 });
  form.createCheckBox("approved").addToPage(page, { x: 100, y: 650, width: 18, height: 18 });
  const grade = form.createRadioGroup("grade");
  grade.addOptionToPage("A", page, { x: 100, y: 600, width: 16, height: 16 });
  grade.addOptionToPage("B", page, { x: 140, y: 600, width: 16, height: 16 });
  const trade = form.createDropdown("trade");
  trade.addOptions(["Electrical", "Plumbing"]);
  trade.addToPage(page, { x: 100, y: 550, width: 150, height: 22 });
  form.createTextField("site.address").addToPage(page, { x: 100, y: 500, width: 300, height: 24 });
  return pdf.save();
}

const fieldsOfPdf = async (bytes) => fieldsOf(await (await pdfjs.getDocument({ data: bytes.slice() }).promise).getFieldObjects());

test("the fields read as the program names them, and the values given are in the saved file", async () => {
  const bytes = await formPdf();
  const fields = await fieldsOfPdf(bytes);
  assert.deepEqual(fields.map((f) => [f.name, f.kind, f.value]),
    [["name", "text", ""], ["approved", "checkbox", false], ["grade", "radio", null], ["trade", "combo", null], ["site.address", "text", ""]]);
  assert.deepEqual(fields[3].options.map((o) => o.label), ["Electrical", "Plumbing"]);

  const pdf = await PDFDocument.load(bytes);
  writeFields(pdf, new Map([["name", "Ann Ö"], ["approved", true], ["grade", fields[2].widgets[1].on], ["trade", "Plumbing"], ["site.address", "1 Main St"]]));
  const again = await fieldsOfPdf(await pdf.save());
  assert.deepEqual(again.map((f) => f.value), ["Ann Ö", true, fields[2].widgets[1].on, "Plumbing", "1 Main St"]);
});

test("a flattened form keeps its values on the page and lists no widget it took out", async () => {
  const pdf = await PDFDocument.load(await formPdf());
  writeFields(pdf, new Map([["name", "Ann"]]));
  flattenFields(pdf);
  const again = await PDFDocument.load(await pdf.save());
  assert.deepEqual(again.getForm().getFields(), []);
  const annots = again.getPage(0).node.Annots();
  assert.ok(!annots || annots.asArray().every((ref) => again.context.lookup(ref)));
  const page = await (await pdfjs.getDocument({ data: await again.save() }).promise).getPage(1);
  assert.ok((await page.getTextContent()).items.some((item) => item.str === "Ann"));
});

test("form data goes out as JSON and FDF and comes back to the same values", async () => {
  const fields = await fieldsOfPdf(await formPdf());
  const values = { name: "Ann (lead) \\ 😀", approved: true, grade: fields[2].widgets[0].on, trade: "Electrical", "site.address": "" };
  for (const f of fields) f.value = values[f.name];
  for (const text of [formJson(fields), formFdf(fields)]) {
    const read = readFormData(text);
    assert.deepEqual(fields.map((f) => coerce(f, read.get(f.name))), Object.values(values));
  }
  assert.match(formFdf(fields), /^%FDF-1\.2/);
  // FDF from elsewhere: fields below a parent, a box's state by its name.
  const fdf = "%FDF-1.2\n1 0 obj\n<< /FDF << /Fields [ << /T (site) /Kids [ << /T (address) /V (2 High St) >> ] >> << /T (approved) /V /Off >> ] >> >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF";
  assert.deepEqual([...readFormData(fdf)], [["site.address", "2 High St"], ["approved", "Off"]]);
  assert.throws(() => readFormData("name,value"), /isn't form data/);
});

test("a value a field can't take is refused, one it can is made its kind", async () => {
  const [name, approved, grade, trade] = await fieldsOfPdf(await formPdf());
  assert.equal(coerce(name, 12), "12");
  assert.deepEqual([coerce(approved, "Yes"), coerce(approved, "Off"), coerce(approved, "maybe")], [true, false, undefined]);
  assert.deepEqual([coerce(grade, "Off"), coerce(grade, "Z")], [null, undefined]);
  assert.deepEqual([coerce(trade, "Plumbing"), coerce(trade, "Carpentry")], ["Plumbing", undefined]);
});
