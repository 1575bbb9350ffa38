// Digital signatures in a PDF pdf-lib loaded: those it carries (their fields, byte ranges and
// contents, and the certification's changes allowed), and a new one made ready for the program to
// sign (DigitalSign): its field and widget on a sheet, its appearance, and its signature
// dictionary with a /ByteRange placeholder and a /Contents hole of the size the program's CMS
// keeps to (CloudCms.ContentsBudget). Written as an update (update.js), the byte range is set,
// the bytes it covers go to the program, and its CMS fills the hole.

const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFArray, PDFDict, PDFHexString, PDFName, PDFNumber, PDFString, StandardFonts } = lib;

/** The bytes kept for the CMS (CloudCms.ContentsBudget). */
export const RESERVED = 16 * 1024;
const PLACEHOLDER = 9999999999;
const RANGE = `[ 0 ${PLACEHOLDER} ${PLACEHOLDER} ${PLACEHOLDER} ]`;

const name = (key) => PDFName.of(key);
const text = (value) => (value ? PDFHexString.fromText(String(value)) : undefined);
const latin = (bytes) => Array.from(bytes, (b) => String.fromCharCode(b)).join("");
const hex = (bytes) => Array.from(bytes, (b) => b.toString(16).padStart(2, "0")).join("");

const decoded = (value) => (value instanceof PDFString || value instanceof PDFHexString ? value.decodeText() : "");

/** Every field of the form, with what it inherits (FT) from its parents. */
function fields(pdf) {
  const form = pdf.catalog.lookupMaybe(name("AcroForm"), PDFDict);
  const out = [];
  const walk = (list, parent) => {
    for (let i = 0; list && i < list.size(); i++) {
      const field = pdf.context.lookup(list.get(i));
      if (!(field instanceof PDFDict)) continue;
      const own = decoded(field.lookup(name("T")));
      const full = parent.name && own ? parent.name + "." + own : own || parent.name;
      const type = field.lookup(name("FT")) || parent.type;
      const kids = field.lookupMaybe(name("Kids"), PDFArray);
      if (kids && kids.asArray().some((k) => pdf.context.lookup(k) instanceof PDFDict && pdf.context.lookup(k).has(name("T")))) walk(kids, { name: full, type });
      else out.push({ field, name: full, type });
    }
  };
  walk(form && form.lookupMaybe(name("Fields"), PDFArray), { name: "", type: undefined });
  return out;
}

