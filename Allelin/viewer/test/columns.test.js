import { test } from "node:test";
import assert from "node:assert/strict";
import { checkFormula, cleanColumns, columnText } from "../src/columns.js";

const columns = cleanColumns([
  { key: "c1", name: "Rate", type: "number", unit: "$", decimals: 2 },
  { key: "c2", name: "Cost", type: "formula", formula: "[Length] * [Rate]", unit: "$", decimals: 2 },
  { key: "c3", name: "With tax", type: "formula", formula: "([Cost] + 10) * 1.5" },
  { key: "c4", name: "Note", type: "text" },
  { key: "c5", name: "Per area", type: "formula", formula: "[Cost] / [Area]" },
  { key: "c6", name: "Band", type: "formula", formula: "if(length >= 10, round(length × 1.234, 1), 0) − 1" },
]);

test("a formula reads, or says what is wrong with it", () => {
  assert.equal(checkFormula("[Length] * [rate] - (2 + [Count]) / 4", columns, "c9"), "");
  assert.equal(checkFormula("area * [Rate] > 3", columns, "c9"), "");
  assert.match(checkFormula("sqrt(area)", columns, "c9"), /isn't a function/);
  assert.match(checkFormula("if(area, 1)", columns, "c9"), /if takes three/);
  assert.match(checkFormula("[Length] * [Price]", columns, "c9"), /\[Price\] is neither a measure/);
  assert.match(checkFormula("[Length] *", columns, "c9"), /ends too soon/);
  assert.match(checkFormula("([Length] * 2", columns, "c9"), /isn't closed/);
  assert.match(checkFormula("[Length] $ 2", columns, "c9"), /can't be read/);
  assert.match(checkFormula("[With tax] + 1", columns, "c2"), /comes back to itself through \[Cost\]/);
});

test("a markup's columns show a formula's result and a number with their units, #ERR where it can't be worked out", () => {
  const markup = { id: "m", columns: { c1: "2.5", c4: "x" } };
  assert.deepEqual(columnText(markup, columns, () => ({ length: 12, area: 0 })),
    { c1: "2.50 $", c2: "30.00 $", c3: "60", c5: "#ERR", c6: "13.8" });
  assert.equal(columnText({ columns: { c1: "n/a" } }, columns, () => ({ length: 1 })).c2, "#ERR");
  // No measuring area: the formulas of measures can't be worked out.
  assert.equal(columnText(markup, columns, () => null).c2, "#ERR");
});

test("columns are kept with keys of their own and what their types use", () => {
  assert.deepEqual(cleanColumns([{ name: "A", type: "choice", options: ["x"], formula: "1" }, { key: "c1", name: "B", type: "odd" }, { key: "c1", name: "C" }]),
    [{ key: "c2", name: "A", type: "choice", options: ["x"] }, { key: "c1", name: "B", type: "text" }, { key: "c3", name: "C", type: "text" }]);
});
