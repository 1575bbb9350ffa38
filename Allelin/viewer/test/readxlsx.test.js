import { test } from "node:test";
import assert from "node:assert/strict";
import { deflateRawSync } from "node:zlib";
import { crc32, workbook, zip } from "../src/xlsx.js";
import { readWorkbook, unzip } from "../src/readxlsx.js";

test("a workbook written reads back: text, numbers, escapes and columns past Z", async () => {
  const wide = Array.from({ length: 28 }, (_, i) => i);
  const rows = [["Room", "Area"], ["Lobby & <Hall>", 1250.5], ["Café \"2\"", 80], wide];
  assert.deepEqual(await readWorkbook(workbook([{ name: "Program/1", rows }])), rows);
});

test("a zip's deflated parts are read as well as stored ones, and a workbook's shared strings and gaps", async () => {
  const sheet = '<worksheet><sheetData><row r="1"><c r="A1" t="s"><v>0</v></c><c r="C1" t="s"><v>1</v></c></row>'
    + '<row r="2"><c r="A2" t="str"><v>x</v></c><c r="B2"><v>3.5</v></c></row></sheetData></worksheet>';
  const strings = '<sst><si><t>Name</t></si><si><r><t>Ar</t></r><r><t>ea</t></r></si></sst>';
  const parts = {
    "xl/workbook.xml": '<workbook><sheets><sheet name="S" sheetId="1" r:id="rId7"/></sheets></workbook>',
    "xl/_rels/workbook.xml.rels": '<Relationships><Relationship Id="rId7" Type="t" Target="worksheets/data.xml"/></Relationships>',
    "xl/sharedStrings.xml": strings, "xl/worksheets/data.xml": sheet,
  };
  // A zip as spreadsheet programs write it: its parts deflated.
  const stored = zip(Object.entries(parts).map(([name, data]) => ({ name, data: new TextEncoder().encode(data) })));
  const files = await unzip(stored);
  assert.equal(new TextDecoder().decode(files.get("xl/sharedStrings.xml")), strings);
  const deflated = deflate(parts);
  assert.deepEqual(await readWorkbook(deflated), [["Name", "", "Area"], ["x", 3.5]]);
  await assert.rejects(unzip(new Uint8Array(30)), /isn't a workbook/);
});

/** A zip of deflated parts, laid out by hand. */
function deflate(parts) {
  const chunks = [], central = [];
  let offset = 0;
  for (const [name, text] of Object.entries(parts)) {
    const data = new TextEncoder().encode(text), packed = deflateRawSync(data), n = Buffer.from(name);
    const local = Buffer.alloc(30);
    local.writeUInt32LE(0x04034b50, 0); local.writeUInt16LE(8, 8); local.writeUInt32LE(crc32(data), 14);
    local.writeUInt32LE(packed.length, 18); local.writeUInt32LE(data.length, 22); local.writeUInt16LE(n.length, 26);
    const entry = Buffer.alloc(46);
    entry.writeUInt32LE(0x02014b50, 0); entry.writeUInt16LE(8, 10); entry.writeUInt32LE(packed.length, 20);
    entry.writeUInt32LE(data.length, 24); entry.writeUInt16LE(n.length, 28); entry.writeUInt32LE(offset, 42);
    chunks.push(local, n, packed);
    central.push(entry, n);
    offset += 30 + n.length + packed.length;
  }
  const size = central.reduce((s, c) => s + c.length, 0), end = Buffer.alloc(22);
  end.writeUInt32LE(0x06054b50, 0); end.writeUInt16LE(central.length / 2, 10); end.writeUInt32LE(size, 12); end.writeUInt32LE(offset, 16);
  return new Uint8Array(Buffer.concat([...chunks, ...central, end]));
}
