// Replace in Markups (ReplaceResult.cs, SearchOptions.ToReplaceJson): the search field's text
// replaced in every markup's subject, comment and replies, matched as the search matches (case,
// whole words, a regular expression whose groups $1, $2… the replacement may use). Measurements
// and stamps keep their text (it is theirs, not written), and so do locked markups.

/** The kinds whose text is their own: measures and stamps. */
export const KEEP_TEXT = new Set(["stamp", "measureLength", "measurePolylength", "measureArea", "measurePerimeter", "measureVolume",
  "measureCount", "measureAngle", "measureRadius", "dimension"]);

/** The pattern of a search: { regex, error }. */
export function pattern(query, o = {}) {
  const body = o.regex ? query : query.replace(/[.*+?^${}()|[\]\\]/g, "\\$&");
  let regex;
  try {
    regex = new RegExp(o.wholeWord ? `\\b(?:${body})\\b` : body, o.matchCase ? "gu" : "giu");
  } catch (error) {
    return { regex: null, error: "The expression isn't valid: " + error.message };
  }
  if (regex.test("")) return { regex: null, error: "The expression matches empty text; give it something to find." };
  return { regex, error: "" };
}

/** A text with every match replaced: [new text, how many]. A plain replacement is taken as it is
 *  written; only a regular expression's replacement reads $1, $2…. */
export function replaced(text, regex, by, o = {}) {
  const found = String(text).match(regex);
  if (!found) return [text, 0];
  return [String(text).replace(regex, o.regex ? by : by.replace(/\$/g, "$$$$")), found.length];
}

/** What a replace would make of one markup: { markup (a changed copy), count }. */
export function inMarkup(m, regex, by, o) {
  const copy = JSON.parse(JSON.stringify(m));
  let count = 0;
  const swap = (owner, key) => {
    if (typeof owner[key] !== "string" || !owner[key]) return;
    const [text, n] = replaced(owner[key], regex, by, o);
    owner[key] = text;
    count += n;
  };
  swap(copy, "subject");
  if (!KEEP_TEXT.has(m.type) && !m.sequence) swap(copy, "contents");
  for (const reply of Array.isArray(copy.replies) ? copy.replies : []) if (reply) swap(reply, "contents");
  return { markup: copy, count };
}
