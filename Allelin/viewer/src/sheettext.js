// The drawing's own text, laid over the sheet by pdf.js's text layer so that it can be selected
// as text is: the program hears the selection ("textSelection", TextSelection.cs), what is
// copied from it ("copyText"), and markupTextSelection draws highlight, underline or strikeout
// markups over it, one a line of the selection (grouped when several): a highlight as an ink
// stroke along the line as wide as the line is high, an underline along its foot, a strikeout
// through its middle.

import { bounds } from "./geometry.js";
import { newId } from "./marks.js";

const TYPES = new Set(["highlight", "underline", "strikeout"]);
/** The subject each kind of text markup takes, as the Markups list names it. */
const SUBJECTS = { highlight: "Highlight", underline: "Underline", strikeout: "Strikeout" };

const STYLE = `
.sheetText { position: absolute; overflow: clip; line-height: 1; text-align: initial; z-index: 1; pointer-events: none;
  -webkit-text-size-adjust: none; text-size-adjust: none; transform-origin: 0 0;
  --min-font-size: 1; --text-scale-factor: calc(var(--total-scale-factor) * var(--min-font-size));
  --min-font-size-inv: calc(1 / var(--min-font-size)); --scale-round-x: 1px; --scale-round-y: 1px; }
.sheetText :is(span, br) { color: transparent; position: absolute; z-index: 1; white-space: pre; cursor: text; transform-origin: 0% 0%;
  --font-height: 0; font-size: calc(var(--text-scale-factor) * var(--font-height));
  --scale-x: 1; --rotate: 0deg; transform: rotate(var(--rotate)) scaleX(var(--scale-x)) scale(var(--min-font-size-inv)); }
.sheetText:is(.live, .selecting) span { pointer-events: auto; }
.sheetText .endOfContent { display: block; position: absolute; inset: 100% 0 0; z-index: 0; cursor: default; user-select: none; }
.sheetText.selecting .endOfContent { top: 0; pointer-events: auto; }
.sheetText ::selection { background: rgba(0, 90, 255, 0.3); }
.sheetText br::selection { background: transparent; }
`;

/** Boxes of selected text (client rects: left, top, right, bottom) joined into one a line: those
 *  that share most of their height and touch or overlap along it; slivers left out. */
export function lineBoxes(rects) {
  const lines = [];
  for (const r of rects) {
    if (r.right - r.left < 0.5 || r.bottom - r.top < 0.5) continue;
    const line = lines.find((l) => {
      const shared = Math.min(l.bottom, r.bottom) - Math.max(l.top, r.top);
      const height = Math.min(l.bottom - l.top, r.bottom - r.top);
      return shared > 0.5 * height && r.left <= l.right + height && r.right >= l.left - height;
    });
    if (line) {
      Object.assign(line, { left: Math.min(line.left, r.left), top: Math.min(line.top, r.top), right: Math.max(line.right, r.right), bottom: Math.max(line.bottom, r.bottom) });
    } else lines.push({ left: r.left, top: r.top, right: r.right, bottom: r.bottom });
  }
  return lines;
}

