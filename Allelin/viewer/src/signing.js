// Digital signatures and seals (DigitalSign, SignedSave, SealPage). The program holds the keys and
// makes the CMS; the page finds the signatures a document carries as it opens, says whether it
// can sign, writes what Sign Digitally adds (the unsaved changes, then the signature's field and
// placeholders as an update after them), PUTs the bytes the byte range covers to the document's
// address with ?sign, fills in the CMS the program answers and saves the file. Save appends to a
// signed file rather than writing it anew, so its signatures stay valid (save.js asks here).
// Seal Set puts the seal's pictures and statement on the chosen sheets as markups, and can add a
// verification page.

import * as saving from "./save.js";
import { appender } from "./update.js";
import { fillContents, placeRange, prepare, shown, signaturesOf } from "./signatures.js";
import { TEMPLATES, inkBounds, resolveStatement, sealDate, sealLayout, sealSheets, verificationLines, wrap } from "./seals.js";

/** A picture taken from a PDF is at most this many pixels on its longer side, cut from its page
 *  drawn at up to 4 pixels a point and no more than DRAWN pixels on its longer side. */
const PICTURE = 600, DRAWN = 4096;

export function api(ctx) {
  const { model, state, post, PDFDocument } = ctx;
  const { StandardFonts } = ctx.pdflib;
  /** The document as it opened (and its bytes, when signed), and the signatures it carried. */
  let opened = null, signedBytes = null, carried = { signatures: [], docMDP: null }, encrypted = false;
  /** The picture the last seal put down that its signature goes over. */
  let sealPicture = null;

  ctx.events.on("open", async (doc) => {
    opened = doc;
    signedBytes = null;
    carried = { signatures: [], docMDP: null };
    encrypted = false;
    try {
      const [{ info }, fields] = await Promise.all([doc.getMetadata(), doc.getFieldObjects()]);
      encrypted = !!info.EncryptFilterName;
      const signable = fields && Object.values(fields).some((list) => list.some((f) => f.type === "signature"));
      if (!signable || encrypted) return;
      const bytes = await doc.getData();
      const read = signaturesOf(await PDFDocument.load(bytes, { updateMetadata: false }));
      if (opened === doc) [carried, signedBytes] = [read, bytes];
    } catch (error) {
      post({ type: "log", text: "signatures: " + ((error && error.message) || error) });
    }
  });
  // A change of the sheets undone back to the signed bytes: Save appends to them again.
  ctx.events.on("pages", async () => {
    const doc = state.doc;
    if (!signedBytes || doc === opened) return;
    const bytes = await doc.getData();
    if (doc === state.doc && bytes.length === signedBytes.length && bytes.every((b, i) => b === signedBytes[i])) opened = doc;
  });

  const rewritten = () => state.doc !== opened;
  const describe = (s) => (s.name ? `${s.name}'s signature` : `the signature in “${s.field}”`);

  /** The signed document's part of the save plan: the signatures a rewrite breaks (the sheets
   *  changed), the certification and the change it refuses; and no compacting. */
  function plan() {
    const { signatures, docMDP } = carried;
    if (!signatures.length && !docMDP) return {};
    const refused = docMDP && (rewritten() || (docMDP < 3 && model.dirty));
    return {
      ok: false, reason: "Compacting would break its signatures.",
      reasons: rewritten() ? signatures.map(describe) : [],
      certified: docMDP || 0,
      certifiedMessage: refused ? (rewritten() ? "Its sheets were changed." : "Its markups were changed.") : "",
    };
  }
  saving.signed.plan = plan;
  // Save adds to the signed file as an update; with nothing changed, it writes the file as it is.
  saving.signed.update = (pdf, original, saved) => {
    if (!carried.signatures.length || rewritten()) return null;
    return saved.dirty ? appender(pdf, original) : async () => original;
  };

  /** Whether this document can be signed now, and why not. */
  function canSign() {
    if (!state.doc) return { ok: false, reason: "No document is open." };
    if (encrypted) return { ok: false, reason: "The PDF is encrypted, so it can't be signed here." };
    if (carried.docMDP === 1) return { ok: false, reason: "It is certified with no changes allowed, so it can't take another signature." };
    const p = plan();
    if (p.reasons && p.reasons.length)
      return { ok: false, reason: "Its sheets were changed after it was signed, so signing now would break its signatures. Save a copy first." };
    if (p.certifiedMessage) return { ok: false, reason: p.certifiedMessage + " Its certification allows no such change." };
    return { ok: true, signed: carried.signatures.length > 0 };
  }

  /** The signature picture `id` (else the last seal's), as the signature's place: { id, page, rect, picture }. */
  function pictureOf(id) {
    const m = model.get(id || sealPicture);
    return m && m.type === "stamp" && m.picture ? { id: m.id, page: m.page, rect: m.geometry.rect, picture: m.picture } : null;
  }

  /**
   * Signs the document (SignOptions): the unsaved changes saved as Save writes them, the
   * signature added as an update after them, its bytes signed by the program through `url`
   * (else the document's own address) with ?sign, the file saved. Answers { ok } or { ok: false,
   * reason }; the file on disk is only written once the signature is made.
   */
  async function sign(options = {}) {
    const can = canSign();
    if (!can.ok) return can;
    const over = options.appearance === "picture" ? pictureOf(options.picture) : null;
    const original = await state.doc.getData();
    const saved = over ? Object.create(model, { markups: { value: model.markups.filter((m) => m.id !== over.id) }, dirty: { value: true } }) : model;
    const base = saved.dirty || rewritten() ? await saving.writePdf(PDFDocument, original, saved) : original;
    const pdf = await PDFDocument.load(base, { updateMetadata: false });
    const write = appender(pdf, base);
    const page = Math.min(Math.max(0, Math.floor(Number(options.page ?? state.pageIndex)) || 0), pdf.getPageCount() - 1);
    await prepare(pdf, options, {
      at: new Date(), page, over, box: !over && options.appearance !== "invisible",
      picture: options.boxPicture || null, first: !can.signed,
    });
    const bytes = await write();
    const { hole, signed } = placeRange(bytes, base.length);
    const url = options.url || state.url;
    const answer = await fetch(url + (url.includes("?") ? "&" : "?") + "sign", { method: "PUT", body: signed });
    if (!answer.ok) return { ok: false, reason: (await answer.text()) || `The signature wasn't made (HTTP ${answer.status}).` };
    fillContents(bytes, hole, new Uint8Array(await answer.arrayBuffer()));
    const put = await fetch(state.url, { method: "PUT", headers: { "Content-Type": "application/pdf" }, body: bytes });
    if (!put.ok) return { ok: false, reason: (await put.text()) || `The signed file wasn't written (HTTP ${put.status}).` };
    model.dirty = false;
    await ctx.events.emit("saved");
    return { ok: true };
  }

  const label = (index) => (model.pages[index] && model.pages[index].label) || String(index + 1);
  const measurer = document.createElement("canvas").getContext("2d");
  const measure = (text, size) => {
    measurer.font = `${size}px Helvetica, Arial, sans-serif`;
    return measurer.measureText(text).width;
  };

  /** The seal (SealPreset.Resolve, with the sheets) laid on `target`'s sheets, `doc` (pdf.js) giving
   *  their sizes and `name` the file's: { made: the markups (not yet in the model), sheets: the
   *  labels of the sheets sealed, picture: the one a signature can go over }. */
  async function lay(target, spec, doc, name) {
    const made = [], sheets = [], at = new Date();
    const size = Number(spec.fontSize) || 7, width = Number(spec.width) || 108;
    const label = (index) => (target.pages[index] && target.pages[index].label) || String(index + 1);
    for (const index of sealSheets(target.pages, spec.sheets)) {
      const page = await doc.getPage(index + 1);
      const sheet = shown(page.view, page.rotate);
      const statement = resolveStatement(spec.statement, { ...spec.fields, file: (spec.fields || {}).file ?? name },
        { date: sealDate(at), sheet: label(index) }).trim();
      const lines = statement ? wrap(statement, width, (t) => measure(t, size)).length : 0;
      const style = sheet.turn ? { rotation: sheet.turn } : {};
      for (const { part, box } of sealLayout(spec, [sheet.width, sheet.height], lines ? lines * size * 1.25 + 2 : 0)) {
        const [cx, cy] = sheet.point([(box[0] + box[2]) / 2, (box[1] + box[3]) / 2]);
        const [hw, hh] = [(box[2] - box[0]) / 2, (box[3] - box[1]) / 2];
        const rect = [cx - hw, cy - hh, cx + hw, cy + hh];
        made.push(part === "statement"
          ? target.make("text", index, { rect }, { color: "#000000", fontSize: size, align: "left", valign: "top", margin: 0, border: false, ...style },
            { subject: "Seal statement", contents: statement })
          : target.make("stamp", index, { rect }, { opacity: 1, ...style },
            { subject: part === "seal" ? "Seal" : "Signature", picture: spec[part].picture }));
      }
      sheets.push(label(index));
    }
    const picture = made.find((m) => m.subject === "Signature") || made.find((m) => m.subject === "Seal");
    return { made, sheets, picture };
  }

  /** Puts the seal on the open document's sheets as markups, one step: { sealed: the markups put
   *  down, sheets: the labels of the sheets sealed }. */
  async function apply(spec) {
    const { made, sheets, picture } = await lay(model, spec, state.doc, state.name);
    model.change("add", () => made.forEach((m) => model.put(m)));
    sealPicture = picture ? picture.id : null;
    return { sealed: made.length, sheets };
  }

  /** A set file's seal (batch's seal): laid on its model `target` (a copy the set writes back, by
   *  this user), `doc` its file opened; { sealed, sheets, picture: where its signature can go }. */
  ctx.sealModel = async (target, spec, doc, name) => {
    target.author = model.author;
    const { made, sheets, picture } = await lay(target, spec, doc, name);
    target.load([...target.markups, ...made], target.layers, target.columns, target.revisions);
    return { sealed: made.length, sheets, picture: picture ? { id: picture.id, page: picture.page, rect: picture.geometry.rect, picture: picture.picture } : null };
  };

  /** A set file's bytes signed (SignOptions, its `url` the address the program signs through),
   *  over `over` (a picture's { page, rect, picture }) when asked: the signature added as an
   *  update, its bytes signed by the program with ?sign. Answers the signed bytes. */
  ctx.signBytes = async (bytes, options, over = null) => {
    const pdf = await PDFDocument.load(bytes, { updateMetadata: false });
    const write = appender(pdf, bytes);
    const place = options.appearance === "picture" ? over : null;
    await prepare(pdf, options, { at: new Date(), page: over ? over.page : 0, over: place, box: !place && options.appearance !== "invisible",
      first: !signaturesOf(pdf).signatures.length });
    const signed = await write();
    const { hole, signed: covered } = placeRange(signed, bytes.length);
    const answer = await fetch(options.url + (options.url.includes("?") ? "&" : "?") + "sign", { method: "PUT", body: covered });
    if (!answer.ok) throw new Error((await answer.text()) || `The signature wasn't made (HTTP ${answer.status}).`);
    return fillContents(signed, hole, new Uint8Array(await answer.arrayBuffer()));
  };

  /** Adds the verification page (SealPreset.VerificationInfo, the file and the sheets sealed) as the
   *  document's last sheet. */
  async function appendVerification(info) {
    const pdf = await ctx.editable();
    const font = await pdf.embedFont(StandardFonts.Helvetica), bold = await pdf.embedFont(StandardFonts.HelveticaBold);
    const known = new Set(font.getCharacterSet());
    const safe = (line) => Array.from(line, (c) => (known.has(c.codePointAt(0)) ? c : "?")).join("");
    const page = pdf.addPage([612, 792]);
    page.drawText("Seal Verification", { x: 72, y: 700, size: 20, font: bold });
    let y = 660;
    for (const line of verificationLines(info)) {
      for (const part of wrap(safe(line), 468, (t) => font.widthOfTextAtSize(t, 11))) {
        page.drawText(part, { x: 72, y, size: 11, font });
        y -= 16;
      }
    }
    const count = pdf.getPageCount();
    await ctx.replaceDocument(await pdf.save(), Array.from({ length: count }, (_, i) => (i < count - 1 ? i : -1)), "seal",
      { current: state.pageIndex, fields: Array.from({ length: count }, (_, i) => (i < count - 1 ? null : { title: "Seal Verification" })) });
  }

  /** The first page of a PDF (base64) drawn as a picture, cut to what it draws: { image, aspect }. */
  function pictureFromPdf(b64) {
    return ctx.withPdf(Uint8Array.from(atob(b64), (c) => c.charCodeAt(0)), async (doc) => {
      const page = await doc.getPage(1);
      const natural = page.getViewport({ scale: 1 });
      const viewport = page.getViewport({ scale: Math.min(4, DRAWN / Math.max(natural.width, natural.height)) });
      const canvas = document.createElement("canvas");
      canvas.width = Math.max(1, Math.round(viewport.width));
      canvas.height = Math.max(1, Math.round(viewport.height));
      const context = canvas.getContext("2d");
      await page.render({ canvasContext: context, viewport, background: "rgba(0,0,0,0)" }).promise;
      const ink = inkBounds(context.getImageData(0, 0, canvas.width, canvas.height));
      if (!ink) return {};
      const [x0, y0, x1, y1] = ink;
      const fit = Math.min(1, PICTURE / Math.max(x1 - x0, y1 - y0));
      const cut = document.createElement("canvas");
      cut.width = Math.max(1, Math.round((x1 - x0) * fit));
      cut.height = Math.max(1, Math.round((y1 - y0) * fit));
      cut.getContext("2d").drawImage(canvas, x0, y0, x1 - x0, y1 - y0, 0, 0, cut.width, cut.height);
      return { image: cut.toDataURL("image/png"), aspect: (x1 - x0) / (y1 - y0) };
    });
  }

  return {
    digitalSignatures: {
      canSign,
      /** The selected signature picture the signature can go over: { id }, or null. */
      selectedPicture: (ids) => {
        const m = (ids || []).map((id) => model.get(id)).find((m) => m && m.type === "stamp" && m.picture && m.subject === "Signature");
        return m ? { id: m.id } : null;
      },
      /** The signatures the document carried as it opened, for the program to check against the file. */
      list: () => ({
        signatures: carried.signatures.map(({ field, name, ...s }) => ({ name: name || field, ...s })),
        docMDP: carried.docMDP,
      }),
      sign,
    },
    seal: {
      /** The statement templates: [{ id, name, text }]. */
      templates: () => TEMPLATES,
      /** The statement as it would read on the shown sheet. */
      resolveStatement: (text, fields) => resolveStatement(text, { ...fields, file: (fields || {}).file ?? state.name },
        { date: sealDate(new Date()), sheet: label(state.pageIndex) }),
      pictureFromPdf,
      apply,
      appendVerification,
    },
  };
}
