// The findings area's functions besides search: RFIs and submittals (rfi.js), photos on markups
// (photos.js), site items, the site report and the Site Visits panel (site.js), presentation mode
// (presentation.js), the area program (program.js), and Revu tool sets and profiles
// (toolsets.js), each an `api(ctx)` of its own, joined here.

import * as rfi from "./rfi.js";
import * as photos from "./photos.js";
import * as site from "./site.js";
import * as presentation from "./presentation.js";
import * as program from "./program.js";
import * as toolsets from "./toolsets.js";

export function api(ctx) {
  return Object.assign({}, ...[rfi, photos, site, presentation, program, toolsets].map((area) => area.api(ctx)));
}
