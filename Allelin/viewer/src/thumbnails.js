// The sheets' thumbnails the strip and the sheets list ask for: which sheet is drawn next, and at
// what size. requestThumbnails(indexes, width, { height, dpr, oversample }) asks for sheets fitted
// in a box of width × height CSS pixels (a width alone: the recent documents' card); the screen's
// pixel ratio makes the picture sharp, and the oversample draws it that many times larger first,
// so thin lines survive being made small.

/** The sheets still to draw, in the order they are drawn, each with the size it was asked at. */
export class ThumbnailQueue {
  constructor() {
    this.wanted = new Map();
  }

  /** Asks for sheets at a size; a sheet asked for again takes the new size and goes after the
   *  ones still waiting, in the order given. */
  ask(indexes, size) {
    for (const i of indexes) {
      if (!Number.isInteger(i) || i < 0) continue;
      this.wanted.delete(i);
      this.wanted.set(i, size);
    }
  }

  /** Puts the sheets given (those still waiting) first, in that order. */
  prioritize(indexes) {
    const first = new Map();
    for (const i of indexes) if (this.wanted.has(i) && !first.has(i)) first.set(i, this.wanted.get(i));
    for (const [i, size] of this.wanted) if (!first.has(i)) first.set(i, size);
    this.wanted = first;
  }

  /** The next sheet and its size, taken off the queue; null when none waits. */
  take() {
    const next = this.wanted.entries().next();
    if (next.done) return null;
    this.wanted.delete(next.value[0]);
    return { index: next.value[0], size: next.value[1] };
  }

  clear() {
    this.wanted.clear();
  }
}

/** The largest side a thumbnail is drawn at, oversampled, in pixels. */
export const MAX_SIDE = 4096;

/**
 * How a sheet of [width, height] points (as seen) is drawn for a request: `scale`, pdf.js's
 * viewport scale of the drawing, and `pixels`, the [width, height] of the picture sent.
 */
export function thumbnailScale([width, height], { width: box = 0, height: boxHeight = 0, dpr = 1, oversample = 1 }) {
  const across = box > 0 ? box : 200;
  const fit = Math.min(across / width, boxHeight > 0 ? boxHeight / height : Infinity);
  const ratio = Math.max(1, Number(dpr) || 1);
  const pixels = [Math.max(1, Math.round(width * fit * ratio)), Math.max(1, Math.round(height * fit * ratio))];
  const over = Math.min(Math.max(1, Math.round(Number(oversample) || 1)), MAX_SIDE / Math.max(...pixels));
  return { scale: fit * ratio * Math.max(1, over), pixels };
}
