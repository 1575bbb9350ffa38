// The findings area's functions besides search: RFIs and submittals (rfi.js), photos on markups
// (photos.js), site items, the site report and the Site Visits panel (site.js), presentation mode
// (presentation.js), the area program (program.js), Revu tool sets and profiles (toolsets.js)
// and the sync project's shared tools (projecttools.js), each an `api(ctx)` of its own, joined here.

import * as rfi from "./rfi.js";
import * as photos from "./photos.js";
import * as site from "./site.js";
import * as presentation from "./presentation.js";
import * as program from "./program.js";
import * as toolsets from "./toolsets.js";
import * as projecttools from "./projecttools.js";

export function api(ctx) {
  return Object.assign({}, ...[rfi, photos, site, presentation, program, toolsets, projecttools].map((area) => area.api(ctx)));
}
