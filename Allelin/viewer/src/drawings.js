// Drawings as linework: DXF written from markups (Export Markups to DXF: an R12 ASCII file, each
// markup as lines, polylines, circles and text in model units, on a layer by subject or by markup
// layer) and DXF and SVG read back into polylines (Place Drawing): a DXF's lines, polylines (arcs
// of bulges followed), circles, arcs, ellipses, splines and block inserts, in its drawing units;
// an SVG path's commands, curves and arcs followed by short straight steps.

import { arcCentre } from "./geometry.js";

/** Inches in one of each length unit. */
export const INCHES = { in: 1, ft: 12, yd: 36, mi: 63360, mm: 1 / 25.4, cm: 1 / 2.54, m: 1 / 0.0254, km: 1000 / 0.0254, pt: 1 / 72 };
/** DXF's $INSUNITS codes. */
const UNIT_CODES = { in: 1, ft: 2, mi: 3, mm: 4, cm: 5, m: 6, km: 7, yd: 10 };
const CODE_UNITS = Object.fromEntries(Object.entries(UNIT_CODES).map(([u, c]) => [c, u]));

/** AutoCAD's first nine colours (the index), as RGB. */
const ACI = { 1: [255, 0, 0], 2: [255, 255, 0], 3: [0, 255, 0], 4: [0, 255, 255], 5: [0, 0, 255], 6: [255, 0, 255], 7: [0, 0, 0], 8: [128, 128, 128], 9: [192, 192, 192] };

const rgbOf = (hex) => {
  const m = /^#?([0-9a-f]{6}|[0-9a-f]{3})$/i.exec(String(hex || "").trim());
  if (!m) return null;
  const h = m[1].length === 3 ? [...m[1]].map((c) => c + c).join("") : m[1];
  return [0, 2, 4].map((i) => parseInt(h.slice(i, i + 2), 16));
};

/** The colour index nearest a "#RRGGBB" (7, black on paper, for none). */
export function colourIndex(hex) {
  const rgb = rgbOf(hex);
  if (!rgb) return 7;
  let best = 7, far = Infinity;
  for (const [i, c] of Object.entries(ACI)) {
    const d = c.reduce((s, v, k) => s + (v - rgb[k]) ** 2, 0);
    if (d < far) { far = d; best = Number(i); }
  }
  return best;
}

