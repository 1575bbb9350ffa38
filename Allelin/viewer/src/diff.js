// What changed between two drawings of a sheet, from their pictures: both drawn at one scale, the
// dark pixels (the linework and text) of each are compared, a pixel the other lacks within the
// sensitivity's tolerance is a change, and the changes are gathered into boxes (regions), each
// saying whose linework it holds. Also which sheets are compared with which, the compare view's
// colours, and the report of the regions found. Plain logic, on pixel arrays.

/** Each sensitivity: how dark a pixel must be to count as linework (0–255), how far (pixels) a
 *  line may sit from its twin before it counts as moved, and the fewest changed pixels a region
 *  holds. Higher finds fainter and smaller changes. */
export const SENSITIVITY = {
  low: { ink: 128, tolerance: 2, noise: 12 },
  medium: { ink: 192, tolerance: 1, noise: 4 },
  high: { ink: 240, tolerance: 0, noise: 1 },
};

/** The dark pixels of an RGBA picture (as laid on white): 1 where darker than `level`. */
export function inkOf(rgba, width, height, level) {
  const out = new Uint8Array(width * height);
  for (let i = 0, p = 0; i < out.length; i++, p += 4) {
    const a = rgba[p + 3] / 255;
    const grey = 255 - a * (255 - (0.299 * rgba[p] + 0.587 * rgba[p + 1] + 0.114 * rgba[p + 2]));
    if (grey < level) out[i] = 1;
  }
  return out;
}

/** A mask grown by `r` pixels every way (a square about each pixel). */
export function grow(mask, width, height, r) {
  if (r <= 0) return mask;
  const across = new Uint8Array(mask.length), out = new Uint8Array(mask.length);
  for (let y = 0; y < height; y++) {
    const row = y * width;
    let count = 0;
    for (let x = 0; x < Math.min(r, width); x++) count += mask[row + x];
    for (let x = 0; x < width; x++) {
      if (x + r < width) count += mask[row + x + r];
      if (x - r - 1 >= 0) count -= mask[row + x - r - 1];
      if (count) across[row + x] = 1;
    }
  }
  for (let x = 0; x < width; x++) {
    let count = 0;
    for (let y = 0; y < Math.min(r, height); y++) count += across[y * width + x];
    for (let y = 0; y < height; y++) {
      if (y + r < height) count += across[(y + r) * width + x];
      if (y - r - 1 >= 0) count -= across[(y - r - 1) * width + x];
      if (count) out[y * width + x] = 1;
    }
  }
  return out;
}

/** The linework of each drawing the other lacks within `tolerance` pixels. */
export function changes(mine, theirs, width, height, tolerance) {
  const nearMine = grow(mine, width, height, tolerance), nearTheirs = grow(theirs, width, height, tolerance);
  const onlyMine = new Uint8Array(mine.length), onlyTheirs = new Uint8Array(mine.length);
  for (let i = 0; i < mine.length; i++) {
    if (mine[i] && !nearTheirs[i]) onlyMine[i] = 1;
    if (theirs[i] && !nearMine[i]) onlyTheirs[i] = 1;
  }
  return { mine: onlyMine, theirs: onlyTheirs };
}

/**
 * The changes gathered into regions: changed pixels closer than `gap` pixels go together; a region
 * of fewer than `noise` pixels, or whose longer side is under `minSize` pixels, is dropped, and
 * regions whose boxes overlap become one. Each: { box: [x0, y0, x1, y1] (pixels, y down, the end
 * past the last pixel), mine, theirs (the changed pixels of each drawing in it) }.
 */
