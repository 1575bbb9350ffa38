import { test } from "node:test";
import assert from "node:assert/strict";
import { cloudPath, hatchPattern, hit, inside, lineEnd, markupSvg, outline, outlinePoints, paint, shapeOf, textCss, words } from "../src/overlay.js";

// Where an SVG arc (small, radius r) from a to b bulges furthest, for its sweep flag (y up).
function bulge(a, b, r, sweep) {
  const mx = (a[0] + b[0]) / 2, my = (a[1] + b[1]) / 2, half = Math.hypot(b[0] - a[0], b[1] - a[1]) / 2;
  const [ux, uy] = [(b[0] - a[0]) / (2 * half), (b[1] - a[1]) / (2 * half)];
  const left = [-uy, ux], side = sweep ? -1 : 1;                 // sweep 1: centre on the left
  const h = Math.sqrt(r * r - half * half);
  const centre = [mx - side * left[0] * h, my - side * left[1] * h];
  return [centre[0] + side * left[0] * r, centre[1] + side * left[1] * r];
}

test("a cloud's scallops run along every edge and bulge outwards, whichever way the points run", () => {
  const square = [[0, 0], [20, 0], [20, 20], [0, 20]];
  for (const points of [square, [...square].reverse()]) {
    const d = cloudPath(points, 5);
    const arcs = [...d.matchAll(/A([\d.]+) [\d.]+ 0 0 (\d) ([\d.-]+) ([\d.-]+)/g)];
    assert.equal(arcs.length, 16);
    let from = points[0];
    for (const [, r, sweep, x, y] of arcs) {
      const to = [Number(x), Number(y)];
      assert.ok(!inside(bulge(from, to, Number(r), sweep === "1"), points), d);
      from = to;
    }
    assert.ok(d.endsWith("Z"));
  }
  assert.equal(cloudPath([[0, 0]], 5), "");
});

test("line ends sit at the tip, pointing back along the line, filled only when closed", () => {
  const open = lineEnd("openArrow", [10, 0], [0, 0], 2);
  assert.equal(open.filled, false);
  assert.match(open.d, /^M4 3L10 0L4 -3$/);
  assert.equal(lineEnd("closedArrow", [0, 10], [0, 0], 2).filled, true);
  assert.match(lineEnd("closedArrow", [0, 10], [0, 0], 2).d, /^M-3 4L0 10L3 4Z$/);
  for (const kind of ["circle", "square", "slash", "butt"]) assert.ok(lineEnd(kind, [5, 5], [0, 0], 1).d.startsWith("M"), kind);
  assert.equal(lineEnd("none", [1, 1], [0, 0], 1), null);
  assert.equal(lineEnd("openArrow", [1, 1], [1, 1], 1), null);
  assert.equal(lineEnd(undefined, [1, 1], [0, 0], 1), null);
});

test("a point hits boxes inside (turned with them), ellipses inside, lines and leaders near their path", () => {
  const rect = { type: "rect", style: { width: 2 }, geometry: { rect: [0, 0, 100, 20] } };
  assert.ok(hit(rect, [50, 10], 0));
  assert.ok(!hit(rect, [50, 40], 0));
  const turned = { ...rect, style: { width: 0, rotation: 90 } };
  assert.ok(hit(turned, [50, 40], 0), "a box turned a quarter stands upright about its centre");
  assert.ok(!hit(turned, [90, 10], 0));
  const ellipse = { type: "ellipse", style: { width: 0 }, geometry: { rect: [0, 0, 100, 20] } };
  assert.ok(hit(ellipse, [50, 10], 0));
  assert.ok(!hit(ellipse, [2, 2], 0), "the box's corner is outside the ellipse");
  const line = { type: "line", style: { width: 2 }, geometry: { points: [[0, 0], [100, 0]] } };
  assert.ok(hit(line, [50, 3], 2));
  assert.ok(!hit(line, [50, 5], 2));
  const polygon = { type: "polygon", style: {}, geometry: { points: [[0, 0], [10, 0], [10, 10]] } };
  assert.ok(hit(polygon, [8, 2], 0));
  assert.ok(!hit({ ...polygon, type: "polyline" }, [8, 4], 0), "an open polyline is hit only on its path");
  const callout = { type: "callout", style: { width: 1 }, geometry: { rect: [50, 50, 90, 60], leaders: [[[0, 0], [50, 55]]] } };
  assert.ok(hit(callout, [25, 27.5], 1));
});

test("a style becomes the outline, paint, text layout and hatch the SVG draws", () => {
  assert.deepEqual(outline({ stroke: "#123456", width: 3, dash: [6, 3] }), {
    stroke: "#123456", "stroke-width": "3", "stroke-dasharray": "6 3", "stroke-linejoin": "round", "stroke-linecap": "butt",
  });
  assert.equal(outline({}).stroke, "#E00000");
  assert.equal(outline({ stroke: null }).stroke, "none");
  assert.equal(outline({ dash: [0, 0] })["stroke-dasharray"], undefined);
  assert.deepEqual(["#abc", "red", "", null, " #A0B0C0 "].map(paint), ["#abc", "none", "none", "none", "#A0B0C0"]);
  const css = textCss({ font: "Courier", fontSize: 10, bold: true, italic: true, underline: true, strike: true, align: "right", valign: "bottom", margin: 2, color: "#00ff00" }, 2);
  for (const part of ["font-size:20px", "padding:4px", "font-weight:bold", "font-style:italic", "text-decoration:underline line-through",
    "text-align:right", "justify-content:flex-end", "color:#00ff00", "Courier New"]) assert.ok(css.includes(part), part);
  assert.ok(textCss({}).includes("color:#000000"));
  assert.equal(hatchPattern("h", { hatch: "none" }), "");
  const hatch = hatchPattern("h", { hatch: "cross", hatchScale: 2, hatchAngle: 30, hatchColor: "#0000ff", hatchWidth: 0.5 });
  for (const part of ['id="h"', 'width="16"', 'rotate(30)', 'stroke="#0000ff"', 'stroke-width="0.5"']) assert.ok(hatch.includes(part), part);
});