/** A name DXF takes for a layer. */
export const layerName = (name) => String(name || "").replace(/[<>/\\":;?*|=`,]/g, "-").trim() || "0";

const n = (v) => String(Math.round(v * 1e6) / 1e6);

/**
 * A DXF file of shapes already in model units: { layer, colour (index), kind: "line" (points,
 * closed?) | "circle" (centre, radius) | "text" (at, height, text) }. `units` is $INSUNITS's unit
 * ("" for none).
 */
export function writeDxf(shapes, units) {
  const out = [];
  const put = (code, value) => out.push(String(code), String(value));
  const all = shapes.flatMap((s) => (s.kind === "line" ? s.points : s.kind === "circle" ? [[s.centre[0] - s.radius, s.centre[1] - s.radius], [s.centre[0] + s.radius, s.centre[1] + s.radius]] : [s.at]));
  const xs = all.map((p) => p[0]), ys = all.map((p) => p[1]);
  put(0, "SECTION"); put(2, "HEADER");
  put(9, "$ACADVER"); put(1, "AC1009");
  put(9, "$INSUNITS"); put(70, UNIT_CODES[units] || 0);
  put(9, "$EXTMIN"); put(10, n(xs.length ? Math.min(...xs) : 0)); put(20, n(ys.length ? Math.min(...ys) : 0)); put(30, 0);
  put(9, "$EXTMAX"); put(10, n(xs.length ? Math.max(...xs) : 0)); put(20, n(ys.length ? Math.max(...ys) : 0)); put(30, 0);
  put(0, "ENDSEC");
  const layers = [...new Set(shapes.map((s) => s.layer))];
  put(0, "SECTION"); put(2, "TABLES");
  put(0, "TABLE"); put(2, "LTYPE"); put(70, 1);
  put(0, "LTYPE"); put(2, "CONTINUOUS"); put(70, 0); put(3, "Solid line"); put(72, 65); put(73, 0); put(40, 0);
  put(0, "ENDTAB");
  put(0, "TABLE"); put(2, "LAYER"); put(70, layers.length);
  for (const layer of layers) { put(0, "LAYER"); put(2, layer); put(70, 0); put(62, 7); put(6, "CONTINUOUS"); }
  put(0, "ENDTAB"); put(0, "ENDSEC");
  put(0, "SECTION"); put(2, "ENTITIES");
  for (const s of shapes) {
    const head = (type) => { put(0, type); put(8, s.layer); put(62, s.colour); };
    if (s.kind === "circle") {
      head("CIRCLE"); put(10, n(s.centre[0])); put(20, n(s.centre[1])); put(30, 0); put(40, n(s.radius));
    } else if (s.kind === "text") {
      head("TEXT"); put(10, n(s.at[0])); put(20, n(s.at[1])); put(30, 0); put(40, n(s.height)); put(1, s.text.replace(/[\r\n]+/g, " "));
    } else if (s.points.length === 2 && !s.closed) {
      head("LINE");
      put(10, n(s.points[0][0])); put(20, n(s.points[0][1])); put(30, 0);
      put(11, n(s.points[1][0])); put(21, n(s.points[1][1])); put(31, 0);
    } else if (s.points.length > 1) {
      head("POLYLINE"); put(66, 1); put(10, 0); put(20, 0); put(30, 0); put(70, s.closed ? 1 : 0);
      for (const [x, y] of s.points) { put(0, "VERTEX"); put(8, s.layer); put(10, n(x)); put(20, n(y)); put(30, 0); }
      put(0, "SEQEND"); put(8, s.layer);
    }
  }
  put(0, "ENDSEC"); put(0, "EOF");
  return out.join("\n") + "\n";
}

/** Points along an arc about c of radius r from angle a0 to a1 (radians), a step at most 5°. */
function arcPoints(c, r, a0, a1) {
  const steps = Math.max(2, Math.ceil(Math.abs(a1 - a0) / (Math.PI / 36)));
  return Array.from({ length: steps + 1 }, (_, i) => {
    const a = a0 + ((a1 - a0) * i) / steps;
    return [c[0] + r * Math.cos(a), c[1] + r * Math.sin(a)];
  });
}

/** The points between two vertices joined by a bulge (the tangent of a quarter of the arc's angle). */
function bulgePoints(p, q, bulge) {
  if (!bulge) return [q];
  const angle = 4 * Math.atan(bulge), chord = Math.hypot(q[0] - p[0], q[1] - p[1]);
  if (chord === 0) return [q];
  const r = chord / (2 * Math.sin(angle / 2));
  const mid = [(p[0] + q[0]) / 2, (p[1] + q[1]) / 2];
  const h = r * Math.cos(angle / 2);                      // from the chord's middle to the centre
  const ux = (q[0] - p[0]) / chord, uy = (q[1] - p[1]) / chord;
  const c = [mid[0] - uy * h, mid[1] + ux * h];
  const a0 = Math.atan2(p[1] - c[1], p[0] - c[0]);
  return arcPoints(c, Math.abs(r), a0, a0 + angle).slice(1);
}

/** A DXF file's group codes and values. */
function pairs(text) {
  const lines = text.split(/\r?\n/);
  const out = [];
  for (let i = 0; i + 1 < lines.length; i += 2) out.push([Number(lines[i].trim()), lines[i + 1].trim()]);
  return out;
}

/**
 * A DXF file's linework: { units (its $INSUNITS's unit, "" for none), paths: [{ points, closed,
 * colour ("#RRGGBB"), layer }] } in its drawing units, blocks put where they are inserted.
 */
export function readDxf(text) {
  const codes = pairs(String(text));
  let units = "";
  const layerColours = new Map();
  const blocks = new Map();
  let entities = [];
  // The entities of a run of codes: each begins at a code 0.
  const records = (list) => {
    const out = [];
    for (const [code, value] of list) {
      if (code === 0) out.push({ type: value, codes: [] });
      else if (out.length) out[out.length - 1].codes.push([code, value]);
    }
    return out;
  };
  let section = null, start = 0;
  for (let i = 0; i < codes.length; i++) {
    const [code, value] = codes[i];
    if (code === 0 && value === "SECTION") { section = codes[i + 1] && codes[i + 1][1]; start = i + 2; }
    else if (code === 0 && value === "ENDSEC") {
      const body = codes.slice(start, i);
      if (section === "HEADER") {
        const at = body.findIndex(([c, v]) => c === 9 && v === "$INSUNITS");
        if (at >= 0 && body[at + 1]) units = CODE_UNITS[Number(body[at + 1][1])] || "";
      } else if (section === "TABLES") {
        for (const r of records(body)) if (r.type === "LAYER") {
          const get = (c) => (r.codes.find(([k]) => k === c) || [])[1];
          layerColours.set(get(2), Math.abs(Number(get(62)) || 7));
        }
      } else if (section === "BLOCKS") {
        let block = null;
        for (const r of records(body)) {
          if (r.type === "BLOCK") {
            const get = (c) => (r.codes.find(([k]) => k === c) || [])[1];
            block = { base: [Number(get(10)) || 0, Number(get(20)) || 0], entities: [] };
            blocks.set(get(2), block);
          } else if (r.type === "ENDBLK") block = null;
          else if (block) block.entities.push(r);
        }
      } else if (section === "ENTITIES") entities = records(body);
      section = null;
    }
  }
  const paths = [];
  const colour = (index) => "#" + (ACI[index] || ACI[7]).map((v) => v.toString(16).padStart(2, "0")).join("").toUpperCase();
  const walk = (list, map, inherited, depth) => {
    for (let i = 0; i < list.length; i++) {
      const r = list[i];
      const all = (c) => r.codes.filter(([k]) => k === c).map(([, v]) => v);
      const num = (c, d = 0) => { const v = all(c)[0]; return v === undefined ? d : Number(v); };
      const layer = all(8)[0] || "0";
      let index = num(62, 256);
      if (index === 256) index = layerColours.get(layer) || 7;
      if (index === 0) index = inherited.colour;
      const add = (points, closed = false) => {
        const [a, z] = [points[0], points[points.length - 1]];
        if (closed && points.length > 2 && Math.hypot(a[0] - z[0], a[1] - z[1]) < 1e-9) points = points.slice(0, -1);
        if (points.length > 1) paths.push({ points: points.map(map), closed, colour: colour(index), layer: inherited.layer || layer });
      };
      switch (r.type) {
        case "LINE": add([[num(10), num(20)], [num(11), num(21)]]); break;
        case "LWPOLYLINE": {
          const closed = (num(70) & 1) === 1, points = [], bulges = [];
          for (const [k, v] of r.codes) {
            if (k === 10) { points.push([Number(v), 0]); bulges.push(0); }
            else if (k === 20 && points.length) points[points.length - 1][1] = Number(v);
            else if (k === 42 && points.length) bulges[bulges.length - 1] = Number(v);
          }
          const out = points.length ? [points[0]] : [];
          const last = closed ? points.length : points.length - 1;
          for (let k = 0; k < last; k++) out.push(...bulgePoints(points[k], points[(k + 1) % points.length], bulges[k]));
          add(out, closed);
          break;
        }
        case "POLYLINE": {
          const closed = (num(70) & 1) === 1, vertices = [];
          while (list[i + 1] && list[i + 1].type === "VERTEX") {
            const v = list[++i];
            const get = (c) => Number((v.codes.find(([k]) => k === c) || [0, 0])[1]);
            vertices.push({ p: [get(10), get(20)], bulge: get(42) });
          }
          if (list[i + 1] && list[i + 1].type === "SEQEND") i++;
          const out = vertices.length ? [vertices[0].p] : [];
          const last = closed ? vertices.length : vertices.length - 1;
          for (let k = 0; k < last; k++) out.push(...bulgePoints(vertices[k].p, vertices[(k + 1) % vertices.length].p, vertices[k].bulge));
          add(out, closed);
          break;
        }
        case "CIRCLE": add(arcPoints([num(10), num(20)], num(40), 0, 2 * Math.PI), true); break;
        case "ARC": {
          const a0 = (num(50) * Math.PI) / 180;
          let a1 = (num(51) * Math.PI) / 180;
          if (a1 <= a0) a1 += 2 * Math.PI;
          add(arcPoints([num(10), num(20)], num(40), a0, a1));
          break;
        }
        case "ELLIPSE": {
          const c = [num(10), num(20)], major = [num(11), num(21)], ratio = num(40, 1);
          let t0 = num(41, 0), t1 = num(42, 2 * Math.PI);
          if (t1 <= t0) t1 += 2 * Math.PI;
          const steps = Math.max(8, Math.ceil((t1 - t0) / (Math.PI / 36)));
          const minor = [-major[1] * ratio, major[0] * ratio];
          const points = Array.from({ length: steps + 1 }, (_, k) => {
            const t = t0 + ((t1 - t0) * k) / steps;
            return [c[0] + major[0] * Math.cos(t) + minor[0] * Math.sin(t), c[1] + major[1] * Math.cos(t) + minor[1] * Math.sin(t)];
          });
          add(points, Math.abs(t1 - t0 - 2 * Math.PI) < 1e-9);
          break;
        }
        case "SPLINE": {
          const xs = all(11).length ? all(11) : all(10), ys = all(11).length ? all(21) : all(20);
          add(xs.map((x, k) => [Number(x), Number(ys[k])]), (num(70) & 1) === 1);
          break;
        }
        case "INSERT": {
          const block = blocks.get(all(2)[0]);
          if (!block || depth > 8) break;
          const at = [num(10), num(20)], sx = num(41, 1), sy = num(42, 1), turn = (num(50) * Math.PI) / 180;
          const cos = Math.cos(turn), sin = Math.sin(turn);
          const place = ([x, y]) => {
            const u = (x - block.base[0]) * sx, v = (y - block.base[1]) * sy;
            return map([at[0] + u * cos - v * sin, at[1] + u * sin + v * cos]);
          };
          walk(block.entities, place, { colour: index, layer: inherited.layer || layer }, depth + 1);
          break;
        }
        default: break;
      }
    }
  };
  walk(entities, (p) => p, { colour: 7, layer: "" }, 0);
  return { units, paths };
}

/** An SVG path's data as polylines ({ points, closed }), curves and arcs in short steps. */
export function svgPath(d) {
  const tokens = String(d).match(/[a-zA-Z]|[-+]?(?:\d+\.?\d*|\.\d+)(?:e[-+]?\d+)?/g) || [];
  const paths = [];
  let i = 0, op = "", at = [0, 0], start = [0, 0], current = null, control = null;
  const num = () => Number(tokens[i++]);
  const line = (p) => { if (!current) { current = { points: [at], closed: false }; paths.push(current); } current.points.push(p); at = p; };
  const curve = (c1, c2, to) => {
    const from = at;
    for (let k = 1; k <= 16; k++) {
      const t = k / 16, s = 1 - t;
      line([0, 1].map((j) => s * s * s * from[j] + 3 * s * s * t * c1[j] + 3 * s * t * t * c2[j] + t * t * t * to[j]));
    }
  };
  const arc = (rx, ry, turn, large, sweep, to) => {
    const c = arcCentre(at, to, rx, ry, turn, large, sweep);
    if (!c) { line(to); return; }
    const { cx, cy, cos, sin, a0, span } = c;
    rx = c.rx; ry = c.ry;
    const steps = Math.max(2, Math.ceil(Math.abs(span) / (Math.PI / 36)));
    for (let s = 1; s <= steps; s++) {
      const a = a0 + (span * s) / steps;
      line(s === steps ? to : [cx + rx * Math.cos(a) * cos - ry * Math.sin(a) * sin, cy + rx * Math.cos(a) * sin + ry * Math.sin(a) * cos]);
    }
  };
  while (i < tokens.length) {
    if (/[a-zA-Z]/.test(tokens[i])) op = tokens[i++];
    const rel = op === op.toLowerCase(), base = rel ? at : [0, 0];
    const pt = () => [base[0] + num(), base[1] + num()];
    const last = control;
    control = null;
    switch (op.toUpperCase()) {
      case "M": at = start = pt(); current = null; op = rel ? "l" : "L"; break;
      case "L": line(pt()); break;
      case "H": line([(rel ? at[0] : 0) + num(), at[1]]); break;
      case "V": line([at[0], (rel ? at[1] : 0) + num()]); break;
      case "C": { const c1 = pt(), c2 = pt(), to = pt(); curve(c1, c2, to); control = c2; break; }
      case "S": { const c1 = last ? [2 * at[0] - last[0], 2 * at[1] - last[1]] : at, c2 = pt(), to = pt(); curve(c1, c2, to); control = c2; break; }
      case "Q": case "T": {
        const q = op.toUpperCase() === "Q" ? pt() : last ? [2 * at[0] - last[0], 2 * at[1] - last[1]] : at;
        const to = pt(), from = at;
        curve([0, 1].map((j) => from[j] + (2 / 3) * (q[j] - from[j])), [0, 1].map((j) => to[j] + (2 / 3) * (q[j] - to[j])), to);
        control = q;
        break;
      }
      case "A": { const [rx, ry, turn, large, sweep] = [num(), num(), num(), num(), num()]; arc(rx, ry, turn, large, sweep, pt()); break; }
      case "Z": if (current) current.closed = true; at = start; current = null; op = ""; break;
      default: i++;
    }
  }
  return paths.filter((p) => p.points.length > 1);
}
