// Numbered boxes (Sequences.cs): a text box or callout that carries `sequence: { key, name,
// prefix, suffix, start, step, padding, format, value }` shows its value, written in the
// sequence's format between its prefix and suffix, as its text. The document's sequences are those
// its boxes carry (sequence.list), each with the value the next box takes; Renumber puts a
// sequence's values back in order, and deleting a box from the middle of one tells the program
// ("sequenceGap"), which may offer to renumber.

import { bounds } from "./geometry.js";

const NUMERALS = [[1000, "M"], [900, "CM"], [500, "D"], [400, "CD"], [100, "C"], [90, "XC"], [50, "L"],
  [40, "XL"], [10, "X"], [9, "IX"], [5, "V"], [4, "IV"], [1, "I"]];

/** The markup kinds a sequence numbers (Sequences.Kinds). */
export const NUMBERED = new Set(["text", "callout"]);

const int = (v, fallback) => (Number.isInteger(Number(v)) && v !== null && v !== "" ? Number(v) : fallback);

/** A value written in a format, as Sequences.Write writes it: 7 as "07" (padding 2), "G", "g", "VII". */
export function write(value, format, padding = 0) {
  if (format === "A" || format === "a") {
    if (value < 1) return String(value);
    let text = "";
    for (let n = value; n > 0; n = Math.floor((n - 1) / 26)) text = String.fromCharCode(65 + ((n - 1) % 26)) + text;
    return format === "a" ? text.toLowerCase() : text;
  }
  if (format === "I") {
    if (value < 1 || value > 3999) return String(value);
    let text = "", rest = value;
    for (const [v, t] of NUMERALS) while (rest >= v) { text += t; rest -= v; }
    return text;
  }
  return String(value).padStart(Math.min(Math.max(padding, 0), 9), "0");
}

/** A numbered box's text: its prefix, its value in the format, its suffix. */
export const label = (s) => (s.prefix || "") + write(s.value, s.format || "1", s.padding || 0) + (s.suffix || "");

/** A sequence's settings from a tool's preset or a box ({ name, prefix, start, step, … }); its key
 *  is its name, else its prefix, else "Sequence". */
export function define(o) {
  const start = int(o.start, 1);
  return {
    key: String(o.key || "").trim() || String(o.name || "").trim() || String(o.prefix || "").trim() || "Sequence",
    name: o.name || "", prefix: o.prefix || "", suffix: o.suffix || "", start,
    step: int(o.step, 1) || 1, padding: Math.min(Math.max(int(o.padding, 0), 0), 9), format: o.format || "1",
  };
}

/** The boxes of one sequence, lowest value first (for a falling step, highest first). */
export function members(markups, key) {
  const boxes = markups.filter((m) => m.sequence && m.sequence.key === key);
  const step = boxes.length ? define(boxes[0].sequence).step : 1;
  return boxes.sort((a, b) => (a.sequence.value - b.sequence.value) * Math.sign(step));
}

/** The document's sequences as sequence.list answers them: each key the boxes carry (with its
 *  first box's settings) or that `kept` holds ({ key → settings with `next` }), and the value the
 *  next box takes: the one set, else one step past the last box, else the start. */
export function list(markups, kept) {
  const keys = [...new Set([...markups.filter((m) => m.sequence).map((m) => m.sequence.key), ...kept.keys()])];
  return keys.map((key) => {
    const boxes = members(markups, key);
    const def = boxes.length ? define(boxes[0].sequence) : define(kept.get(key));
    const last = boxes.length ? boxes[boxes.length - 1].sequence.value : null;
    const next = kept.has(key) && kept.get(key).next !== undefined ? kept.get(key).next : last === null ? def.start : last + def.step;
    return { ...def, next };
  });
}

/** The order Renumber follows: "position" reads the boxes as lines of text (left to right, then
 *  down: boxes whose middles sit within the first box of a line belong to it); "placed" in the
 *  order they were made. */
export function ordered(boxes, by) {
  if (by !== "position") return [...boxes].sort((a, b) => String(a.created).localeCompare(String(b.created)));
  const rest = boxes.map((m) => ({ m, b: bounds({ geometry: m.geometry }) || [0, 0, 0, 0] }))
    .sort((p, q) => (q.b[1] + q.b[3]) - (p.b[1] + p.b[3]));
  const out = [];
  while (rest.length) {
    const top = rest[0].b;
    const line = rest.filter((p) => (p.b[1] + p.b[3]) / 2 >= top[1] && (p.b[1] + p.b[3]) / 2 <= top[3]);
    line.sort((p, q) => p.b[0] - q.b[0]);
    for (const p of line) { out.push(p.m); rest.splice(rest.indexOf(p), 1); }
  }
  return out;
}

/** Renumber's new values ({ id → value }): `o` is { sequence, ids, after, by }: the boxes of the
 *  sequence (those past `after` when it is given, taking values from one step past it), or the
 *  boxes among `ids` that are numbered, each sequence from its start. */
