import { test } from "node:test";
import assert from "node:assert/strict";
import { poster } from "../src/bridge.js";
import { Model } from "../src/marks.js";

test("messages go to WebKit's handler on Linux, WebView2's channel on Windows, nowhere in a browser", () => {
  const got = [];
  const channel = (name) => ({ postMessage: (m) => got.push([name, m]) });
  poster({ webkit: { messageHandlers: { allelin: channel("webkit") } } })({ type: "ready" });
  poster({ chrome: { webview: channel("webview") } })({ type: "ready" });
  poster({})({ type: "ready" });
  assert.deepEqual(got, [["webkit", { type: "ready" }], ["webview", { type: "ready" }]]);
});

test("the model names each sheet by the PDF's page label, else leaves it to the program", () => {
  const model = new Model();
  model.reset(3, ["A-101", "", "A-103"]);
  assert.deepEqual(JSON.parse(model.json()), {
    rev: 0, dirty: false, markups: [], columns: [],
    pages: [{ index: 0, label: "A-101" }, { index: 1, label: "" }, { index: 2, label: "A-103" }],
  });
});
