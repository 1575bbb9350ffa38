// The set's work and what goes out of it, as the program calls it: the batch operations over a
// set's files (batch.js), Check Set, Issue Review and bulletins (issue.js), client copies
// (clientcopy.js) and trace paper over the sheets (trace.js). The set's files are read once and
// kept (setfiles.js) until the program says they changed.

import { SetFiles } from "./setfiles.js";
import { Runner, batchApi } from "./batch.js";
import { issueApi } from "./issue.js";
import { clientCopyApi } from "./clientcopy.js";
import { traceApi } from "./trace.js";

export function api(ctx) {
  const files = new SetFiles(ctx), runner = new Runner(ctx.post);
  const { batch } = batchApi(ctx, files, runner);
  const { batch: checks, ...issues } = issueApi(ctx, files, runner);
  return { batch: { ...batch, ...checks }, ...issues, ...clientCopyApi(ctx), ...traceApi(ctx) };
}
