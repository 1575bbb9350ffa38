// The PDF/A copy (doctools.js runs it on the document as Save writes it): the markups and form
// fields drawn into the sheets, every font embedded, an sRGB output intent (and a CMYK profile
// for DeviceCMYK colours), PDF/A-2b metadata (PDF/A-3b when attachments stay, as associated
// files), and what PDF/A forbids taken out (scripts and other actions, transfer functions,
// interpolated pictures, PostScript). A font the file doesn't hold is embedded where pdf.js
// brings a copy of its kind (the standard fonts: Helvetica and Arial as Liberation Sans, Times,
// Courier, Symbol and Zapf Dingbats as pdf.js's Foxit fonts), with widths from its standard
// metrics; any other font missing from the file stops the copy. The result says what was done;
// no full validator runs over it.

const lib = await import(globalThis.window ? "./vendor/pdf-lib/pdf-lib.esm.js" : "pdf-lib");
const { PDFName, PDFDict, PDFArray, PDFRef, PDFStream, PDFHexString, PDFString, PDFHeader, StandardFontEmbedder, StandardFonts } = lib;
import { attachments, dropAttachments, dropUnused, flattenAnnotations, nameOf, resolve, walkSheet, MARKUPS_FILE } from "./docwrite.js";

const N = (key) => PDFName.of(key);

// ---- the colour profile -------------------------------------------------------------------

/** An sRGB display profile (ICC 2.1): the sRGB primaries adapted to D50 and its tone curve. */
export function srgbProfile() {
  const ascii = (s) => [...s].map((c) => c.charCodeAt(0));
  const u32 = (n) => [(n >>> 24) & 255, (n >>> 16) & 255, (n >>> 8) & 255, n & 255];
  const s15 = (v) => u32(Math.round(v * 65536) | 0);
  const xyz = (x, y, z) => [...ascii("XYZ "), 0, 0, 0, 0, ...s15(x), ...s15(y), ...s15(z)];
  const desc = (s) => [...ascii("desc"), 0, 0, 0, 0, ...u32(s.length + 1), ...ascii(s), 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, ...new Array(67).fill(0)];
  const curve = [...ascii("curv"), 0, 0, 0, 0, ...u32(1024)];
  for (let i = 0; i < 1024; i++) {
    const v = i / 1023, linear = v <= 0.04045 ? v / 12.92 : ((v + 0.055) / 1.055) ** 2.4;
    const n = Math.round(linear * 65535);
    curve.push(n >> 8, n & 255);
  }
  const tags = [
    ["desc", desc("sRGB IEC61966-2.1")], ["cprt", [...ascii("text"), 0, 0, 0, 0, ...ascii("No copyright, use freely"), 0]],
    ["wtpt", xyz(0.9642, 1, 0.8249)], ["rXYZ", xyz(0.4360747, 0.2225045, 0.0139322)],
    ["gXYZ", xyz(0.3850649, 0.7168786, 0.0971045)], ["bXYZ", xyz(0.1430804, 0.0606169, 0.7141733)],
    ["rTRC", curve], ["gTRC", curve], ["bTRC", curve],
  ];
  const table = [], data = [];
  let at = 128 + 4 + tags.length * 12;
  const placed = new Map();
  for (const [sig, bytes] of tags) {
    if (!placed.has(bytes)) {
      placed.set(bytes, at);
      data.push(...bytes, ...new Array((4 - (bytes.length % 4)) % 4).fill(0));
      at += bytes.length + ((4 - (bytes.length % 4)) % 4);
    }
    table.push(...ascii(sig), ...u32(placed.get(bytes)), ...u32(bytes.length));
  }
  const header = [
    ...u32(at), 0, 0, 0, 0, 2, 0x10, 0, 0, ...ascii("mntrRGB XYZ "), 0x07, 0xe8, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0,
    ...ascii("acsp"), ...new Array(24).fill(0), 0, 0, 0, 0, ...s15(0.9642), ...s15(1), ...s15(0.8249), ...new Array(48).fill(0),
  ];
  return new Uint8Array([...header, ...u32(tags.length), ...table, ...data]);
}

// ---- metadata -----------------------------------------------------------------------------

