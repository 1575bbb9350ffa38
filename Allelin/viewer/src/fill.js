// Dynamic Fill and cut-outs. Dynamic Fill (`ctx.dynamicFill(pt, type)`, for the tool that takes
// a click inside a room) fills the closed space of the drawing under the click, read from the
// sheet's rendered pixels, door openings narrower than the fill gap (setFillGap,
// DynamicFillRules) counting as closed; the space becomes a markup of that tool and the program
// hears "dynamicFill". A cut-out (cutOut, Cutouts.cs) is a polygon drawn inside the one selected
// area measurement and kept in its geometry's `holes`; the program hears "cutout".

/** The fill gap as DynamicFillRules.Clamp makes it: 0–12 pt in half points; 4 for no number. */
export function clampGap(gap) {
  const g = Number(gap);
  return Number.isFinite(g) ? Math.round(Math.min(12, Math.max(0, g)) * 2) / 2 : 4;
}

/** Each pixel's distance (chamfer, in pixels) to the nearest pixel of `from`. */
function distances(from, w, h) {
  const d = new Float32Array(w * h);
  for (let i = 0; i < d.length; i++) d[i] = from[i] ? 0 : Infinity;
  const r2 = Math.SQRT2;
  for (let y = 0; y < h; y++) for (let x = 0; x < w; x++) {
    const i = y * w + x;
    let v = d[i];
    if (x > 0) v = Math.min(v, d[i - 1] + 1);
    if (y > 0) {
      v = Math.min(v, d[i - w] + 1);
      if (x > 0) v = Math.min(v, d[i - w - 1] + r2);
      if (x < w - 1) v = Math.min(v, d[i - w + 1] + r2);
    }
    d[i] = v;
  }
  for (let y = h - 1; y >= 0; y--) for (let x = w - 1; x >= 0; x--) {
    const i = y * w + x;
    let v = d[i];
    if (x < w - 1) v = Math.min(v, d[i + 1] + 1);
    if (y < h - 1) {
      v = Math.min(v, d[i + w] + 1);
      if (x < w - 1) v = Math.min(v, d[i + w + 1] + r2);
      if (x > 0) v = Math.min(v, d[i + w - 1] + r2);
    }
    d[i] = v;
  }
  return d;
}

/**
 * The closed space round pixel `seed` of an ink mask (1 = ink), gaps in the ink up to `gap`
 * pixels wide taken as closed: { region } (1 = inside, out to the ink again), or { reason }:
 * "line" when the seed is on the ink or in a gap, "open" when the space runs off the sheet.
 */
export function fillRegion(ink, w, h, [sx, sy], gap) {
  const reach = gap / 2;
  const near = distances(ink, w, h);
  const start = sy * w + sx;
  if (near[start] <= reach) return { reason: "line" };
  const region = new Uint8Array(w * h);
  const stack = [start];
  region[start] = 1;
  while (stack.length) {
    const i = stack.pop(), x = i % w, y = (i - x) / w;
    if (x === 0 || y === 0 || x === w - 1 || y === h - 1) return { reason: "open" };
    for (const j of [i - 1, i + 1, i - w, i + w]) {
      if (!region[j] && near[j] > reach) { region[j] = 1; stack.push(j); }
    }
  }
  if (reach > 0) {
    const back = distances(region, w, h);
    for (let i = 0; i < region.length; i++) if (!ink[i] && back[i] <= reach + 1) region[i] = 1;
  }
  return { region };
}

/** The outer edge of a region's pixels, as the corners where it turns ([x, y] in pixels, from
 *  the top left of its first pixel), the region on the right going round. */
export function outline(region, w, h) {
  const at = (x, y) => x >= 0 && y >= 0 && x < w && y < h && region[y * w + x] === 1;
  const first = region.indexOf(1);
  if (first < 0) return [];
  const sx = first % w, sy = (first - sx) / w;
  let x = sx, y = sy, dx = 1, dy = 0;
  const corners = [[sx, sy]];
  for (;;) {
    x += dx; y += dy;
    if (x === sx && y === sy) break;
    // The two pixels ahead, left and right of the way on.
    const left = at(x + (dx + dy - 1) / 2, y + (dy - dx - 1) / 2);
    const right = at(x + (dx - dy - 1) / 2, y + (dy + dx - 1) / 2);
    if (right && left) [dx, dy] = [dy, -dx];
    else if (!right) [dx, dy] = [-dy, dx];
    else continue;
    corners.push([x, y]);
  }
  return corners;
}

