import { test } from "node:test";
import assert from "node:assert/strict";
import { CSS_UNITS, MARGIN, MAX_ZOOM, MIN_ZOOM, Views, canvasScale, fitWidthZoom, fitZoom, sheetIndex } from "../src/view.js";

const sheet = { width: 1224, height: 792 };   // 17 x 11 in, landscape

test("fit takes the tighter side, fit width the width, both inside the zoom limits", () => {
  const wide = { width: 2000 + 2 * MARGIN, height: 600 + 2 * MARGIN };
  assert.equal(fitZoom(sheet, wide), 600 / (792 * CSS_UNITS));
  assert.equal(fitWidthZoom(sheet, wide), 2000 / (1224 * CSS_UNITS));
  assert.equal(fitZoom(sheet, { width: 0, height: 0 }), MIN_ZOOM);
  assert.equal(fitWidthZoom({ width: 1, height: 1 }, { width: 1e6, height: 10 }), MAX_ZOOM);
});

test("goTo lands on a sheet of the document, or stays", () => {
  for (const [index, count, expected] of [[2, 5, 2], [9, 5, 4], [-3, 5, 0], [1.7, 5, 1], ["3", 5, 3], ["x", 5, -1], [0, 0, -1]])
    assert.equal(sheetIndex(index, count), expected, `${index} of ${count}`);
});

test("the canvas follows the device's pixels until the sheet would pass the pixel cap", () => {
  assert.equal(canvasScale(sheet, 1, 2), 2);
  const capped = canvasScale(sheet, 20, 2, 1 << 24);
  assert.ok(Math.abs(sheet.width * sheet.height * capped * capped - (1 << 24)) < 1);
});

test("the views step back and on without adding any, and a new view drops the ones on", () => {
  const views = new Views();
  views.leave("A");                        // a link to sheet 3 from A
  views.leave("B");                        // a zoom there, to C
  assert.equal(views.step(-1, "C"), "B");
  assert.equal(views.step(-1, "B"), "A");
  assert.equal(views.step(-1, "A"), null);
  assert.equal(views.step(1, "A"), "B");
  assert.equal(views.step(1, "B"), "C");
  assert.equal(views.step(1, "C"), null);
  assert.equal(views.step(-1, "C"), "B");
  views.leave("B2");                       // a new view from B drops C
  assert.equal(views.step(1, "D"), null);
  assert.equal(views.step(-1, "D"), "B2");
});
