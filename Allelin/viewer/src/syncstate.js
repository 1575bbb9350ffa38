// The sync client's reckoning, apart from the network and the page (sync.js): the markups as the
// server last had them (`known`: id → { seq, markup }, markup null once removed), the server's
// head, and the writes the server hasn't taken yet: the queue, in the server's form
// ({ opId, op: "put" | "delete", id, base, markup? }, `base` the head of the markup it was made
// on), which the program keeps in the document's link while it waits. From the server's answers it
// works out what the model must take: everyone else's changes, but not on a markup this client is
// still writing; where the server refused a write of ours, or a later change came in while ours was
// on its way, the server's copy.

import { newId } from "./marks.js";

const clone = (value) => JSON.parse(JSON.stringify(value));

export class SyncState {
  constructor({ client, head = 0, queue = [] }) {
    this.client = client;
    this.head = Number(head) || 0;
    this.queue = (queue || []).filter((q) => q && q.opId && q.id).map(clone);
    /** The opIds of the writes on their way. */
    this.sending = new Set();
    this.known = new Map();
    /** Who made the last change that came in from someone else. */
    this.latest = null;
  }

  seqOf(id) {
    const k = this.known.get(id);
    return k ? k.seq : 0;
  }

  learn(id, seq, markup) {
    if (seq >= this.seqOf(id)) this.known.set(id, { seq, markup: markup ? clone(markup) : null });
  }

  /** The model's op that gives a markup the server's copy. */
  opFor(id) {
    const k = this.known.get(id);
    return k && k.markup ? { op: "put", markup: clone(k.markup) } : { op: "delete", id };
  }

  waiting(id) {
    return this.queue.some((q) => q.id === id);
  }

  /** A change made here, queued: "put" (with the markup) or "delete". A write of the same markup
   *  still waiting to go is replaced, keeping the head it was made on. */
  local(op, id, markup) {
    const at = this.queue.findIndex((q) => q.id === id && !this.sending.has(q.opId));
    const base = at >= 0 ? this.queue[at].base : this.seqOf(id);
    if (at >= 0) this.queue.splice(at, 1);
    this.queue.push(op === "put" ? { opId: newId(), op, id, base, markup: clone(markup) } : { opId: newId(), op, id, base });
  }

  /** The writes to send now; none while some are still on their way. */
  take() {
    if (this.sending.size) return [];
    for (const q of this.queue) this.sending.add(q.opId);
    return this.queue.map(clone);
  }

  /** The writes on their way didn't get there: they go again, under the same opIds (the server
   *  takes each once). */
  failed() {
    this.sending.clear();
  }

  /** The server's answer to the writes sent ([{ opId, seq } | { opId, refused, seq, current }]):
   *  the model's ops for the markups that take the server's copy. */
  answered(results) {
    const apply = [];
    for (const r of results || []) {
      const at = this.queue.findIndex((q) => q.opId === r.opId);
      if (at < 0) continue;
      const [q] = this.queue.splice(at, 1);
      if (r.refused) this.learn(q.id, r.seq, r.current || null);
      else if (r.seq > this.seqOf(q.id)) {
        this.learn(q.id, r.seq, q.op === "put" ? q.markup : null);
        continue;
      }
      if (!this.waiting(q.id)) apply.push(this.opFor(q.id));
    }
    this.sending.clear();
    return apply;
  }

  /** Changes read from the server ({ head, changed: [{ seq, client, name, op, markup }],
   *  removed: [{ seq, client, name, op, id }] }): the model's ops for the ones it takes. A write of
   *  ours coming back is taken off the queue (its markup goes to a model that lacks it, as one
   *  read from the file does); a markup with a write of ours still waiting keeps ours. */
  received({ head, changed = [], removed = [] }) {
    const apply = [];
    const entries = [
      ...changed.map((c) => ({ ...c, id: c.markup.id })),
      ...removed.map((r) => ({ ...r, markup: null })),
    ].sort((a, b) => a.seq - b.seq);
    for (const e of entries) {
      if (e.seq <= this.seqOf(e.id)) continue;
      this.learn(e.id, e.seq, e.markup);
      const mine = this.queue.findIndex((q) => q.opId === e.op);
      if (mine >= 0 && this.sending.has(e.op)) continue;
      if (mine >= 0) this.queue.splice(mine, 1);
      else if (e.client !== this.client) this.latest = e.name || null;
      if (!this.waiting(e.id)) apply.push(this.opFor(e.id));
    }
    this.head = Math.max(this.head, Number(head) || 0);
    return apply;
  }

  /** The model's ops that give it the writes still waiting (the queue a former session left). */
  pending() {
    const last = new Map(this.queue.map((q) => [q.id, q]));
    return [...last.values()].map((q) => (q.op === "put" ? { op: "put", markup: clone(q.markup) } : { op: "delete", id: q.id }));
  }

  /** Markups the server has never had (the document's own, or the file's): queued to go to it. */
  seed(markups) {
    const fresh = markups.filter((m) => !this.known.has(m.id) && !this.waiting(m.id));
    for (const m of fresh) this.local("put", m.id, m);
    return fresh.length;
  }
}