/** A polygon with the corners that lie within `tolerance` of the line past them dropped
 *  (Douglas–Peucker, closed). */
export function simplify(points, tolerance) {
  if (points.length < 4) return points;
  const off = (p, a, b) => {
    const len = Math.hypot(b[0] - a[0], b[1] - a[1]);
    return len ? Math.abs((b[0] - a[0]) * (a[1] - p[1]) - (a[0] - p[0]) * (b[1] - a[1])) / len : Math.hypot(p[0] - a[0], p[1] - a[1]);
  };
  const keep = (list) => {
    let far = 0, index = 0;
    for (let i = 1; i < list.length - 1; i++) {
      const d = off(list[i], list[0], list[list.length - 1]);
      if (d > far) { far = d; index = i; }
    }
    if (far <= tolerance) return [list[0], list[list.length - 1]];
    return [...keep(list.slice(0, index + 1)).slice(0, -1), ...keep(list.slice(index))];
  };
  const half = Math.floor(points.length / 2);
  return [...keep(points.slice(0, half + 1)).slice(0, -1), ...keep([...points.slice(half), points[0]]).slice(0, -1)];
}

// -- cut-outs ---------------------------------------------------------------------------------

/** A polygon's area (signed: positive counter-clockwise, y up). */
export const polygonArea = (p) => p.reduce((s, a, i) => { const b = p[(i + 1) % p.length]; return s + a[0] * b[1] - b[0] * a[1]; }, 0) / 2;

/** Whether a point lies inside a polygon (even-odd). */
export function insidePolygon([x, y], p) {
  let inside = false;
  for (let i = 0, j = p.length - 1; i < p.length; j = i++) {
    if ((p[i][1] > y) !== (p[j][1] > y) && x < ((p[j][0] - p[i][0]) * (y - p[i][1])) / (p[j][1] - p[i][1]) + p[i][0]) inside = !inside;
  }
  return inside;
}

const cross = (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);

/** Whether an edge of one polygon crosses an edge of the other. */
function edgesCross(p, q) {
  for (let i = 0; i < p.length; i++) {
    const a = p[i], b = p[(i + 1) % p.length];
    for (let j = 0; j < q.length; j++) {
      const c = q[j], d = q[(j + 1) % q.length];
      if (cross(a, b, c) * cross(a, b, d) < 0 && cross(c, d, a) * cross(c, d, b) < 0) return true;
    }
  }
  return false;
}

/** Why a cut-out can't go in an area (Cutouts.RefusedText's reasons), or "" when it can: too
 *  small (under one square point, or under three corners), outside the area, over another. */
export function cutoutProblem(outer, holes, cut) {
  if (cut.length < 3 || Math.abs(polygonArea(cut)) < 1) return "small";
  if (!cut.every((p) => insidePolygon(p, outer)) || edgesCross(cut, outer)) return "outside";
  for (const hole of holes) {
    if (edgesCross(cut, hole) || cut.some((p) => insidePolygon(p, hole)) || hole.some((p) => insidePolygon(p, cut))) return "overlap";
  }
  return "";
}

const SVG = "http://www.w3.org/2000/svg";

