import { test } from "node:test";
import assert from "node:assert/strict";
import { guide } from "../src/tour.js";

test("the tour shows one step at a time, says each, and ends on Done or Skip; a tip ends on Close", () => {
  const sent = [], cards = [];
  const card = (title, body, buttons) => {
    const c = { title, buttons: Object.fromEntries(buttons), open: true };
    cards.push(c);
    return () => { c.open = false; };
  };
  const { tour, tips } = guide((m) => sent.push(m), card);
  const steps = [{ id: "sheets", title: "Sheets", body: "a" }, { id: "list", title: "Markups List", body: "b" }];

  assert.equal(tour.start(steps), undefined);
  cards[0].buttons.Next();
  assert.deepEqual(cards.map((c) => [c.title, c.open, Object.keys(c.buttons)]),
    [["Sheets", false, ["Next", "Skip"]], ["Markups List", true, ["Done", "Skip"]]]);
  cards[1].buttons.Done();
  tour.start(steps);
  cards[2].buttons.Skip();
  tips.show("palette", "Command Palette", "c");
  cards[3].buttons.Close();
  assert.deepEqual(sent, [
    { type: "tourEvent", id: "sheets", step: 0 }, { type: "tourEvent", id: "list", step: 1 },
    { type: "tipDone", id: "tour" },
    { type: "tourEvent", id: "sheets", step: 0 }, { type: "tipDone", id: "tour" },
    { type: "tipDone", id: "palette" },
  ]);
  assert.ok(cards.every((c) => !c.open));
});
