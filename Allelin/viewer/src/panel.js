// The page's own panels beside the sheet (the Site Visits panel, the area program): a box on the
// right with a title, a close button and a body the area fills; presentation mode hides them.
// While one of their fields has the keyboard the program hears "editing", so that typing there
// picks no tools.

const STYLE = `
.findings-panel { position: fixed; top: 0; right: 0; bottom: 0; width: 360px; overflow: auto; box-sizing: border-box;
  padding: 10px 12px; background: #fafafa; color: #202124; border-left: 1px solid #c8c8c8; font: 13px sans-serif; z-index: 2; }
.findings-panel h2 { margin: 0 0 8px; font-size: 15px; display: flex; justify-content: space-between; align-items: center; }
.findings-panel h3 { margin: 12px 0 4px; font-size: 13px; }
.findings-panel button { font: inherit; }
.findings-panel input, .findings-panel select { font: inherit; box-sizing: border-box; }
.findings-panel table { border-collapse: collapse; width: 100%; margin: 4px 0; }
.findings-panel td, .findings-panel th { border-bottom: 1px solid #ddd; padding: 3px 4px; text-align: left; vertical-align: top; }
.findings-panel td.n, .findings-panel th.n { text-align: right; }
.findings-panel .row { display: flex; gap: 6px; align-items: center; margin: 4px 0; flex-wrap: wrap; }
.findings-panel .muted { color: #5f6368; }
.findings-panel .short { color: #c62828; }
.findings-panel .item { border-bottom: 1px solid #ddd; padding: 6px 0; }
`;

let styled = false;

/** A panel (hidden until shown): { body, open, show(), hide() }; `post` tells the program. */
export function panel(title, post) {
  if (!styled) {
    const style = document.createElement("style");
    style.textContent = STYLE;
    document.head.appendChild(style);
    styled = true;
  }
  const root = document.createElement("aside");
  root.className = "findings-panel";
  root.hidden = true;
  const head = document.createElement("h2");
  head.textContent = title;
  const close = button("×", () => p.hide());
  close.title = "Close";
  head.appendChild(close);
  const body = document.createElement("div");
  root.append(head, body);
  const field = (e) => /^(INPUT|TEXTAREA|SELECT)$/.test(e.target.tagName);
  root.addEventListener("focusin", (e) => { if (field(e)) post({ type: "editing", id: "", active: true, typing: true }); });
  root.addEventListener("focusout", (e) => { if (field(e)) post({ type: "editing", id: "", active: false, typing: false }); });
  document.body.appendChild(root);
  const p = {
    body,
    get open() { return !root.hidden; },
    // The page's panels take one place: the one shown, the others give way.
    show() { for (const other of document.querySelectorAll(".findings-panel")) other.hidden = other !== root; },
    hide() { root.hidden = true; },
  };
  return p;
}

/** A button that runs `fn`. */
export function button(text, fn) {
  const b = document.createElement("button");
  b.type = "button";
  b.textContent = text;
  b.addEventListener("click", fn);
  return b;
}

/** An element with text and a class. */
export function el(tag, text = "", className = "") {
  const e = document.createElement(tag);
  if (text) e.textContent = text;
  if (className) e.className = className;
  return e;
}