const xml = (s) => String(s).replace(/[&<>"']/g, (c) => `&#${c.charCodeAt(0)};`);
const isoDate = (d) => d.toISOString().replace(/\.\d+Z$/, "Z");

/** The XMP packet of a PDF/A copy: its part and conformance, and the document's information as
 *  the Info dictionary holds it. */
function xmpPacket({ part, title, author, subject, keywords, creator, producer, created, modified }) {
  const alt = (tag, text) => (text ? `<${tag}><rdf:Alt><rdf:li xml:lang="x-default">${xml(text)}</rdf:li></rdf:Alt></${tag}>` : "");
  const plain = (tag, text) => (text ? `<${tag}>${xml(text)}</${tag}>` : "");
  return `<?xpacket begin="\uFEFF" id="W5M0MpCehiHzreSzNTczkc9d"?>
<x:xmpmeta xmlns:x="adobe:ns:meta/"><rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
<rdf:Description rdf:about="" xmlns:pdfaid="http://www.aiim.org/pdfa/ns/id/" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:xmp="http://ns.adobe.com/xap/1.0/" xmlns:pdf="http://ns.adobe.com/pdf/1.3/">
<pdfaid:part>${part}</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance>
${alt("dc:title", title)}${author ? `<dc:creator><rdf:Seq><rdf:li>${xml(author)}</rdf:li></rdf:Seq></dc:creator>` : ""}${alt("dc:description", subject)}
${plain("pdf:Keywords", keywords)}${plain("pdf:Producer", producer)}${plain("xmp:CreatorTool", creator)}
<xmp:CreateDate>${isoDate(created)}</xmp:CreateDate><xmp:ModifyDate>${isoDate(modified)}</xmp:ModifyDate><xmp:MetadataDate>${isoDate(modified)}</xmp:MetadataDate>
</rdf:Description></rdf:RDF></x:xmpmeta>
<?xpacket end="w"?>`;
}

// ---- fonts --------------------------------------------------------------------------------

/** The copies pdf.js brings, by kind: [regular, bold, italic, bold italic] files and metrics. */
const KINDS = {
  sans: { files: ["LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf"],
    metrics: [StandardFonts.Helvetica, StandardFonts.HelveticaBold, StandardFonts.HelveticaOblique, StandardFonts.HelveticaBoldOblique], flags: 32 },
  serif: { files: ["FoxitSerif.pfb", "FoxitSerifBold.pfb", "FoxitSerifItalic.pfb", "FoxitSerifBoldItalic.pfb"],
    metrics: [StandardFonts.TimesRoman, StandardFonts.TimesRomanBold, StandardFonts.TimesRomanItalic, StandardFonts.TimesRomanBoldItalic], flags: 32 | 2 },
  mono: { files: ["FoxitFixed.pfb", "FoxitFixedBold.pfb", "FoxitFixedItalic.pfb", "FoxitFixedBoldItalic.pfb"],
    metrics: [StandardFonts.Courier, StandardFonts.CourierBold, StandardFonts.CourierOblique, StandardFonts.CourierBoldOblique], flags: 32 | 1 },
  symbol: { files: ["FoxitSymbol.pfb"], metrics: [StandardFonts.Symbol], flags: 4 },
  dingbats: { files: ["FoxitDingbats.pfb"], metrics: [StandardFonts.ZapfDingbats], flags: 4 },
};

/** The copy that stands for a font by its name ({ kind, file, metrics, italic }), or null. */
function substituteFor(baseFont) {
  const name = String(baseFont).replace(/^[A-Z]{6}\+/, "").toLowerCase();
  const kind = /zapf|dingbat/.test(name) ? "dingbats" : /symbol/.test(name) ? "symbol" : /courier/.test(name) ? "mono"
    : /times/.test(name) ? "serif" : /helvetica|arial/.test(name) ? "sans" : null;
  if (!kind) return null;
  const bold = /bold|black|heavy|semibold|demi/.test(name), italic = /italic|oblique/.test(name);
  const at = KINDS[kind].files.length > 1 ? (bold ? 1 : 0) + (italic ? 2 : 0) : 0;
  return { kind, file: KINDS[kind].files[at], metrics: KINDS[kind].metrics[at], flags: KINDS[kind].flags | (italic ? 64 : 0) };
}

/** The glyph names StandardEncoding gives where WinAnsiEncoding gives others (or none). */
const STANDARD = {
  39: "quoteright", 96: "quoteleft", 161: "exclamdown", 162: "cent", 163: "sterling", 164: "fraction", 165: "yen", 166: "florin",
  167: "section", 168: "currency", 169: "quotesingle", 170: "quotedblleft", 171: "guillemotleft", 172: "guilsinglleft",
  173: "guilsinglright", 174: "fi", 175: "fl", 177: "endash", 178: "dagger", 179: "daggerdbl", 180: "periodcentered",
  182: "paragraph", 183: "bullet", 184: "quotesinglbase", 185: "quotedblbase", 186: "quotedblright", 187: "guillemotright",
  188: "ellipsis", 189: "perthousand", 191: "questiondown", 193: "grave", 194: "acute", 195: "circumflex", 196: "tilde",
  197: "macron", 198: "breve", 199: "dotaccent", 200: "dieresis", 202: "ring", 203: "cedilla", 205: "hungarumlaut",
  206: "ogonek", 207: "caron", 208: "emdash", 225: "AE", 227: "ordfeminine", 232: "Lslash", 233: "Oslash", 234: "OE",
  235: "ordmasculine", 241: "ae", 245: "dotlessi", 248: "lslash", 249: "oslash", 250: "oe", 251: "germandbls",
};

/** The glyph name of each code under an encoding of pdf-lib's standard fonts. */
const namesOf = (encoding) => {
  const out = {};
  for (const [code, name] of Object.values(encoding.unicodeMappings)) out[code] = name;
  return out;
};

/** Code → glyph name for a font of `kind` under its /Encoding (a name or a dictionary). */
function glyphNames(pdf, encoding, kind, embedder) {
  const builtin = kind === "symbol" || kind === "dingbats" ? namesOf(embedder.encoding)
    : { ...namesOf(StandardFontEmbedder.for(StandardFonts.Helvetica).encoding), ...STANDARD };
  const winAnsi = () => namesOf(StandardFontEmbedder.for(StandardFonts.Helvetica).encoding);
  const base = (name) => (name === "WinAnsiEncoding" || name === "MacRomanEncoding" ? winAnsi() : builtin);
  const value = resolve(pdf, encoding);
  if (value instanceof PDFName) return base(nameOf(value));
  if (!(value instanceof PDFDict)) return builtin;
  const names = { ...base(nameOf(resolve(pdf, value.get(N("BaseEncoding"))))) };
  const diffs = resolve(pdf, value.get(N("Differences")));
  let code = 0;
  for (const item of diffs instanceof PDFArray ? diffs.asArray() : []) {
    const v = resolve(pdf, item);
    if (v instanceof PDFName) names[code++] = v.decodeText();
    else if (v && v.asNumber) code = v.asNumber();
  }
  return names;
}

/** A CFF font's name (its Name INDEX's first entry). */
function cffName(bytes) {
  const at = bytes[2], size = bytes[at + 2];
  const offset = (i) => { let n = 0; for (let k = 0; k < size; k++) n = n * 256 + bytes[at + 3 + i * size + k]; return n; };
  const data = at + 3 + 2 * size - 1;
  return String.fromCharCode(...bytes.subarray(data + offset(0), data + offset(1)));
}

/**
 * Embeds a copy of the font in a font dictionary that lacks its program: the file as
 * FontFile2 (TrueType) or FontFile3/Type1C, a descriptor and, where the dictionary had none,
 * widths from the standard metrics. `programs` keeps the streams already embedded, by file.
 */
function embedSubstitute(pdf, font, sub, bytes, programs) {
  const { context } = pdf;
  const truetype = sub.file.endsWith(".ttf");
  if (!programs.has(sub.file)) {
    programs.set(sub.file, context.register(truetype
      ? context.flateStream(bytes, { Length1: bytes.length })
      : context.flateStream(bytes, { Subtype: "Type1C" })));
  }
  const metrics = StandardFontEmbedder.for(sub.metrics);
  const afm = metrics.font;
  const fontName = truetype ? sub.file.replace(/\.ttf$/, "").replace("-Regular", "") : cffName(bytes);
  const names = glyphNames(pdf, font.get(N("Encoding")), sub.kind, metrics);
  if (truetype && sub.kind === "sans") {
    // A TrueType font that isn't symbolic reads its codes through WinAnsi (or MacRoman).
    const encoding = resolve(pdf, font.get(N("Encoding")));
    const base = encoding instanceof PDFDict ? nameOf(resolve(pdf, encoding.get(N("BaseEncoding")))) : nameOf(encoding);
    if (base !== "WinAnsiEncoding" && base !== "MacRomanEncoding") {
      const own = encoding instanceof PDFDict ? resolve(pdf, encoding.get(N("Differences")))?.asArray?.() || [] : [];
      const standard = Object.entries(STANDARD).flatMap(([code, name]) => [Number(code), N(name)]);
      font.set(N("Encoding"), context.obj({ Type: "Encoding", BaseEncoding: "WinAnsiEncoding", Differences: [...standard, ...own] }));
    }
  }
  if (!font.has(N("Widths"))) {
    const widths = [];
    for (let code = 32; code <= 255; code++) widths.push(names[code] ? afm.getWidthOfGlyph(names[code]) || 0 : 0);
    font.set(N("FirstChar"), context.obj(32));
    font.set(N("LastChar"), context.obj(255));
    font.set(N("Widths"), context.obj(widths));
  }
  const descriptor = context.obj({
    Type: "FontDescriptor", FontName: fontName, Flags: sub.flags, FontBBox: afm.FontBBox, ItalicAngle: afm.ItalicAngle,
    Ascent: afm.Ascender ?? afm.FontBBox[3], Descent: afm.Descender ?? afm.FontBBox[1], CapHeight: afm.CapHeight ?? afm.FontBBox[3],
    StemV: afm.StdVW || 80, MissingWidth: 0,
  });
  descriptor.set(N(truetype ? "FontFile2" : "FontFile3"), programs.get(sub.file));
  font.set(N("Subtype"), N(truetype ? "TrueType" : "Type1"));
  font.set(N("BaseFont"), N(fontName));
  font.set(N("FontDescriptor"), context.register(descriptor));
}

/** Every font dictionary a resource dictionary of the document names. */
function fontsOf(pdf) {
  const fonts = new Set();
  for (const [, object] of pdf.context.enumerateIndirectObjects()) {
    const dicts = object instanceof PDFStream ? [object.dict] : object instanceof PDFDict ? [object] : [];
    for (const dict of dicts) {
      const list = [...dict.values()].map((v) => resolve(pdf, v));
      list.push(dict);
      for (const d of list) {
        const named = d instanceof PDFDict ? resolve(pdf, d.get(N("Font"))) : null;
        if (named instanceof PDFDict) for (const f of named.values()) if (resolve(pdf, f) instanceof PDFDict) fonts.add(resolve(pdf, f));
      }
    }
  }
  return fonts;
}

/** Whether a font dictionary holds its program (a composite font: its descendant). */
function embedded(pdf, font) {
  const subtype = nameOf(font.get(N("Subtype")));
  if (subtype === "Type3") return true;
  const target = subtype === "Type0" ? resolve(pdf, resolve(pdf, font.get(N("DescendantFonts")))?.get?.(0)) : font;
  const descriptor = target instanceof PDFDict ? resolve(pdf, target.get(N("FontDescriptor"))) : null;
  return descriptor instanceof PDFDict && ["FontFile", "FontFile2", "FontFile3"].some((k) => descriptor.has(N(k)));
}

// ---- the copy -----------------------------------------------------------------------------

/** The actions PDF/A allows (a link to a place, a file or an address, a named page move…). */
const ALLOWED_ACTIONS = new Set(["GoTo", "GoToR", "GoToE", "URI", "Named", "Thread", "SubmitForm"]);

/** Takes out scripts and the actions PDF/A forbids; answers how many. */
function dropActions(pdf) {
  let count = 0;
  const names = resolve(pdf, pdf.catalog.get(N("Names")));
  if (names instanceof PDFDict && names.has(N("JavaScript"))) { names.delete(N("JavaScript")); count++; }
  for (const [, object] of pdf.context.enumerateIndirectObjects()) {
    if (!(object instanceof PDFDict)) continue;
    if (object.has(N("AA"))) { object.delete(N("AA")); count++; }
    for (const key of ["A", "OpenAction"]) {
      const action = resolve(pdf, object.get(N(key)));
      if (action instanceof PDFDict && !ALLOWED_ACTIONS.has(nameOf(action.get(N("S"))))) { object.delete(N(key)); count++; }
    }
  }
  return count;
}

/** What PDF/A forbids in pictures, graphics states and forms, taken out; answers the problems
 *  that can't be (PostScript). */
function dropForbidden(pdf) {
  const problems = [];
  for (const [, object] of pdf.context.enumerateIndirectObjects()) {
    const dict = object instanceof PDFStream ? object.dict : object;
    if (!(dict instanceof PDFDict)) continue;
    const subtype = nameOf(dict.get(N("Subtype")));
    const type = nameOf(dict.get(N("Type")));
    if (subtype === "Image") {
      if (dict.has(N("Interpolate"))) dict.set(N("Interpolate"), pdf.context.obj(false));
      dict.delete(N("Alternates"));
      dict.delete(N("OPI"));
    } else if (subtype === "Form") {
      dict.delete(N("OPI"));
      dict.delete(N("PS"));
      dict.delete(N("Subtype2"));
    } else if (subtype === "PS") {
      problems.push("A sheet draws PostScript, which PDF/A doesn't allow.");
    } else if (type === "ExtGState") {
      for (const key of ["TR", "HTP", "HTO"]) dict.delete(N(key));
      if (dict.has(N("TR2")) && nameOf(dict.get(N("TR2"))) !== "Default") dict.delete(N("TR2"));
    }
  }
  return [...new Set(problems)];
}

/** Gives the resource dictionaries where DeviceCMYK is drawn a CMYK profile to read it through;
 *  answers whether any. */
function tagCmyk(pdf, profile) {
  const places = new Set();
  const cmykImage = (ref) => nameOf(resolve(pdf, pdf.context.lookup(ref).dict.get(N("ColorSpace")))) === "DeviceCMYK";
  for (const page of pdf.getPages()) {
    walkSheet(pdf, page, {
      visit(op, args, { resources }) {
        if (op === "k" || op === "K" || ((op === "cs" || op === "CS") && args[0]?.name === "DeviceCMYK")
          || (op === "BI" && /\/(CS|ColorSpace)\s*\/(CMYK|DeviceCMYK)\b/.test(args[0] || ""))) places.add(resources);
      },
      image(ref, { resources }) { if (cmykImage(ref)) places.add(resources); },
    });
  }
  if (!places.size) return false;
  const space = pdf.context.obj([N("ICCBased"), pdf.context.register(pdf.context.flateStream(profile, { N: 4 }))]);
  for (const resources of places) {
    if (!(resources instanceof PDFDict)) continue;
    let spaces = resolve(pdf, resources.get(N("ColorSpace")));
    if (!(spaces instanceof PDFDict)) { spaces = pdf.context.obj({}); resources.set(N("ColorSpace"), spaces); }
    spaces.set(N("DefaultCMYK"), space);
  }
  return true;
}

/** Keeps the attachments as associated files of a PDF/A-3 copy. */
function associate(pdf, files, when) {
  const specs = [];
  for (const [name, ref] of files) {
    const spec = resolve(pdf, ref);
    if (!(spec instanceof PDFDict)) continue;
    if (!spec.has(N("AFRelationship"))) spec.set(N("AFRelationship"), N("Unspecified"));
    if (!spec.has(N("F"))) spec.set(N("F"), PDFString.of(name));
    if (!spec.has(N("UF"))) spec.set(N("UF"), PDFHexString.fromText(name));
    const file = resolve(pdf, resolve(pdf, spec.get(N("EF")))?.get?.(N("F")));
    if (file instanceof PDFStream) {
      if (!file.dict.has(N("Subtype"))) file.dict.set(N("Subtype"), N("application/octet-stream"));
      const params = resolve(pdf, file.dict.get(N("Params")));
      if (!(params instanceof PDFDict)) file.dict.set(N("Params"), pdf.context.obj({ ModDate: PDFString.fromDate(when) }));
      else if (!params.has(N("ModDate"))) params.set(N("ModDate"), PDFString.fromDate(when));
    }
    specs.push(ref);
  }
  pdf.catalog.set(N("AF"), pdf.context.obj(specs));
}

const plural = (n, one, many) => (n === 1 ? one : many.replace("#", n));

/**
 * Makes `pdf` (the document as saved, markups as annotations) a PDF/A copy in place and answers
 * the check: { ok, level, notes, problems, attachments }. `asset(path)` reads one of pdf.js's
 * files (standard_fonts/…, iccs/…) as bytes.
 */
export async function toPdfA(pdf, { keepAttachments = false, asset, now = new Date() }) {
  const notes = [], problems = [];
  const userFiles = attachments(pdf).filter(([name]) => name !== MARKUPS_FILE);
  const level = keepAttachments && userFiles.length ? "3b" : "2b";

  const drawn = flattenAnnotations(pdf, (subtype) => (subtype === "Link" ? "keep" : subtype === "Popup" ? "drop" : "draw"));
  pdf.catalog.delete(N("AcroForm"));
  if (drawn) notes.push(plural(drawn, "1 markup or form field is drawn into its sheet.", "# markups and form fields are drawn into their sheets."));
  for (const page of pdf.getPages()) {
    const annots = resolve(pdf, page.node.get(N("Annots")));
    for (const ref of annots instanceof PDFArray ? annots.asArray() : []) {
      const annot = resolve(pdf, ref);
      if (!(annot instanceof PDFDict)) continue;
      annot.set(N("F"), pdf.context.obj(4));
      const ap = resolve(pdf, annot.get(N("AP")));
      if (ap instanceof PDFDict) { ap.delete(N("D")); ap.delete(N("R")); }
    }
  }

  dropAttachments(pdf, (name) => level === "3b" && name !== MARKUPS_FILE);
  if (level === "3b") {
    associate(pdf, userFiles, now);
    notes.push(plural(userFiles.length, "The attached file stays as an associated file, so the copy is PDF/A-3b.", "The # attached files stay as associated files, so the copy is PDF/A-3b."));
  } else if (userFiles.length) {
    notes.push(plural(userFiles.length, "The attached file is left out.", "The # attached files are left out."));
  }
  if (dropActions(pdf)) notes.push("Scripts and actions PDF/A doesn't allow are taken out.");
  problems.push(...dropForbidden(pdf));
  const config = resolve(pdf, resolve(pdf, pdf.catalog.get(N("OCProperties")))?.get?.(N("D")));
  if (config instanceof PDFDict) {
    if (!config.has(N("Name"))) config.set(N("Name"), PDFHexString.fromText("Default"));
    config.delete(N("AS"));
  }
  dropUnused(pdf);

  const programs = new Map(), embeddedNames = new Set();
  for (const font of fontsOf(pdf)) {
    if (embedded(pdf, font)) continue;
    const baseFont = nameOf(font.get(N("BaseFont"))) || "(unnamed)";
    const sub = nameOf(font.get(N("Subtype"))) !== "Type0" && substituteFor(baseFont);
    if (!sub) { problems.push(`The font “${baseFont}” isn't in the file, and there is no copy of it here to embed.`); continue; }
    embedSubstitute(pdf, font, sub, await asset("standard_fonts/" + sub.file), programs);
    embeddedNames.add(`${baseFont.replace(/^[A-Z]{6}\+/, "")} (as ${nameOf(font.get(N("BaseFont")))})`);
  }
  if (embeddedNames.size) notes.push(`Fonts embedded from copies of their kind: ${[...embeddedNames].sort().join(", ")}.`);

  if (tagCmyk(pdf, await asset("iccs/CGATS001Compat-v2-micro.icc"))) notes.push("CMYK colours are read through a CMYK profile.");
  pdf.catalog.set(N("OutputIntents"), pdf.context.obj([{
    Type: "OutputIntent", S: "GTS_PDFA1", OutputConditionIdentifier: PDFString.of("sRGB IEC61966-2.1"),
    Info: PDFString.of("sRGB IEC61966-2.1"), RegistryName: PDFString.of("http://www.color.org"),
    DestOutputProfile: pdf.context.register(pdf.context.flateStream(srgbProfile(), { N: 3 })),
  }]));

  const created = pdf.getCreationDate() || now;
  pdf.setCreationDate(created);
  pdf.setModificationDate(now);
  const info = resolve(pdf, pdf.context.trailerInfo.Info);
  if (info instanceof PDFDict) info.delete(N("Trapped"));
  const packet = xmpPacket({
    part: level[0], title: pdf.getTitle(), author: pdf.getAuthor(), subject: pdf.getSubject(), keywords: pdf.getKeywords(),
    creator: pdf.getCreator(), producer: pdf.getProducer(), created, modified: now,
  });
  pdf.catalog.set(N("Metadata"), pdf.context.register(pdf.context.stream(new TextEncoder().encode(packet), { Type: "Metadata", Subtype: "XML" })));
  pdf.context.header = PDFHeader.forVersion(1, 7);
  if (!pdf.context.trailerInfo.ID) {
    const id = PDFHexString.of([...crypto.getRandomValues(new Uint8Array(16))].map((b) => b.toString(16).padStart(2, "0")).join(""));
    pdf.context.trailerInfo.ID = pdf.context.obj([id, id]);
  }
  notes.push(`An sRGB colour profile and PDF/A-${level} metadata are added.`);
  notes.push("The copy is made to PDF/A's rules as far as this page can; no full PDF/A validator checks it.");
  return { ok: problems.length === 0, level, notes, problems, attachments: userFiles.length };
}
