// The view's arithmetic: zoom limits, the two fits, which sheet a request lands on, and the views
// gone through.
// A zoom of 1 is actual size: a PDF point (1/72 in) drawn as 96/72 CSS pixels.

export const CSS_UNITS = 96 / 72;
export const MIN_ZOOM = 0.05;
export const MAX_ZOOM = 64;
/** Gray space kept around the sheet, in CSS pixels, on each side. */
export const MARGIN = 16;

export const clampZoom = (zoom) => Math.min(MAX_ZOOM, Math.max(MIN_ZOOM, zoom));

/** The zoom that shows the whole sheet ({width, height} in points) in the view's box. */
export function fitZoom(sheet, box) {
  const across = (box.width - 2 * MARGIN) / (sheet.width * CSS_UNITS);
  const down = (box.height - 2 * MARGIN) / (sheet.height * CSS_UNITS);
  return clampZoom(Math.min(across, down));
}

/** The zoom that fills the view's width with the sheet. */
export const fitWidthZoom = (sheet, box) => clampZoom((box.width - 2 * MARGIN) / (sheet.width * CSS_UNITS));

/** The sheet a goTo lands on: a whole index inside the document; -1 (stay) when the document
 *  has no sheets or the index is not a number. */
export function sheetIndex(index, count) {
  if (!(count > 0)) return -1;
  const i = Math.trunc(Number(index));
  return Number.isNaN(i) ? -1 : Math.min(count - 1, Math.max(0, i));
}

/** The canvas's pixel scale for a CSS scale: the device's pixel ratio, held under `maxPixels`
 *  for the whole sheet so a large drawing at a high zoom still gets a canvas. */
export function canvasScale(sheet, cssScale, ratio, maxPixels = 1 << 24) {
  const wanted = cssScale * ratio;
  const pixels = sheet.width * sheet.height * wanted * wanted;
  return pixels > maxPixels ? Math.sqrt(maxPixels / (sheet.width * sheet.height)) : wanted;
}

/** The views gone through (Previous View, Next View), as a browser's history: a move keeps the
 *  view it left and drops the views on from there; a step back or on keeps the view it leaves in
 *  its place and gives the one to show (null at either end). */
export class Views {
  constructor() {
    this.list = [];
    this.at = 0;
  }

  leave(view) {
    this.list.splice(this.at, Infinity, view);
    this.at = this.list.length;
  }

  step(by, view) {
    const to = this.at + by;
    if (to < 0 || to >= this.list.length) return null;
    this.list[this.at] = view;
    this.at = to;
    return this.list[to];
  }
}