test("each kind of markup draws in its shape with its look", () => {
  const view = { transform: [2, 0, 0, -2, 0, 200], scale: 2 };
  const svg = (m) => markupSvg({ id: "m", page: 0, style: {}, ...m }, view);
  const cloud = svg({ type: "cloud", style: { stroke: "#00ff00", opacity: 0.5, fill: "#ffcdd2", hatch: "diagonal" }, geometry: { points: [[0, 0], [50, 0], [50, 50]] } });
  assert.ok(cloud.includes('opacity="0.5"') && /d="M0 0A/.test(cloud) && cloud.includes('fill="url(#hatch-m)"') && cloud.includes("<pattern"));
  assert.ok(svg({ type: "polygon", style: { cloud: false }, geometry: { points: [[0, 0], [50, 0], [50, 50]] } }).includes('d="M0 0L50 0L50 50Z"'));
  const cut = svg({ type: "measureArea", geometry: { points: [[0, 0], [50, 0], [50, 50]], holes: [[[30, 5], [40, 5], [40, 15]]] } });
  assert.ok(cut.includes('d="M0 0L50 0L50 50ZM30 5L40 5L40 15Z"') && cut.includes('fill-rule="evenodd"'), "a cut-out is a hole");
  const arrow = svg({ type: "arrow", geometry: { points: [[0, 0], [100, 0]] } });
  assert.equal((arrow.match(/<path/g) || []).length, 2, "the line and its arrowhead");
  assert.ok(svg({ type: "ellipse", geometry: { rect: [0, 0, 10, 20] } }).includes("A5 10 0 1 0"));
  const text = svg({ type: "text", contents: "Fire <door>", style: { border: false, fontSize: 12 }, geometry: { rect: [10, 10, 110, 40] } });
  assert.ok(text.includes("Fire &lt;door&gt;") && text.includes("font-size:24px") && text.includes('x="20" y="120" width="200" height="60"'));
  assert.ok(text.includes('stroke="none"'), "a text box without a border draws none");
  const turned = svg({ type: "rect", style: { rotation: 30 }, geometry: { rect: [0, 0, 10, 10] } });
  assert.ok(turned.includes('rotate(30 5 5)'));
  assert.ok(svg({ type: "highlight", geometry: { points: [[0, 0], [5, 5], [10, 0]] } }).includes("mix-blend-mode:multiply"));
  assert.equal(shapeOf({ type: "measureLength", geometry: { points: [] } }), "line");
  assert.equal(shapeOf({ type: "measureArea", geometry: { points: [] } }), "closed");
  assert.equal(words({ type: "stamp", stamp: { title: "APPROVED", subtitle: "J. Doe" } }), "APPROVED\nJ. Doe");
  assert.equal(words({ type: "redact", style: { overlayText: "X" } }), "X");
});

test("stencils draw their open lines; stamps their filled-in lines, title large, or their picture", () => {
  const view = { transform: [1, 0, 0, -1, 0, 800], scale: 1 };
  const stencil = { id: "s", type: "stencil", style: { stroke: "#0000ff", width: 1, dash: [4, 2] }, geometry: { paths: [[[0, 0], [10, 0]], [[0, 20], [0, 30], [5, 30]]] } };
  const drawn = markupSvg(stencil, view);
  for (const part of ['d="M0 0L10 0M0 20L0 30L5 30"', 'fill="none"', 'stroke="#0000ff"', 'stroke-dasharray="4 2"']) assert.ok(drawn.includes(part), part);
  assert.ok(hit(stencil, [5, 0.4], 0) && hit(stencil, [2.5, 30], 0) && !hit(stencil, [5, 20], 0), "a stencil is hit on its lines only");
  assert.equal(outlinePoints(stencil).length, 5);
  const stamp = { id: "t", type: "stamp", style: { fontSize: 20, color: "#2E7D32" }, geometry: { rect: [0, 0, 200, 60] },
    stamp: { title: "APPROVED", subtitle: "by {author}", fields: ["page"], values: { author: "Ada", page: "2" } } };
  const text = markupSvg(stamp, view);
  for (const part of [">APPROVED<", "font-size:20px;font-weight:bold", ">by Ada<", "font-size:10px;font-weight:normal", ">Page: 2<"]) assert.ok(text.includes(part), part);
  assert.ok(!text.includes("{author}"));
  assert.ok(markupSvg({ ...stamp, style: { fontSize: 10 } }, view).includes("font-size:7px"), "the small lines stay legible");
  const picture = markupSvg({ id: "p", type: "stamp", style: {}, geometry: { rect: [0, 0, 100, 50] }, picture: "data:image/png;base64,AA==" }, view);
  assert.ok(picture.includes('<image href="data:image/png;base64,AA=="') && !picture.includes("foreignObject"));
});