export function regions(found, width, height, { gap = 8, noise = 1, minSize = 0 } = {}) {
  const cell = Math.max(2, Math.round(gap / 2));
  const cols = Math.ceil(width / cell), rows = Math.ceil(height / cell);
  const mine = new Int32Array(cols * rows), theirs = new Int32Array(cols * rows);
  const box = new Int32Array(cols * rows * 4).fill(-1);
  for (let y = 0; y < height; y++) {
    for (let x = 0; x < width; x++) {
      const i = y * width + x;
      if (!found.mine[i] && !found.theirs[i]) continue;
      const c = Math.floor(y / cell) * cols + Math.floor(x / cell);
      if (found.mine[i]) mine[c]++;
      if (found.theirs[i]) theirs[c]++;
      const b = c * 4;
      if (box[b] < 0) { box[b] = x; box[b + 1] = y; box[b + 2] = x; box[b + 3] = y; }
      else {
        box[b] = Math.min(box[b], x); box[b + 1] = Math.min(box[b + 1], y);
        box[b + 2] = Math.max(box[b + 2], x); box[b + 3] = Math.max(box[b + 3], y);
      }
    }
  }
  // Cells within `reach` cells of each other are one region.
  const reach = Math.max(1, Math.ceil(gap / cell));
  const seen = new Uint8Array(cols * rows);
  let out = [];
  for (let start = 0; start < cols * rows; start++) {
    if (seen[start] || box[start * 4] < 0) continue;
    const region = { box: [Infinity, Infinity, -Infinity, -Infinity], mine: 0, theirs: 0 };
    const stack = [start];
    seen[start] = 1;
    while (stack.length) {
      const c = stack.pop();
      const b = c * 4;
      region.box = [Math.min(region.box[0], box[b]), Math.min(region.box[1], box[b + 1]),
        Math.max(region.box[2], box[b + 2] + 1), Math.max(region.box[3], box[b + 3] + 1)];
      region.mine += mine[c];
      region.theirs += theirs[c];
      const cx = c % cols, cy = Math.floor(c / cols);
      for (let ny = Math.max(0, cy - reach); ny <= Math.min(rows - 1, cy + reach); ny++) {
        for (let nx = Math.max(0, cx - reach); nx <= Math.min(cols - 1, cx + reach); nx++) {
          const n = ny * cols + nx;
          if (!seen[n] && box[n * 4] >= 0) { seen[n] = 1; stack.push(n); }
        }
      }
    }
    if (region.mine + region.theirs < noise) continue;
    if (Math.max(region.box[2] - region.box[0], region.box[3] - region.box[1]) < minSize) continue;
    out.push(region);
  }
  // Boxes that overlap are one region.
  for (let merged = true; merged;) {
    merged = false;
    for (let i = 0; i < out.length && !merged; i++) {
      for (let j = i + 1; j < out.length && !merged; j++) {
        const a = out[i].box, b = out[j].box;
        if (a[0] < b[2] && b[0] < a[2] && a[1] < b[3] && b[1] < a[3]) {
          out[i] = { box: [Math.min(a[0], b[0]), Math.min(a[1], b[1]), Math.max(a[2], b[2]), Math.max(a[3], b[3])],
            mine: out[i].mine + out[j].mine, theirs: out[i].theirs + out[j].theirs };
          out = out.filter((_, k) => k !== j);
          merged = true;
        }
      }
    }
  }
  return out;
}

/** What a region is, said of the newer issue: linework only the newer has is added, only the
 *  older has is removed, both: changed. `thisNewer`: the open document is the newer issue. */
export function kindOf(region, thisNewer) {
  if (region.mine && region.theirs) return "changed";
  return (region.mine > 0) === thisNewer ? "added" : "removed";
}

const sheetKey = (label) => String(label || "").replace(/\s+/g, "").toUpperCase();

/**
 * The sheets compared, as [this document's, the other's] pairs: "current", the sheet shown with
 * the other's of the same number, else of the same place, else its first; "all", page by page as
 * far as both go; "matching", each sheet with the other's of the same number.
 */
export function pairSheets(map, current, mine, theirs) {
  const find = (label) => (sheetKey(label) ? theirs.findIndex((t) => sheetKey(t) === sheetKey(label)) : -1);
  if (map === "current") {
    const same = find(mine[current]);
    return theirs.length ? [[current, same >= 0 ? same : current < theirs.length ? current : 0]] : [];
  }
  if (map === "matching") return mine.map((label, i) => [i, find(label)]).filter(([, j]) => j >= 0);
  return Array.from({ length: Math.min(mine.length, theirs.length) }, (_, i) => [i, i]);
}

