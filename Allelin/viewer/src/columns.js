// The document's custom columns (Markups ▸ Custom Columns…): the list the program sets
// (setColumns: [{ key, name, type, options?, formula?, unit?, decimals? }], types "text",
// "number", "choice", "checkbox", "formula"), the check of a formula (checkFormula), and what each
// markup shows in them (its `columnText`, derived when the program reads the model, never
// stored): a formula's result, a number with its unit, "#ERR" where a formula can't be worked out.
// A formula (as the editor's tip has it: "length, area, volume, count; other columns as [Name];
// + − * / ( ); round(x, n), if(cond, a, b), comparisons") works on numbers, the markup's measures
// (length, area, volume, count, in its sheet's units, as the measuring area totals them; [Length]…
// as Insert writes them) and the document's other columns by name; a comparison is 1 or 0.

const TYPES = ["text", "number", "choice", "checkbox", "formula"];
export const MEASURES = ["Length", "Area", "Volume", "Count"];
/** The functions a formula may call, by their number of arguments. */
const FUNCTIONS = { round: [1, 2], if: [3, 3] };
const COMPARE = ["<", "<=", ">", ">=", "=", "==", "<>", "!="];

/** A formula as its parts: numbers, names ([in brackets] or a plain word), operators, brackets
 *  and commas. Throws on a stray character. */
function tokens(formula) {
  const out = [];
  const re = /\s*(?:(\d+(?:\.\d*)?|\.\d+)|\[([^\]]*)\]|([A-Za-z_][A-Za-z0-9_]*)|(<=|>=|<>|!=|==|[-+*\/()<>=,\u2212\u00d7]))/y;
  let at = 0;
  const text = String(formula);
  while (at < text.length) {
    if (/^\s*$/.test(text.slice(at))) break;
    re.lastIndex = at;
    const m = re.exec(text);
    if (!m) throw new Error(`“${text.slice(at).trim()[0]}” can't be read: use numbers, names, + − * / ( ), comparisons, round and if.`);
    if (m[1] !== undefined) out.push({ number: Number(m[1]) });
    else if (m[2] !== undefined) out.push({ name: m[2].trim(), bracketed: true });
    else if (m[3] !== undefined) out.push({ name: m[3] });
    else out.push({ op: { "\u2212": "-", "\u00d7": "*" }[m[4]] || m[4] });
    at = re.lastIndex;
  }
  return out;
}

/** A formula's tree: { number } | { name } | { op, left, right } | { op: "neg", of } |
 *  { call, args }. Throws with what is wrong in words. */
export function parse(formula) {
  const list = tokens(formula);
  let i = 0;
  const peek = () => list[i];
  const is = (...ops) => peek() && ops.includes(peek().op);
  const expression = () => {
    const left = sum();
    return is(...COMPARE) ? { op: list[i++].op, left, right: sum() } : left;
  };
  const sum = () => {
    let left = term();
    while (is("+", "-")) left = { op: list[i++].op, left, right: term() };
    return left;
  };
  const term = () => {
    let left = factor();
    while (is("*", "/")) left = { op: list[i++].op, left, right: factor() };
    return left;
  };
  const closing = () => {
    if (!is(")")) throw new Error("A bracket “(” isn't closed.");
    i++;
  };
  const factor = () => {
    const t = list[i++];
    if (!t) throw new Error("The formula ends too soon.");
    if (t.op === "-") return { op: "neg", of: factor() };
    if (t.op === "+") return factor();
    if (t.number !== undefined) return { number: t.number };
    if (t.name !== undefined && !t.bracketed && is("(")) {
      const call = t.name.toLowerCase(), counts = FUNCTIONS[call];
      if (!counts) throw new Error(`“${t.name}” isn't a function: round(x, n) and if(cond, a, b) are.`);
      i++;
      const args = [expression()];
      while (is(",")) { i++; args.push(expression()); }
      closing();
      if (args.length < counts[0] || args.length > counts[1]) throw new Error(call === "if" ? "if takes three things: if(cond, a, b)." : "round takes a number and its decimals: round(x, n).");
      return { call, args };
    }
    if (t.name !== undefined) {
      if (!t.name) throw new Error("A name in [brackets] is empty.");
      return { name: t.name };
    }
    if (t.op === "(") {
      const inner = expression();
      closing();
      return inner;
    }
    throw new Error(`“${t.op}” stands where a number or a name was expected.`);
  };
  if (!list.length) throw new Error("The formula is empty.");
  const tree = expression();
  if (i < list.length) throw new Error(`“${list[i].op || list[i].name || list[i].number}” follows a finished formula.`);
  return tree;
}

