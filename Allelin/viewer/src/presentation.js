// Presentation mode (window.allelin.presentation, PresentationText.cs, MainWindow.Printing.cs): the
// program takes its chrome away and goes full screen; the page takes its own away (panels, cards,
// the grey desk, the selection and handles) and shows one sheet at a time fitted on black. A
// click, Space, Return, → or Page Down goes on a sheet; ←, Backspace or Page Up back; Home and End
// to the first and last. Escape ends it, and the program hears { type: "presentation", active:
// false } to bring its chrome back.

const STYLE = `
body.presenting, body.presenting #view { background: #000; }
body.presenting #view { overflow: hidden; }
body.presenting #paper { padding: 0; }
body.presenting #marks { left: 0; top: 0; }
body.presenting #sheet { box-shadow: none; }
body.presenting .findings-panel, body.presenting .card { display: none; }
.presenting-cover { position: fixed; inset: 0; z-index: 3; cursor: default; }
`;

/** The sheet a key goes to from `index` of `count`; null for a key that doesn't move. */
export function step(key, index, count) {
  if ([" ", "Enter", "ArrowRight", "ArrowDown", "PageDown"].includes(key)) return Math.min(count - 1, index + 1);
  if (["ArrowLeft", "ArrowUp", "PageUp", "Backspace"].includes(key)) return Math.max(0, index - 1);
  if (key === "Home") return 0;
  if (key === "End") return count - 1;
  return null;
}

export function api(ctx) {
  const { state, model, post } = ctx;
  let before = null;   // what the view was: { zoom, fitting, index }
  const style = document.createElement("style");
  style.textContent = STYLE;
  document.head.appendChild(style);
  const cover = document.createElement("div");
  cover.className = "presenting-cover";
  cover.hidden = true;
  document.body.appendChild(cover);

  const go = (index) => {
    if (index === null || index === state.pageIndex) return;
    state.fitting = "page";
    ctx.goTo(index);
  };
  cover.addEventListener("click", () => go(step(" ", state.pageIndex, state.pageCount)));
  cover.addEventListener("contextmenu", (e) => { e.preventDefault(); go(step("PageUp", state.pageIndex, state.pageCount)); });
  cover.addEventListener("wheel", (e) => { e.preventDefault(); go(step(e.deltaY > 0 ? "PageDown" : "PageUp", state.pageIndex, state.pageCount)); }, { passive: false });

  // While presenting, keys move through the sheets and reach nothing else on the page.
  window.addEventListener("keydown", (e) => {
    if (!before) return;
    e.preventDefault();
    e.stopImmediatePropagation();
    if (e.key === "Escape") {
      stop();
      post({ type: "presentation", active: false });
      return;
    }
    go(step(e.key, state.pageIndex, state.pageCount));
  }, true);

  function start() {
    if (before || !state.page) return;
    before = { zoom: state.zoom, fitting: state.fitting, index: state.pageIndex };
    window.allelin.setTool("select");
    model.select([]);
    document.body.classList.add("presenting");
    cover.hidden = false;
    cover.focus();
    window.allelin.fit();
  }

  function stop() {
    if (!before) return;
    const was = before;
    before = null;
    document.body.classList.remove("presenting");
    cover.hidden = true;
    if (was.fitting === "page") window.allelin.fit();
    else if (was.fitting === "width") window.allelin.fitWidth();
    else ctx.zoomTo(was.zoom);
  }

  return {
    presentation: {
      /** Starts the show on the sheet shown. */
      start,
      /** Ends it; the view is as it was (the sheet reached stays shown). */
      stop,
    },
  };
}
