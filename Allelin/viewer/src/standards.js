// The firm's standards as the program hands them over (Standards.PageJson): the style keys it
// locks per tool, and its lists. The page's own style changes go through `ctx.standardStyle`,
// which leaves out what the standards lock for the markup's type.

/** A style change without the keys `locked` ({ tool: [keys] }) locks for markups of `type`. */
export function allowedStyle(locked, type, patch) {
  const keys = new Set((locked && locked[type]) || []);
  return Object.fromEntries(Object.entries(patch || {}).filter(([key]) => !keys.has(key)));
}

export function api(ctx) {
  ctx.standards = null;
  ctx.standardStyle = (type, patch) => allowedStyle(ctx.standards && ctx.standards.locked, type, patch);
  return {
    /** The standards in force ({ source, locked, author, subjects?, statuses?, measureFormats?,
     *  hotColours? }), or null for none. */
    setStandards(standards) {
      ctx.standards = standards && typeof standards === "object" ? standards : null;
    },
  };
}