/** The names a tree uses. */
function names(tree, out = []) {
  if (!tree) return out;
  if (tree.name !== undefined) out.push(tree.name);
  for (const part of [tree.left, tree.right, tree.of, ...(tree.args || [])]) names(part, out);
  return out;
}

const same = (a, b) => a.trim().toLowerCase() === b.trim().toLowerCase();
const columnNamed = (columns, name) => columns.find((c) => same(c.name || "", name)) || null;

/** What is wrong with a formula of the column `key` among `columns` ("" when it reads): a
 *  reading error, a name that is neither a measure nor another column, a formula that comes back
 *  to itself. */
export function checkFormula(formula, columns, key) {
  const list = (columns || []).filter((c) => c && c.key);
  try {
    const seen = new Set([key]);
    const visit = (tree) => {
      for (const name of names(tree)) {
        if (MEASURES.some((m) => same(m, name))) continue;
        const column = columnNamed(list, name);
        if (!column) throw new Error(`[${name}] is neither a measure (${MEASURES.join(", ").toLowerCase()}) nor a column.`);
        if (column.key === key || seen.has(column.key)) throw new Error(`The formula comes back to itself through [${column.name}].`);
        if (column.type !== "formula") continue;
        seen.add(column.key);
        visit(parse(column.formula || ""));
        seen.delete(column.key);
      }
    };
    visit(parse(formula));
    return "";
  } catch (error) {
    return error.message;
  }
}

/** A stored value as a number: blank 0, a ticked box 1, a number as written (a unit after it
 *  allowed); NaN for other text. */
function numberOf(value) {
  if (value === undefined || value === null || value === "") return 0;
  if (typeof value === "number") return value;
  if (typeof value === "boolean") return value ? 1 : 0;
  const text = String(value).trim();
  if (/^(yes|true|x|✓)$/i.test(text)) return 1;
  const m = /^[-+]?(\d+(\.\d*)?|\.\d+)(e[-+]?\d+)?/i.exec(text.replace(/,/g, ""));
  return m ? Number(m[0]) : NaN;
}

/** A formula column's value for a markup: `measures()` gives its measures by kind ({ length,
 *  area, volume, count }, null when the markup can't be measured). NaN when it can't be worked out. */
export function evaluate(column, markup, columns, measures, seen = new Set()) {
  let tree;
  try { tree = parse(column.formula || ""); } catch { return NaN; }
  seen.add(column.key);
  const value = (node) => {
    if (node.number !== undefined) return node.number;
    if (node.name !== undefined) {
      const measure = MEASURES.find((m) => same(m, node.name));
      if (measure) { const all = measures(); return all ? all[measure.toLowerCase()] || 0 : NaN; }
      const other = columnNamed(columns, node.name);
      if (!other || seen.has(other.key)) return NaN;
      if (other.type === "formula") return evaluate(other, markup, columns, measures, new Set(seen));
      return numberOf((markup.columns || {})[other.key]);
    }
    if (node.op === "neg") return -value(node.of);
    if (node.call === "if") return value(node.args[0]) ? value(node.args[1]) : value(node.args[2]);
    if (node.call === "round") {
      const places = 10 ** (node.args[1] ? Math.round(value(node.args[1])) : 0);
      return Math.round(value(node.args[0]) * places) / places;
    }
    const [a, b] = [value(node.left), value(node.right)];
    switch (node.op) {
      case "+": return a + b;
      case "-": return a - b;
      case "*": return a * b;
      case "/": return b === 0 ? NaN : a / b;
      case "<": return +(a < b);
      case "<=": return +(a <= b);
      case ">": return +(a > b);
      case ">=": return +(a >= b);
      case "<>": case "!=": return +(a !== b);
      default: return +(a === b);
    }
  };
  return value(tree);
}