export function api(ctx) {
  let gap = 4;

  /** Fills the closed space under `pt` (PDF space, the shown sheet) as a markup of `type` (with
   *  the markup fields `extra`, its subject): { ok, id } or { ok: false, reason }, told to the
   *  program as "dynamicFill". */
  ctx.dynamicFill = (pt, type = "measureArea", extra = {}) => {
    const { canvas, state } = ctx;
    const w = canvas.width, h = canvas.height;
    const perCss = w / parseFloat(canvas.style.width);
    const [cx, cy] = ctx.toView(pt);
    const sx = Math.floor(cx * perCss), sy = Math.floor(cy * perCss);
    let answer;
    if (sx < 0 || sy < 0 || sx >= w || sy >= h) answer = { ok: false, reason: "Click inside a room of the drawing." };
    else {
      const pixels = canvas.getContext("2d").getImageData(0, 0, w, h).data;
      const ink = new Uint8Array(w * h);
      for (let i = 0; i < ink.length; i++) {
        const r = pixels[4 * i], g = pixels[4 * i + 1], b = pixels[4 * i + 2];
        ink[i] = pixels[4 * i + 3] > 0 && 0.299 * r + 0.587 * g + 0.114 * b < 160 ? 1 : 0;
      }
      const found = fillRegion(ink, w, h, [sx, sy], gap * perCss * state.viewport.scale);
      if (found.reason === "line") answer = { ok: false, reason: "Click inside a room, not on a line." };
      else if (found.reason === "open") answer = { ok: false, reason: "That space isn't closed; widen the fill gap or close it with a line." };
      else {
        const points = simplify(outline(found.region, w, h), 1)
          .map(([x, y]) => state.viewport.convertToPdfPoint(x / perCss, y / perCss));
        const made = ctx.model.put(ctx.model.make(type, state.pageIndex, { points }, ctx.toolLook(type), extra));
        answer = { ok: true, id: made.id };
      }
    }
    ctx.post({ type: "dynamicFill", ...answer });
    return answer;
  };

  // The cut-out being drawn: its area, its corners, and its outline on the sheet.
  let cutting = null;
  const refuse = (reason) => ctx.post({ type: "cutout", ok: false, reason });
  const preview = (pointer) => {
    if (!cutting.svg) {
      cutting.svg = document.createElementNS(SVG, "svg");
      cutting.svg.style.cssText = "position:absolute;overflow:visible;pointer-events:none;z-index:5;left:0;top:0";
      cutting.svg.innerHTML = '<polyline fill="rgba(255,255,255,0.4)" stroke="#d32f2f" stroke-width="1.5" stroke-dasharray="4 3"/>';
      ctx.paper.append(cutting.svg);
    }
    const box = ctx.canvas.getBoundingClientRect(), paper = ctx.paper.getBoundingClientRect();
    cutting.svg.style.left = box.left - paper.left + "px";
    cutting.svg.style.top = box.top - paper.top + "px";
    const list = [...cutting.points, ...(pointer ? [pointer] : [])].map((p) => ctx.toView(p).join(","));
    cutting.svg.firstChild.setAttribute("points", list.join(" "));
  };
  const stop = () => {
    if (cutting && cutting.svg) cutting.svg.remove();
    cutting = null;
  };
  const finish = () => {
    const { id, points } = cutting;
    stop();
    window.allelin.setTool("select");
    const area = ctx.model.get(id);
    if (!area) { refuse("none"); return; }
    const holes = area.geometry.holes || [];
    const problem = cutoutProblem(area.geometry.points || [], holes, points);
    if (problem) { refuse(problem); return; }
    ctx.model.update(id, (m) => { m.geometry.holes = [...holes, points]; });
    ctx.post({ type: "cutout", ok: true });
  };
  ctx.toolHandlers.set("cutout", {
    down(pt, e) {
      if (!cutting) return;
      const first = cutting.points[0];
      const closing = first && Math.hypot(...ctx.toView(first).map((v, i) => v - ctx.toView(pt)[i])) < 8;
      if ((closing || (e && e.detail > 1)) && cutting.points.length >= 3) { finish(); return; }
      cutting.points.push(pt);
      preview(null);
    },
    move(pt) { if (cutting && cutting.points.length) preview(pt); },
    up() {},
    cancel: stop,
  });
  // Enter ends the cut-out, Escape gives it up; another tool put up leaves it.
  window.addEventListener("keydown", (e) => {
    if (!cutting || (e.key !== "Enter" && e.key !== "Escape")) return;
    e.preventDefault();
    if (e.key === "Escape") stop();
    else if (cutting.points.length >= 3) finish();
    else { stop(); refuse("small"); }
  }, true);
  ctx.paper.addEventListener("pointerdown", () => { if (cutting && ctx.tool.name !== "cutout") stop(); }, true);

  return {
    /** The widest gap (pt) a Dynamic Fill takes as closed. */
    setFillGap(value) { gap = clampGap(value); },
    /** Arms the cut-out tool on the one selected area measurement, or says why it can't. */
    cutOut() {
      const selected = ctx.model.selected();
      const area = selected.length === 1 && (selected[0].type === "measureArea" || selected[0].type === "measureVolume") ? selected[0] : null;
      if (!area) { refuse("none"); return; }
      if (area.locked) { refuse("locked"); return; }
      stop();
      window.allelin.setTool("cutout");
      cutting = { id: area.id, points: [], svg: null };
    },
  };
}
