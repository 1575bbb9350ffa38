import { test } from "node:test";
import assert from "node:assert/strict";
import { deflateSync } from "node:zlib";
import { api, pack, parsePdf, readProfile, writePdf } from "../src/toolsets.js";
import { unbase64 } from "../src/report.js";
import { zip } from "../src/xlsx.js";

const { exportToolSet, importToolSet } = api();

test("PDF dictionaries read and write: names, numbers, escaped and UTF-16 strings, arrays, nested ones", () => {
  const d = parsePdf("<</Subtype/Square/C[1 0 0.5]/BS<</W 2.5/S/D/D[3 2]>>/Subj(Door \\(new\\)\\n)/T<FEFF00E9>/P 12 0 R/F 4/Open true>>");
  assert.deepEqual(d, { Subtype: { name: "Square" }, C: [1, 0, 0.5], BS: { W: 2.5, S: { name: "D" }, D: [3, 2] }, Subj: "Door (new)\n", T: "é", P: null, F: 4, Open: true });
  assert.deepEqual(parsePdf(writePdf(d)), d);
});

test("a set of tools goes out as a tool set and comes back the same; what a tool set can't carry is left out and said", async () => {
  const entries = [
    { name: "Red Box", type: "rect", style: { stroke: "#E00000", fill: "#FFCDD2", width: 2, opacity: 0.5, dash: [6, 3] } },
    { name: "Note", type: "callout", style: { stroke: "#0000FF", color: "#112233", fontSize: 14, align: "center" }, preset: { contents: "Check" } },
    { name: "Cloud", type: "cloud", style: { stroke: "#E00000", width: 1 } },
    { name: "Arrow", type: "arrow", style: { stroke: "#000000", width: 1, lineStart: "circle" } },
    { name: "OK", type: "stamp", style: {} }, { name: "Sign", type: "pen", style: {}, signature: true },
    { name: "Len", type: "measureLength", style: {} }, { name: "Run", type: "measurePerimeter", style: {} }, { name: "Floor", type: "measureArea", style: {} },
  ];
  const out = await exportToolSet(entries, { title: "Site Tools" });
  assert.deepEqual([out.tools, out.skipped.map((s) => s.name)], [7, ["OK", "Sign"]]);
  const text = new TextDecoder().decode(unbase64(out.data));
  assert.match(text, /<Type>Bluebeam\.PDF\.Annotations\.AnnotationSquare<\/Type>/);
  const back = await importToolSet(text, "site.btx");
  assert.deepEqual(back.tools.map((t) => [t.name, t.type, t.set]), [["Red Box", "rect", "Site Tools"], ["Note", "callout", "Site Tools"], ["Cloud", "cloud", "Site Tools"], ["Arrow", "arrow", "Site Tools"],
    ["Len", "measureLength", "Site Tools"], ["Run", "measurePerimeter", "Site Tools"], ["Floor", "measureArea", "Site Tools"]]);
  assert.deepEqual(back.tools[0].style, { stroke: "#E00000", fill: "#FFCDD2", opacity: 0.5, width: 2, dash: [6, 3] });
  assert.deepEqual([back.tools[1].style.color, back.tools[1].style.fontSize, back.tools[1].style.align, back.tools[1].preset.contents], ["#112233", 14, "center", "Check"]);
  assert.deepEqual([back.tools[3].style.lineStart, back.tools[3].style.lineEnd], ["circle", "openArrow"]);
});

test("a tool set of another's hand reads: plain or compressed fields, tools with no equivalent skipped; a profile's sets from its zip", async () => {
  const raw = (dict) => deflateSync(Buffer.from(dict, "latin1")).toString("hex");
  const set = `<?xml version="1.0"?><BluebeamRevuToolSet Version="1"><Title>Survey</Title>
    <ToolChestItem Version="1"><Name>a</Name><Raw>${raw("<</Subtype/Circle/C[0 0 1]/BS<</W 3>>/Subj(Tree)>>")}</Raw></ToolChestItem>
    <ToolChestItem Version="1"><Name>b</Name><Raw>${Buffer.from("<</Subtype/Polygon/IT/PolygonDimension/Subj(Floor)>>").toString("hex")}</Raw></ToolChestItem>
    <ToolChestItem Version="1"><Name>c</Name><Raw>${raw("<</Subtype/Sound/Subj(Voice)>>")}</Raw></ToolChestItem>
    <ToolChestItem Version="1"><Name>d</Name><Raw>zz</Raw></ToolChestItem></BluebeamRevuToolSet>`;
  const read = await importToolSet(set, "x.btx");
  assert.deepEqual(read.tools.map((t) => [t.name, t.type, t.style.stroke, t.style.width]), [["Tree", "ellipse", "#0000FF", 3], ["Floor", "measureArea", undefined, undefined]]);
  assert.deepEqual(read.skipped.map((s) => s.name), ["Voice", "d"]);
  await assert.rejects(importToolSet("<x/>", "y.btx"), /no tool set/);
  const titled = set.replace("<Title>Survey</Title>", `<Title>${await pack(new TextEncoder().encode("Bäume"))}</Title>`);
  const bytes = (text) => new TextEncoder().encode(text);
  const profile = await readProfile(zip([{ name: "ToolSets/trees.btx", data: bytes(titled) }, { name: "readme.txt", data: bytes("-") }]), "Firm.bpx");
  assert.deepEqual([profile.toolSets.map((t) => t.set), profile.stamps], [["Bäume", "Bäume"], []]);
});
