// Collaborators on the sheet: round the markups each person in the synced document has selected
// on the shown sheet, a frame in their colour with their name (faded while they are idle), over
// the canvas; none while the program hides collaborators (setPresenceVisible).

import { bounds, union } from "./geometry.js";

export class PresenceLayer {
  constructor(ctx) {
    this.ctx = ctx;
    this.visible = true;
    /** The people as the presence message gives them: { client, name, colour, idle, page, selection }. */
    this.people = [];
    this.layer = null;
  }

  setVisible(on) {
    this.visible = !!on;
    this.draw();
  }

  show(people) {
    this.people = people;
    this.draw();
  }

  /** The frames for the shown sheet, drawn again from the people and the model. */
  draw() {
    const { ctx } = this;
    if (!ctx.paper || !ctx.state.viewport) return;
    if (!this.layer) {
      this.layer = document.createElement("div");
      this.layer.style.cssText = "position:absolute;pointer-events:none;overflow:hidden";
      ctx.paper.appendChild(this.layer);
    }
    const { canvas } = ctx;
    Object.assign(this.layer.style, {
      left: canvas.offsetLeft + "px", top: canvas.offsetTop + "px",
      width: canvas.offsetWidth + "px", height: canvas.offsetHeight + "px",
    });
    this.layer.replaceChildren();
    if (!this.visible) return;
    for (const person of this.people) {
      if (person.page !== ctx.state.pageIndex) continue;
      const box = union((person.selection || []).map((id) => ctx.model.get(id))
        .filter((m) => m && m.page === ctx.state.pageIndex).map(bounds));
      if (!box) continue;
      const [x0, y0] = ctx.toView([box[0], box[3]]), [x1, y1] = ctx.toView([box[2], box[1]]);
      const frame = document.createElement("div");
      frame.style.cssText = `position:absolute;left:${Math.min(x0, x1) - 3}px;top:${Math.min(y0, y1) - 3}px;`
        + `width:${Math.abs(x1 - x0) + 2}px;height:${Math.abs(y1 - y0) + 2}px;border:2px solid ${person.colour};`
        + `border-radius:3px;opacity:${person.idle ? 0.45 : 1}`;
      const name = document.createElement("span");
      name.textContent = person.name;
      name.style.cssText = `position:absolute;left:-2px;bottom:100%;padding:1px 4px;background:${person.colour};`
        + "color:#fff;font:11px sans-serif;white-space:nowrap;border-radius:3px 3px 0 0";
      frame.appendChild(name);
      this.layer.appendChild(frame);
    }
  }
}
