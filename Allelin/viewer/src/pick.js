// Asking the user for something on the sheet while the tools wait (a link's region or view, the
// title block's boxes): a band over the view saying what to do, with its buttons, and, when a box
// is wanted, a box dragged on the sheet (the tools don't see that drag). Escape gives up, Enter
// takes the first button. One question at a time: a new one gives up the last.

const BAND = "position:fixed;top:10px;left:50%;transform:translateX(-50%);z-index:10;display:flex;gap:8px;align-items:center;" +
  "padding:8px 12px;border-radius:8px;background:#202124;color:#fff;font:13px sans-serif;box-shadow:0 2px 8px rgba(0,0,0,.5)";

let current = null;

/** A box [x0, y0, x1, y1] from two corners. */
export const rectOf = (a, b) => [Math.min(a[0], b[0]), Math.min(a[1], b[1]), Math.max(a[0], b[0]), Math.max(a[1], b[1])];

/**
 * Asks: `text` says what to do, `buttons` ([{ key, label }]) end it with their key; with `box`, a
 * box dragged on the sheet ends it, `show(rect | null)` drawing it while it is dragged. Answers
 * { button } or { rect } (PDF space), or null when given up.
 */
export function ask(ctx, { text, buttons = [], box = false, show = () => {} }) {
  if (current) current(null);
  return new Promise((resolve) => {
    const band = document.createElement("div");
    band.className = "ask";
    band.style.cssText = BAND;
    band.append(Object.assign(document.createElement("span"), { textContent: text }));
    for (const b of [...buttons, { key: null, label: "Cancel" }]) {
      const button = Object.assign(document.createElement("button"), { textContent: b.label });
      button.addEventListener("click", () => done(b.key === null ? null : { button: b.key }));
      band.append(button);
    }
    document.body.append(band);
    let drag = null;
    const stop = (e) => { e.stopPropagation(); e.preventDefault(); };
    const down = (e) => {
      if (!box || e.button) return;
      stop(e);
      drag = { from: ctx.toPdf(e), to: ctx.toPdf(e) };
    };
    const move = (e) => {
      if (!drag) return;
      stop(e);
      drag.to = ctx.toPdf(e);
      show(rectOf(drag.from, drag.to));
    };
    const up = (e) => {
      if (!drag) return;
      stop(e);
      const rect = rectOf(drag.from, ctx.toPdf(e));
      drag = null;
      show(null);
      // A click is no box: at least 4 CSS pixels each way.
      const least = 4 / (ctx.state.viewport ? ctx.state.viewport.scale : 1);
      if (rect[2] - rect[0] >= least && rect[3] - rect[1] >= least) done({ rect });
    };
    const key = (e) => {
      if (e.key !== "Escape" && e.key !== "Enter") return;
      stop(e);
      e.stopImmediatePropagation();
      done(e.key === "Escape" || !buttons.length ? null : { button: buttons[0].key });
    };
    const events = [["pointerdown", down], ["pointermove", move], ["pointerup", up]];
    for (const [type, fn] of events) ctx.paper.addEventListener(type, fn, true);
    window.addEventListener("keydown", key, true);
    function done(answer) {
      if (current !== done) return;
      current = null;
      for (const [type, fn] of events) ctx.paper.removeEventListener(type, fn, true);
      window.removeEventListener("keydown", key, true);
      band.remove();
      show(null);
      resolve(answer);
    }
    current = done;
  });
}