export function api(ctx) {
  const style = document.createElement("style");
  style.textContent = STYLE;
  document.head.append(style);
  const layer = document.createElement("div");
  layer.className = "sheetText";
  // While text is being selected this covers the sheet, just after the text the selection ends
  // in, so that dragging past the text keeps the selection to it (as pdf.js's viewer does).
  const end = document.createElement("div");
  end.className = "endOfContent";
  const contents = new Map();   // sheet index → its text content, for the open document
  let task = null, told = "", boxes = [], shownTurn = 0;

  const inLayer = (node) => !!node && layer.contains(node);
  /** The selected text of the drawing ("" when the selection is elsewhere or none). */
  const selected = () => {
    const s = document.getSelection();
    return s && s.rangeCount && inLayer(s.anchorNode) && inLayer(s.focusNode) ? s.toString() : "";
  };
  ctx.selectedText = selected;

  ctx.events.on("open", () => { contents.clear(); layer.replaceChildren(); });
  ctx.events.on("shown", async ({ index, page, viewport }) => {
    const turn = ++shownTurn;
    if (task) task.cancel();
    task = null;
    if (!contents.has(index)) contents.set(index, page.getTextContent());
    const own = await contents.get(index);
    if (turn !== shownTurn) return;
    // The words recognized on a scanned sheet are selected as its own text is (protect.js).
    const ocr = ctx.ocrText ? ctx.ocrText(index, viewport) : null;
    const content = ocr ? { ...own, items: own.items.concat(ocr.items), styles: { ...own.styles, ...ocr.styles } } : own;
    layer.replaceChildren();
    boxes = [];
    layer.style.setProperty("--total-scale-factor", viewport.scale);
    layer.style.left = ctx.canvas.offsetLeft + "px";
    layer.style.top = ctx.canvas.offsetTop + "px";
    ctx.paper.append(layer);
    const mine = task = new ctx.pdfjs.TextLayer({ textContentSource: content, container: layer, viewport });
    await mine.render().catch(() => {});
    if (task !== mine) return;
    task = null;
    layer.append(end);
    const base = layer.getBoundingClientRect();
    boxes = [...layer.querySelectorAll("span")].map((span) => {
      const r = span.getBoundingClientRect();
      return [r.left - base.left, r.top - base.top, r.right - base.left, r.bottom - base.top];
    });
  });

  // The text takes the pointer (to be selected) under the Select tool, over text where no
  // markup lies; elsewhere the pointer goes to the markups under it.
  ctx.paper.addEventListener("pointermove", (e) => {
    if (e.buttons || !ctx.state.viewport) return;
    const base = layer.getBoundingClientRect();
    const x = e.clientX - base.left, y = e.clientY - base.top;
    const tool = ctx.tool ? ctx.tool.name : "select";
    let live = tool === "select" && boxes.some(([l, t, r, b]) => x >= l && x <= r && y >= t && y <= b);
    if (live) {
      const [px, py] = ctx.toPdf(e);
      live = !ctx.model.onPage(ctx.state.pageIndex).some((m) => {
        const b = ctx.visible(m) && bounds(m);
        return b && px >= b[0] && px <= b[2] && py >= b[1] && py <= b[3];
      });
    }
    layer.classList.toggle("live", live);
  });

  layer.addEventListener("pointerdown", () => layer.classList.add("selecting"));
  document.addEventListener("pointerup", () => {
    layer.classList.remove("selecting");
    layer.append(end);
  });
  document.addEventListener("selectionchange", () => {
    const s = document.getSelection();
    if (layer.classList.contains("selecting") && s.rangeCount && inLayer(s.focusNode)) {
      const focus = s.focusNode.nodeType === Node.TEXT_NODE ? s.focusNode.parentNode : s.focusNode;
      const back = s.anchorNode === s.focusNode ? s.focusOffset < s.anchorOffset
        : !!(s.anchorNode.compareDocumentPosition(s.focusNode) & Node.DOCUMENT_POSITION_PRECEDING);
      if (focus !== end && focus.parentNode === layer) focus[back ? "before" : "after"](end);
    }
    const text = selected();
    if (text === told) return;
    told = text;
    ctx.post({ type: "textSelection", text });
  });
  document.addEventListener("copy", () => {
    const text = selected();
    if (text) ctx.post({ type: "copyText", text });
  });

  return {
    /** Draws text markups of `type` over the selected text of the drawing, in `style`, as one
     *  step; the selection goes. Answers the markups' ids (none with nothing selected). */
    markupTextSelection(type, markupStyle) {
      const s = document.getSelection();
      if (!TYPES.has(type) || !selected()) return [];
      const rects = [];
      for (let i = 0; i < s.rangeCount; i++) rects.push(...s.getRangeAt(i).getClientRects());
      const at = (x, y) => ctx.toPdf({ clientX: x, clientY: y });
      const lines = lineBoxes(rects);
      const group = lines.length > 1 ? newId() : "";
      const made = ctx.model.change("edit", () => lines.map((r) => {
        const high = Math.hypot(...[0, 1].map((i) => at(r.left, r.top)[i] - at(r.left, r.bottom)[i]));
        const style = { ...(markupStyle || {}) };
        let y = r.bottom, inset = 0;
        if (type === "highlight") { y = (r.top + r.bottom) / 2; inset = Math.min((r.bottom - r.top) / 2, (r.right - r.left) / 2); style.width = high; }
        else if (type === "strikeout") y = (r.top + r.bottom) / 2;
        const points = [at(r.left + inset, y), at(r.right - inset, y)];
        return ctx.model.put({ ...ctx.model.make(type, ctx.state.pageIndex, { points }, style, { subject: SUBJECTS[type] }), group });
      }));
      s.removeAllRanges();
      return made.map((m) => m.id);
    },
  };
}