/** "D:20261213160739+01'00'" as "2026-12-13 16:07:39 +01:00"; "" when it isn't a date. */
function signedAt(date) {
  const m = /^D:(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?([Z+-])?(\d{2})?'?(\d{2})?/.exec(date || "");
  if (!m) return "";
  const [, y, mo = "01", d = "01", h, mi = "00", s] = m;
  const zone = m[7] === "Z" ? " UTC" : m[7] ? ` ${m[7]}${m[8] || "00"}:${m[9] || "00"}` : "";
  return `${y}-${mo}-${d}` + (h ? ` ${h}:${mi}${s ? ":" + s : ""}${zone}` : "");
}

/** The time as a PDF date, in UTC. */
export const pdfDate = (at) => "D:" + at.toISOString().replace(/[-:T]/g, "").slice(0, 14) + "+00'00'";

/**
 * The signatures the document carries, as the program checks them (DigitalSign.VerifyAll): each
 * signed signature field's signer name, reason, location, time, byte range and contents (hex),
 * in the order of the fields; and `docMDP`, the changes its certification allows (1 none, 2 form
 * filling and signing, 3 those and annotations), null when it isn't certified.
 */
export function signaturesOf(pdf) {
  const signatures = [];
  for (const { field, name: fieldName, type } of fields(pdf)) {
    const value = field.lookup(name("V"));
    if (type !== name("Sig") || !(value instanceof PDFDict)) continue;
    const range = value.lookupMaybe(name("ByteRange"), PDFArray);
    const contents = value.lookup(name("Contents"));
    signatures.push({
      field: fieldName,
      name: decoded(value.lookup(name("Name"))),
      reason: decoded(value.lookup(name("Reason"))),
      location: decoded(value.lookup(name("Location"))),
      signedAt: signedAt(decoded(value.lookup(name("M")))),
      byteRange: range ? range.asArray().map((n) => (n instanceof PDFNumber ? n.asNumber() : -1)) : [],
      contents: contents instanceof PDFHexString ? contents.asString().replace(/\s+/g, "")
        : contents instanceof PDFString ? hex(contents.asBytes()) : "",
    });
  }
  return { signatures, docMDP: certification(pdf) };
}

/** The P of the document's certification (its DocMDP signature's transform), null when none. */
function certification(pdf) {
  const perms = pdf.catalog.lookupMaybe(name("Perms"), PDFDict);
  const signature = perms && perms.lookupMaybe(name("DocMDP"), PDFDict);
  const references = signature && signature.lookupMaybe(name("Reference"), PDFArray);
  for (let i = 0; references && i < references.size(); i++) {
    const reference = references.lookup(i, PDFDict);
    if (reference.lookup(name("TransformMethod")) !== name("DocMDP")) continue;
    const params = reference.lookupMaybe(name("TransformParams"), PDFDict);
    const p = params && params.lookup(name("P"));
    return p instanceof PDFNumber ? p.asNumber() : 2;
  }
  return signature ? 2 : null;
}

/**
 * The sheet seen upright (its crop box turned by its /Rotate): its width and height as shown, and
 * `point([u, v])` the PDF point of a point measured from its bottom left as shown.
 */
export function shown([x0, y0, x1, y1], rotate) {
  const turn = ((Math.round(rotate / 90) * 90) % 360 + 360) % 360;
  const w = x1 - x0, h = y1 - y0;
  const point = {
    0: ([u, v]) => [x0 + u, y0 + v],
    90: ([u, v]) => [x1 - v, y0 + u],
    180: ([u, v]) => [x1 - u, y1 - v],
    270: ([u, v]) => [x0 + v, y1 - u],
  }[turn];
  return { turn, width: turn % 180 ? h : w, height: turn % 180 ? w : h, point };
}

/** The PDF box [x0, y0, x1, y1] of a box [u0, v0, u1, v1] of the upright sheet. */
function pdfBox(sheet, [u0, v0, u1, v1]) {
  const [a, b] = [sheet.point([u0, v0]), sheet.point([u1, v1])];
  return [Math.min(a[0], b[0]), Math.min(a[1], b[1]), Math.max(a[0], b[0]), Math.max(a[1], b[1])];
}

/** An appearance's matrix that shows it upright on a sheet turned by `turn` degrees. */
const turned = (turn) => ({ 0: [1, 0, 0, 1, 0, 0], 90: [0, 1, -1, 0, 0, 0], 180: [-1, 0, 0, -1, 0, 0], 270: [0, -1, 1, 0, 0, 0] }[turn]);

/** The box appearance's size, and its margin from the sheet's bottom right, in points. */
const BOX = { width: 216, height: 72, margin: 36 };

/**
 * Adds a signature, not yet signed, to a document pdf-lib loaded (options as the program's sign()
 * passes them, SignOptions): a signature field named after the others, its widget on the sheet
 * `page` (with `box` a box at the bottom right with `picture` and the signer's lines; over `over`
 * = { page, rect, picture } a picture placed there; else invisible), and its signature dictionary with the
 * placeholders. `lock` certifies the document with no changes allowed when it is its first
 * signature, else locks this signature's field.
 */
export async function prepare(pdf, options, { at, page = 0, over = null, box = false, picture = null, first = true }) {
  const { context, catalog } = pdf;
  const taken = new Set(fields(pdf).map((f) => f.name));
  let n = 1;
  while (taken.has("Signature" + n)) n++;
  const field = "Signature" + n;
  const mdp = options.lock && (first
    ? { TransformMethod: "DocMDP", TransformParams: { Type: "TransformParams", P: 1, V: "1.2" } }
    : { TransformMethod: "FieldMDP", TransformParams: { Type: "TransformParams", Action: "Include", Fields: [PDFString.of(field)], V: "1.2" } });
  const signature = context.register(context.obj({
    Type: "Sig", Filter: "Adobe.PPKLite", SubFilter: "adbe.pkcs7.detached",
    ByteRange: [0, PLACEHOLDER, PLACEHOLDER, PLACEHOLDER],
    Contents: PDFHexString.of("0".repeat(RESERVED * 2)),
    M: PDFString.of(pdfDate(at)),
    Name: text(options.name), Reason: text(options.reason), Location: text(options.location), ContactInfo: text(options.contact),
    Reference: mdp ? [{ Type: "SigRef", ...mdp }] : undefined,
  }));
  const sheet = pdf.getPages()[over ? over.page : page];
  const look = await appearance(pdf, sheet, options, { at, over, box, picture });
  const widget = context.register(context.obj({
    Type: "Annot", Subtype: "Widget", FT: "Sig", T: PDFString.of(field), V: signature, F: 132, P: sheet.ref,
    Rect: look ? look.rect : [0, 0, 0, 0], AP: look ? { N: look.form } : undefined,
    MK: look && look.turn ? { R: look.turn } : undefined, Ff: options.lock && !first ? 1 : undefined,
  }));
  const annots = sheet.node.Annots();
  if (annots) annots.push(widget);
  else sheet.node.set(name("Annots"), context.obj([widget]));
  const form = catalog.lookupMaybe(name("AcroForm"), PDFDict);
  if (!form) catalog.set(name("AcroForm"), context.obj({ Fields: [widget], SigFlags: 3 }));
  else {
    const list = form.lookupMaybe(name("Fields"), PDFArray);
    if (list) list.push(widget);
    else form.set(name("Fields"), context.obj([widget]));
    form.set(name("SigFlags"), PDFNumber.of(3));
  }
  if (mdp && first) catalog.set(name("Perms"), context.obj({ DocMDP: signature }));
}

/** The widget's place and appearance: the picture over `over`, or the box with `picture` (a PNG
 *  data URL) and the signer's lines; null for an invisible signature. */
async function appearance(pdf, sheet, options, { at, over, box, picture }) {
  const { context } = pdf;
  if (over) {
    const [x0, y0, x1, y1] = over.rect;
    const image = await pdf.embedPng(over.picture);
    const form = context.register(context.stream(`q ${x1 - x0} 0 0 ${y1 - y0} 0 0 cm /Im Do Q`, {
      Type: "XObject", Subtype: "Form", BBox: [0, 0, x1 - x0, y1 - y0], Resources: { XObject: { Im: image.ref } },
    }));
    return { rect: over.rect, form, turn: 0 };
  }
  if (!box) return null;
  const { x, y, width, height } = sheet.getCropBox();
  const upright = shown([x, y, x + width, y + height], sheet.getRotation().angle);
  const { width: w, height: h, margin } = BOX;
  const rect = pdfBox(upright, [upright.width - margin - w, margin, upright.width - margin, margin + h]);
  const font = await pdf.embedFont(StandardFonts.Helvetica);
  const known = new Set(font.getCharacterSet());
  const safe = (line) => Array.from(line, (c) => (known.has(c.codePointAt(0)) ? c : "?")).join("");
  const lines = [`Digitally signed by ${options.name || ""}`, `Date: ${signedAt(pdfDate(at))}`,
    ...(options.reason ? [`Reason: ${options.reason}`] : []), ...(options.location ? [`Location: ${options.location}`] : [])].map(safe);
  const image = picture ? await pdf.embedPng(picture) : null;
  const left = image ? Math.min(w * 0.4, (h - 8) * image.width / image.height) + 8 : 4;
  const size = Math.min(9, (h - 8) / (lines.length * 1.25),
    ...lines.map((line) => (w - left - 4) * 9 / Math.max(1, font.widthOfTextAtSize(line, 9))));
  const ops = ["q 0.11 0.25 0.58 RG 1 w 0.5 0.5 " + (w - 1) + " " + (h - 1) + " re S"];
  if (image) {
    const iw = left - 8, ih = iw * image.height / image.width;
    ops.push(`q ${iw} 0 0 ${ih} 4 ${(h - ih) / 2} cm /Im Do Q`);
  }
  ops.push(`BT /F ${size} Tf 0.1 0.1 0.1 rg ${left} ${h / 2 + (lines.length * size * 1.25) / 2 - size} Td ${size * 1.25} TL`);
  lines.forEach((line, i) => ops.push((i ? "T* " : "") + font.encodeText(line).toString() + " Tj"));
  ops.push("ET Q");
  const form = context.register(context.stream(ops.join("\n"), {
    Type: "XObject", Subtype: "Form", BBox: [0, 0, w, h], Matrix: turned(upright.turn),
    Resources: { Font: { F: font.ref }, ...(image ? { XObject: { Im: image.ref } } : {}) },
  }));
  return { rect, form, turn: upright.turn };
}

/**
 * Sets the byte range of the signature prepared in the update after `from`: everything but its
 * /Contents hole. Answers the hole [start, end] (its angle brackets included) and the bytes the
 * range covers, the ones the program signs.
 */
export function placeRange(bytes, from) {
  const update = latin(bytes.subarray(from));
  const range = update.indexOf(RANGE), hole = update.indexOf("<" + "0".repeat(RESERVED * 2) + ">");
  if (range < 0 || hole < 0) throw new Error("The signature's placeholders weren't written.");
  const start = from + hole, end = start + RESERVED * 2 + 2;
  const set = `[0 ${start} ${end} ${bytes.length - end}`;
  bytes.set(new TextEncoder().encode(set.padEnd(RANGE.length - 1, " ") + "]"), from + range);
  const signed = new Uint8Array(start + bytes.length - end);
  signed.set(bytes.subarray(0, start), 0);
  signed.set(bytes.subarray(end), start);
  return { hole: [start, end], signed };
}

/** Writes the CMS into the hole, the rest of it left zeros. */
export function fillContents(bytes, [start, end], cms) {
  const digits = hex(cms);
  if (digits.length > end - start - 2) throw new Error("The signature is larger than the space kept for it.");
  bytes.set(new TextEncoder().encode(digits), start + 1);
  return bytes;
}