/** A number as a column shows it: to its decimals (as many as it has, up to 6, when none are
 *  set), then its unit. */
export function shown(number, column) {
  const d = Number.isInteger(column.decimals) ? column.decimals : null;
  const text = d !== null ? number.toFixed(d) : String(Math.round(number * 1e6) / 1e6);
  return column.unit ? text + " " + column.unit : text;
}

/** What a markup shows in the number and formula columns, by key (its measures asked once, when
 *  a formula needs them). */
export function columnText(markup, columns, measures) {
  const out = {};
  let known;
  const once = () => (known === undefined ? (known = measures()) : known);
  for (const c of columns) {
    if (c.type === "formula") {
      const n = evaluate(c, markup, columns, once);
      out[c.key] = Number.isFinite(n) ? shown(n, c) : "#ERR";
    } else if (c.type === "number") {
      const raw = (markup.columns || {})[c.key];
      if (raw === undefined || raw === "") continue;
      const n = numberOf(raw);
      out[c.key] = Number.isFinite(n) ? shown(n, c) : String(raw);
    }
  }
  return out;
}

/** The columns as the model keeps them: known types, each with a key of its own (a missing or
 *  repeated one replaced: "c1", "c2"…), what its type uses. */
export function cleanColumns(list) {
  const out = [];
  const taken = new Set((list || []).map((c) => c && c.key).filter(Boolean));
  let n = 1;
  for (const c of list || []) {
    if (!c || typeof c !== "object") continue;
    let key = typeof c.key === "string" && c.key && !out.some((o) => o.key === c.key) ? c.key : "";
    if (!key) {
      while (taken.has("c" + n)) n++;
      key = "c" + n;
      taken.add(key);
    }
    const type = TYPES.includes(c.type) ? c.type : "text";
    const column = { key, name: String(c.name || key), type };
    if (type === "choice" && Array.isArray(c.options)) column.options = c.options.map(String);
    if (type === "formula") column.formula = String(c.formula || "");
    if ((type === "number" || type === "formula") && c.unit) column.unit = String(c.unit);
    if ((type === "number" || type === "formula") && Number.isInteger(c.decimals)) column.decimals = c.decimals;
    out.push(column);
  }
  return out;
}

export function api(ctx) {
  const { model } = ctx;

  /** A markup's measures by kind, as the measuring area totals it; null without one. */
  const measuresOf = (m) => () => {
    const totals = window.allelin && window.allelin.totals;
    if (typeof totals !== "function") return null;
    const out = {};
    for (const t of totals([m.id]) || []) out[String(t.kind).toLowerCase()] = (out[String(t.kind).toLowerCase()] || 0) + Number(t.value);
    return out;
  };

  // The model as the program reads it carries each markup's columnText (see the top).
  model.forProgram = (m) => (model.columns.some((c) => c.type === "formula" || c.type === "number")
    ? { ...m, columnText: columnText(m, model.columns, measuresOf(m)) } : m);

  return {
    /** The document's columns become this list; the values of a column no longer there go. */
    setColumns(list) {
      const next = cleanColumns(list);
      const gone = model.columns.map((c) => c.key).filter((key) => !next.some((c) => c.key === key));
      model.change("columns", () => {
        model.columns = next;
        for (const m of model.markups) {
          if (!m.columns || !gone.some((key) => key in m.columns)) continue;
          model.update(m.id, (copy) => { for (const key of gone) delete copy.columns[key]; });
        }
      });
    },
    /** A formula's error in words, "" when it reads (see checkFormula above). */
    checkFormula: (formula, list, key) => checkFormula(formula, cleanColumns(list), key),
  };
}
