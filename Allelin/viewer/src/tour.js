// The guided tour and the one-time tips, as the programs call them (window.allelin.tour.start,
// window.allelin.tips.show): one card over the sheet with a heading, words and buttons. The tour
// says "tourEvent" (id, 0-based step) as each step shows and "tipDone" with the id "tour" when it
// ends, finished or skipped; a tip says "tipDone" with its id when it is closed.

const TOUR_ID = "tour";

/** The tour and tips over `card(title, body, buttons)`, which shows a card whose buttons are
 *  [label, onClick] pairs and returns the function that takes it away again. */
export function guide(post, card) {
  return {
    tour: {
      /** Shows the first step and returns; the rest follow the user's Next / Done or Skip. */
      start(steps) {
        const list = Array.from(steps || []);
        let index = 0, close = () => {};
        const end = () => { close(); post({ type: "tipDone", id: TOUR_ID }); };
        const step = () => {
          close();
          const s = list[index];
          if (!s) { post({ type: "tipDone", id: TOUR_ID }); return; }
          const next = () => { index++; step(); };
          close = card(s.title, s.body, [[index === list.length - 1 ? "Done" : "Next", next], ["Skip", end]]);
          post({ type: "tourEvent", id: s.id, step: index });
        };
        step();
      },
    },
    tips: {
      show(id, title, body) {
        const close = card(title, body, [["Close", () => { close(); post({ type: "tipDone", id }); }]]);
      },
    },
  };
}

/** A card in the document: a box at the bottom of the window, gone when closed. */
export function domCard(document) {
  return (title, body, buttons) => {
    const box = document.createElement("div");
    box.className = "card";
    box.setAttribute("role", "dialog");
    const heading = box.appendChild(document.createElement("h2"));
    heading.textContent = String(title || "");
    box.appendChild(document.createElement("p")).textContent = String(body || "");
    const row = box.appendChild(document.createElement("div"));
    for (const [label, onClick] of buttons) {
      const button = row.appendChild(document.createElement("button"));
      button.textContent = label;
      button.addEventListener("click", onClick);
    }
    document.body.appendChild(box);
    row.firstChild?.focus();
    return () => box.remove();
  };
}