export function renumbered(markups, o) {
  const boxes = o.ids
    ? markups.filter((m) => m.sequence && o.ids.includes(m.id))
    : members(markups, o.sequence).filter((m) => o.after === undefined || o.after === null
      || (m.sequence.value - o.after) * Math.sign(define(m.sequence).step) > 0);
  const values = new Map();
  for (const key of new Set(boxes.map((m) => m.sequence.key))) {
    const mine = boxes.filter((m) => m.sequence.key === key);
    const def = define(mine[0].sequence);
    let value = o.after === undefined || o.after === null || o.ids ? def.start : o.after + def.step;
    for (const m of ordered(mine, o.by)) { values.set(m.id, value); value += def.step; }
  }
  return values;
}

/** The gaps a change left: for each sequence that lost boxes (`gone`: the removed markups) while
 *  boxes past them remain, the program's "sequenceGap" message. */
export function gaps(markups, gone) {
  const out = [];
  for (const key of new Set(gone.filter((m) => m.sequence).map((m) => m.sequence.key))) {
    const lost = members(gone, key);
    const first = lost[0].sequence, def = define(first);
    const after = first.value - def.step;
    const offer = members(markups, key).some((m) => (m.sequence.value - first.value) * Math.sign(def.step) > 0);
    if (offer) out.push({ type: "sequenceGap", sequence: key, value: label(first), after, offer });
  }
  return out;
}

/** The window.allelin functions of numbered boxes (sequence.*, renumber), and ctx.sequenceNext:
 *  the `sequence` and text a new box placed with a sequence tool's preset takes. */
export function api(ctx) {
  const { model } = ctx;
  /** Sequences started or set this session: key → settings with the next value. */
  const kept = new Map();
  let opened = false;
  ctx.events.on("open", () => { kept.clear(); opened = true; });
  // A document that comes with numbered boxes: the program reads their sequences once it shows.
  ctx.events.on("shown", () => {
    if (opened && model.markups.some((m) => m.sequence)) ctx.post({ type: "markups", reason: "sequences", dirty: model.dirty });
    opened = false;
  });

  const find = (key) => list(model.markups, kept).find((s) => s.key === key);
  const number = (m, s) => { m.sequence = s; m.contents = label(s); };

  /** Takes the next value of a sequence (its settings from a preset when it is new). */
  function take(settings) {
    const def = find(define(settings).key) || { ...define(settings), next: define(settings).start };
    kept.set(def.key, { ...def, next: def.next + def.step });
    const { next, ...rest } = def;
    return { ...rest, value: next };
  }

  ctx.sequenceNext = (settings) => {
    const sequence = take(settings);
    return { sequence, contents: label(sequence) };
  };

  // A deletion that leaves a gap is told; an edit of a box's sequence rewrites its text.
  model.on((event) => {
    if (["selection", "pages", "undo", "redo"].includes(event.reason)) return;
    const step = model.done[model.done.length - 1];
    if (!step || !event.ids.length || !event.ids.every((id) => step.before.has(id))) return;
    const gone = event.ids.filter((id) => !model.get(id) && step.before.get(id)).map((id) => step.before.get(id));
    for (const message of gaps(model.markups, gone)) ctx.post(message);
    const stale = event.ids.map((id) => model.get(id)).filter((m) => m && m.sequence
      && JSON.stringify(m.sequence) !== JSON.stringify((step.before.get(m.id) || {}).sequence) && m.contents !== label(m.sequence));
    if (stale.length) model.amend(() => stale.forEach((m) => model.update(m.id, (c) => { c.contents = label(c.sequence); })));
  });

  return {
    sequence: {
      /** Numbers the boxes among `ids` that have no number: the sequence of one of them that
       *  has, else the last one used, else a new "Sequence" from 1. */
      attach(ids) {
        const boxes = ordered(ids.map((id) => model.get(id)).filter((m) => m && NUMBERED.has(m.type)), "placed");
        const numbered = boxes.find((m) => m.sequence);
        const settings = numbered ? numbered.sequence : [...kept.values()].pop() || { name: "" };
        model.change("sequences", () => {
          for (const m of boxes.filter((b) => !b.sequence)) model.update(m.id, (c) => number(c, take(settings)));
        });
      },
      /** Takes the numbers off the boxes; their text stays. */
      detach(ids) {
        model.change("sequences", () => {
          for (const id of ids) if (model.get(id) && model.get(id).sequence) model.update(id, (c) => { delete c.sequence; });
        });
      },
      /** The document's sequences (JSON text). */
      list: () => JSON.stringify(list(model.markups, kept)),
      /** Sets the value the next box of a sequence takes; the program hears of it as of a change
       *  of the sequences (a "markups" message it reads the list again on). */
      set(key, { next }) {
        const def = find(key);
        if (!def || !Number.isInteger(next)) return;
        kept.set(key, { ...def, next });
        ctx.post({ type: "markups", reason: "sequences", dirty: model.dirty });
      },
      /** The ids of a sequence's boxes in the order of their values (JSON text). */
      members: (key) => JSON.stringify(members(model.markups, key).map((m) => m.id)),
    },
    /** Numbers boxes again in order (see renumbered); the sequence's next value follows its last. */
    renumber(o) {
      const values = renumbered(model.markups, o || {});
      model.change("sequences", () => {
        for (const [id, value] of values) model.update(id, (c) => number(c, { ...c.sequence, value }));
      });
      for (const key of new Set([...values.keys()].map((id) => model.get(id).sequence.key))) {
        const def = list(model.markups, new Map()).find((s) => s.key === key);
        kept.set(key, def);
      }
    },
  };
}
