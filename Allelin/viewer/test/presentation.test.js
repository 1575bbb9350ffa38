import { test } from "node:test";
import assert from "node:assert/strict";
import { step } from "../src/presentation.js";

test("keys step through the sheets and stop at both ends; other keys don't move", () => {
  assert.deepEqual([" ", "Enter", "PageDown", "ArrowRight"].map((k) => step(k, 1, 3)), [2, 2, 2, 2]);
  assert.deepEqual([step("ArrowRight", 2, 3), step("PageUp", 0, 3), step("Backspace", 2, 3), step("Home", 2, 3), step("End", 0, 3), step("a", 1, 3)], [2, 0, 1, 0, 2, null]);
});
