// Builds the page the programs embed into dist/: the page's own files from src/, and pdf.js and
// pdf-lib from node_modules (after `npm ci`) under vendor/, as ResourceScheme serves them.
import { cpSync, rmSync } from "node:fs";

const here = new URL(".", import.meta.url);
const from = (path) => new URL(path, here);
const out = (path) => new URL("dist/" + path, here);

rmSync(out(""), { recursive: true, force: true });
cpSync(from("src/"), out(""), { recursive: true });
for (const [source, target] of [
  ["node_modules/pdfjs-dist/legacy/build/pdf.mjs", "vendor/pdfjs/build/pdf.mjs"],
  ["node_modules/pdfjs-dist/legacy/build/pdf.worker.mjs", "vendor/pdfjs/build/pdf.worker.mjs"],
  ["node_modules/pdfjs-dist/legacy/build/pdf.sandbox.mjs", "vendor/pdfjs/build/pdf.sandbox.mjs"],
  ["node_modules/pdfjs-dist/cmaps/", "vendor/pdfjs/cmaps/"],
  ["node_modules/pdfjs-dist/standard_fonts/", "vendor/pdfjs/standard_fonts/"],
  ["node_modules/pdfjs-dist/wasm/", "vendor/pdfjs/wasm/"],
  ["node_modules/pdfjs-dist/iccs/", "vendor/pdfjs/iccs/"],
  ["node_modules/pdfjs-dist/LICENSE", "vendor/pdfjs/LICENSE"],
  ["node_modules/pdf-lib/dist/pdf-lib.esm.js", "vendor/pdf-lib/pdf-lib.esm.js"],
  ["node_modules/pdf-lib/LICENSE.md", "vendor/pdf-lib/LICENSE.md"],
]) cpSync(from(source), out(target), { recursive: true });
