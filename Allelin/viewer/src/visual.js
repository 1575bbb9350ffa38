// Visual likeness on rendered pixels: a sheet drawn as ink (0 paper … 1 black), the symbol boxed
// on it cut out, turned and resized as the options ask, and every place of a sheet that looks like
// it found by normalized cross-correlation (a score of 1 is the same picture, whatever its
// darkness), the best of overlapping places kept.

/** { width, height, data } of ink from RGBA pixels (what a canvas's getImageData gives); a
 *  transparent pixel is paper. */
export function ink(rgba, width, height) {
  const data = new Float32Array(width * height);
  for (let i = 0; i < data.length; i++) {
    const p = i * 4;
    data[i] = (1 - (0.299 * rgba[p] + 0.587 * rgba[p + 1] + 0.114 * rgba[p + 2]) / 255) * (rgba[p + 3] / 255);
  }
  return { width, height, data };
}

/** The part of an image inside the box, held to the image. */
export function crop(img, x, y, w, h) {
  const x0 = Math.max(0, Math.round(x)), y0 = Math.max(0, Math.round(y));
  const x1 = Math.min(img.width, Math.round(x + w)), y1 = Math.min(img.height, Math.round(y + h));
  const width = Math.max(0, x1 - x0), height = Math.max(0, y1 - y0);
  const data = new Float32Array(width * height);
  for (let r = 0; r < height; r++) data.set(img.data.subarray((y0 + r) * img.width + x0, (y0 + r) * img.width + x1), r * width);
  return { width, height, data };
}

/** The image turned a quarter clockwise. */
export function quarter(img) {
  const { width, height } = img, data = new Float32Array(width * height);
  for (let y = 0; y < height; y++)
    for (let x = 0; x < width; x++) data[x * height + (height - 1 - y)] = img.data[y * width + x];
  return { width: height, height: width, data };
}

/** The image scaled by f (bilinear). */
export function resize(img, f) {
  const width = Math.max(1, Math.round(img.width * f)), height = Math.max(1, Math.round(img.height * f));
  const data = new Float32Array(width * height);
  const at = (x, y) => img.data[Math.min(img.height - 1, y) * img.width + Math.min(img.width - 1, x)];
  for (let y = 0; y < height; y++) {
    const sy = Math.max(0, (y + 0.5) / f - 0.5), y0 = Math.floor(sy), fy = sy - y0;
    for (let x = 0; x < width; x++) {
      const sx = Math.max(0, (x + 0.5) / f - 0.5), x0 = Math.floor(sx), fx = sx - x0;
      data[y * width + x] = (at(x0, y0) * (1 - fx) + at(x0 + 1, y0) * fx) * (1 - fy)
        + (at(x0, y0 + 1) * (1 - fx) + at(x0 + 1, y0 + 1) * fx) * fy;
    }
  }
  return { width, height, data };
}

/** The shapes of the symbol a search looks for: as it is; with `rotations` turned 90°, 180° and
 *  270° too; with `sizes` each also 10 % smaller and larger. */
export function variants(tpl, { rotations = false, sizes = false } = {}) {
  const turned = [tpl];
  if (rotations) for (let i = 0; i < 3; i++) turned.push(quarter(turned[i]));
  return turned.flatMap((t) => (sizes ? [t, resize(t, 0.9), resize(t, 1.1)] : [t]));
}

/** Sums over any box in O(1): the image's and its square's summed-area tables. */
function integrals(img) {
  const w = img.width + 1, sum = new Float64Array(w * (img.height + 1)), sq = new Float64Array(sum.length);
  for (let y = 0; y < img.height; y++) {
    let row = 0, rowSq = 0;
    for (let x = 0; x < img.width; x++) {
      const v = img.data[y * img.width + x];
      row += v; rowSq += v * v;
      sum[(y + 1) * w + x + 1] = sum[y * w + x + 1] + row;
      sq[(y + 1) * w + x + 1] = sq[y * w + x + 1] + rowSq;
    }
  }
  return { w, sum, sq };
}

const boxSum = (t, table, x, y, bw, bh) => table[(y + bh) * t.w + x + bw] - table[y * t.w + x + bw] - table[(y + bh) * t.w + x] + table[y * t.w + x];

/** Every place of the image where the template scores `threshold` or better and better than its
 *  neighbours: [{ x, y, w, h, score }] in the image's pixels. A template without ink finds none;
 *  places holding far less or far more ink than it are passed over. `table` reuses an image's
 *  sums over several templates. */
export function likeness(img, tpl, threshold, table = integrals(img)) {
  const tw = tpl.width, th = tpl.height, n = tw * th;
  if (n === 0 || tw > img.width || th > img.height) return [];
  let tsum = 0, tsq = 0;
  const inked = [];
  for (let i = 0; i < n; i++) {
    const v = tpl.data[i];
    tsum += v; tsq += v * v;
    if (v > 0) inked.push(Math.floor(i / tw) * img.width + (i % tw), v);
  }
  const tmean = tsum / n, tvar = tsq / n - tmean * tmean;
  if (tvar <= 1e-6) return [];
  const cols = img.width - tw + 1, rows = img.height - th + 1;
  const scores = new Float32Array(cols * rows);
  const found = [];
  for (let y = 0; y < rows; y++)
    for (let x = 0; x < cols; x++) {
      const wsum = boxSum(table, table.sum, x, y, tw, th);
      if (wsum < 0.4 * tsum || wsum > 2.5 * tsum) continue;
      const wvar = boxSum(table, table.sq, x, y, tw, th) / n - (wsum / n) ** 2;
      if (wvar <= 1e-6) continue;
      let cross = 0;
      const base = y * img.width + x;
      for (let k = 0; k < inked.length; k += 2) cross += img.data[base + inked[k]] * inked[k + 1];
      const score = (cross - tmean * wsum) / (n * Math.sqrt(tvar * wvar));
      if (score < threshold) continue;
      scores[y * cols + x] = score;
      found.push(y * cols + x);
    }
  return found.filter((i) => {
    const x = i % cols, y = (i - x) / cols;
    for (let dy = -1; dy <= 1; dy++)
      for (let dx = -1; dx <= 1; dx++) {
        const j = (y + dy) * cols + x + dx;
        if ((dx || dy) && x + dx >= 0 && x + dx < cols && y + dy >= 0 && y + dy < rows
          && (scores[j] > scores[i] || (scores[j] === scores[i] && j < i))) return false;
      }
    return true;
  }).map((i) => ({ x: i % cols, y: Math.floor(i / cols), w: tw, h: th, score: scores[i] }));
}

/** The places of every template on one image, the best kept where places overlap by more than a
 *  third of the smaller. */
export function findAll(img, templates, threshold) {
  const table = integrals(img);
  const all = templates.flatMap((t) => likeness(img, t, threshold, table)).sort((a, b) => b.score - a.score);
  const kept = [];
  for (const p of all) {
    const overlaps = kept.some((k) => {
      const ix = Math.min(p.x + p.w, k.x + k.w) - Math.max(p.x, k.x), iy = Math.min(p.y + p.h, k.y + k.h) - Math.max(p.y, k.y);
      return ix > 0 && iy > 0 && ix * iy > Math.min(p.w * p.h, k.w * k.h) / 3;
    });
    if (!overlaps) kept.push(p);
  }
  return kept.sort((a, b) => a.y - b.y || a.x - b.x);
}