/** The compare view's picture from two drawings' RGBA pixels: the linework both share dark, this
 *  document's alone red, the other's alone blue. */
export function blend(mine, theirs) {
  const out = new Uint8ClampedArray(mine.length);
  const dark = (p, i) => (p[i + 3] / 255) * (1 - (0.299 * p[i] + 0.587 * p[i + 1] + 0.114 * p[i + 2]) / 255);
  for (let i = 0; i < mine.length; i += 4) {
    const a = dark(mine, i), b = dark(theirs, i);
    const both = Math.min(a, b), onlyA = a - both, onlyB = b - both;
    out[i] = 255 - both * 225 - onlyB * 255;
    out[i + 1] = 255 - both * 225 - onlyA * 255 - onlyB * 175;
    out[i + 2] = 255 - both * 225 - onlyA * 255;
    out[i + 3] = 255;
  }
  return out;
}

const plural = (n, word) => `${n} ${word}${n === 1 ? "" : "s"}`;

/** The report of the regions found: how many changes of each kind, on how many sheets. */
export function report(found) {
  if (!found.length) return "No changes found.";
  const count = (kind) => found.filter((r) => r.kind === kind).length;
  const kinds = ["added", "removed", "changed"].map((k) => [count(k), k]).filter(([n]) => n > 0).map(([n, k]) => `${n} ${k}`);
  const sheets = new Set(found.map((r) => r.page)).size;
  return `${plural(found.length, "change")} on ${plural(sheets, "sheet")}: ${kinds.join(", ")}.`;
}

// ---- laying one sheet over another (Overlay Pages) ---------------------------------------------

/** The box round a mask's set pixels, [x0, y0, x1, y1] (the end past the last); null for none. */
export function extentOf(mask, width, height) {
  let x0 = Infinity, y0 = Infinity, x1 = -1, y1 = -1;
  for (let y = 0; y < height; y++) {
    for (let x = 0; x < width; x++) {
      if (!mask[y * width + x]) continue;
      if (x < x0) x0 = x;
      if (x > x1) x1 = x;
      if (y < y0) y0 = y;
      y1 = y;
    }
  }
  return x1 < 0 ? null : [x0, y0, x1 + 1, y1 + 1];
}

const IDENTITY = [1, 0, 0, 1, 0, 0];

/** The matrix [a, b, c, d, e, f] (as PDF's cm) laying one drawing's extent on another's: scaled
 *  alike both ways, centre on centre; none for an empty extent. */
export function extentMatrix(from, to) {
  if (!from || !to) return IDENTITY;
  const [fw, fh, tw, th] = [from[2] - from[0], from[3] - from[1], to[2] - to[0], to[3] - to[1]];
  if (!(fw > 0 && fh > 0 && tw > 0 && th > 0)) return IDENTITY;
  const s = (tw / fw + th / fh) / 2;
  return [s, 0, 0, s, (to[0] + to[2]) / 2 - s * (from[0] + from[2]) / 2, (to[1] + to[3]) / 2 - s * (from[1] + from[3]) / 2];
}

/** The matrix [a, b, c, d, e, f] best laying points on their partners (turned, scaled alike both
 *  ways and moved; least squares); none for fewer than two points or points all in one place. */
export function fitPoints(from, to) {
  const n = Math.min(from.length, to.length);
  if (n < 2) return IDENTITY;
  const mean = (list) => [0, 1].map((k) => list.slice(0, n).reduce((s, p) => s + p[k], 0) / n);
  const [fx, fy] = mean(from), [tx, ty] = mean(to);
  let dot = 0, cross = 0, norm = 0;
  for (let i = 0; i < n; i++) {
    const [px, py, qx, qy] = [from[i][0] - fx, from[i][1] - fy, to[i][0] - tx, to[i][1] - ty];
    dot += px * qx + py * qy;
    cross += px * qy - py * qx;
    norm += px * px + py * py;
  }
  if (!norm) return IDENTITY;
  const a = dot / norm, b = cross / norm;
  return [a, b, -b, a, tx - (a * fx - b * fy), ty - (b * fx + a * fy)];
}
