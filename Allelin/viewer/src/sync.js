// Sync (window.allelin.sync): the page's client of a project's sync server, asked by SyncScripts,
// MainWindow.Sync.cs, MainWindow.SyncFolders.cs, Sync-Folders.cs and MainForm.SyncConnection.cs. It joins a server with
// an invite code, lists and uploads a project's documents and pulls the newest version. Connected
// to one document it sends the markups changed here and takes everyone else's (syncstate.js);
// offline it keeps what waits in a queue the program stores (syncPersist) and sends it when the
// server answers again; it tells the program who else is in the document (presence; their
// selections framed on the sheet: presence.js), who writes the file and when it was written, and
// of new versions, and it shares links to the document (share.js). It tells the other areas of
// the connection (ctx.syncSession, the "sync" event: the project's tools). It posts syncStatus,
// syncPersist, syncVersion, syncNotice, syncWriter, syncWritten, syncSaved, syncIssue,
// syncIssueUndone, syncFileRebased and presence.

import { SyncState } from "./syncstate.js";
import { PresenceLayer } from "./presence.js";
import { shareApi } from "./share.js";

const WAIT = 25;          // seconds a long poll may wait for the document's room to move
const IDLE = 5 * 60e3;    // quiet this long, this person reads as idle to the others

const enc = encodeURIComponent;
const sleep = (ms) => new Promise((resolve) => setTimeout(resolve, ms));
const same = (a, b) => JSON.stringify(a) === JSON.stringify(b);

/** Asks a sync server. A refusal throws "<what> failed: <status> (<the server's words>)", as the
 *  program reads one (SyncFolders.WaitFor). Answers the JSON, the bytes when `binary`, or null. */
async function ask(fetch, server, token, method, path, { json, body, binary, signal } = {}, what = "sync") {
  const headers = {};
  if (token) headers.Authorization = "Bearer " + token;
  if (json !== undefined) headers["Content-Type"] = "application/json";
  const r = await fetch(server + path, { method, headers, signal, body: json !== undefined ? JSON.stringify(json) : body });
  if (!r.ok) {
    const error = await r.json().then((e) => (e && e.error) || "", () => "");
    throw new Error(`${what} failed: ${r.status}` + (error ? ` (${error})` : ""));
  }
  if (r.status === 204) return null;
  return binary ? new Uint8Array(await r.arrayBuffer()) : r.json();
}

/** One document's connection: its long poll, its sends, and what it tells the program. */
class Session {
  constructor(ctx, options, { apply, people }) {
    const o = options || {};
    Object.assign(this, { ctx, apply, people, server: String(o.server || "").replace(/\/+$/, ""), token: o.token, project: o.project, path: o.path, client: o.client });
    this.state = new SyncState({ client: o.client, head: o.head, queue: o.queue });
    /** The version of the document this window shows. */
    this.docRev = typeof o.docRev === "number" ? o.docRev : null;
    this.status = "connecting";
    this.error = "";
    this.stamp = -1;
    this.synced = false;
    this.stopped = false;
    this.sending = null;
    this.abort = new AbortController();
    /** What was last told the program (as JSON), to tell it only of a change. */
    this.told = {};
    /** This computer's newest upload while it can be taken back: { docRev, label, sheets }. */
    this.issue = null;
    this.offered = null;
    this.pulled = null;
    /** An upload of this window's on its way. */
    this.uploading = null;
    /** Changes came in since this computer last saved the file. */
    this.behind = false;
    this.writer = null;
    this.savedIds = new Set();
    this.active = Date.now();
    this.idle = false;
    this.ticker = setInterval(() => this.tick(), 1000);
  }

  ask(method, path, options = {}, what) {
    return ask(fetch, this.server, this.token, method, path, { signal: this.abort.signal, ...options }, what);
  }

  room(what) {
    return `/api/v1/projects/${enc(this.project)}/${what}?path=${enc(this.path)}`;
  }

  tell(key, message) {
    const json = JSON.stringify(message);
    if (this.told[key] === json) return;
    this.told[key] = json;
    this.ctx.post(message);
  }

  say() {
    const { state } = this;
    this.tell("status", {
      type: "syncStatus", state: this.status, head: state.head, pending: state.queue.length, error: this.error,
      ...(this.docRev !== null ? { docRev: this.docRev } : {}),
    });
  }

  persist() {
    this.tell("persist", { type: "syncPersist", queue: this.state.queue, head: this.state.head, ...(this.docRev !== null ? { docRev: this.docRev } : {}) });
  }

  /** The long poll: the whole document once, then what moves in its room, until stopped. */
  async run() {
    let pause = 2000;
    this.say();
    while (!this.stopped) {
      try {
        const first = !this.synced;
        const answer = await this.ask("GET", this.room("changes") + `&since=${first ? 0 : this.state.head}&seen=${this.stamp}`
          + `&client=${enc(this.client)}&wait=${first ? 0 : WAIT}`, {}, "changes");
        if (this.stopped) return;
        this.take(answer, first);
        pause = 2000;
        if (this.status !== "live") {
          Object.assign(this, { status: "live", error: "" });
          this.present(true);
          this.ctx.events.emit("sync", { state: "live" });
        }
        this.say();
        this.send();
      } catch (error) {
        if (this.stopped) return;
        Object.assign(this, { status: "offline", error: String((error && error.message) || error) });
        this.say();
        await sleep(pause);
        pause = Math.min(pause * 2, 30000);
      }
    }
  }

  /** An answer of the room: its changes into the model (the first time, the writes this window
   *  left waiting, and the document's markups the server never had, to go to it), then who is in
   *  it, who writes the file, who wrote it, and its newest version. */
  take(answer, first) {
    const { state } = this;
    const ops = state.received(answer);
    if (first) {
      ops.push(...state.pending());
      state.seed(this.ctx.model.markups);
      if (this.docRev === null) this.docRev = answer.docRev;
      this.told.saved = JSON.stringify(answer.saved);
      this.synced = true;
    }
    this.apply(ops);
    this.stamp = answer.stamp;
    this.persist();
    const people = answer.presence || [];
    this.tell("presence", { type: "presence", clients: people });
    this.people(people);
    this.writer = answer.writer || null;
    this.sayWriter();
    if (answer.saved && JSON.stringify(answer.saved) !== this.told.saved) {
      this.told.saved = JSON.stringify(answer.saved);
      this.ctx.post({ type: "syncWritten", label: answer.saved.name, you: answer.saved.client === this.client });
    }
    this.newVersion(answer.docRev);
  }

  sayWriter() {
    const w = this.writer;
    const you = !!w && w.client === this.client;
    this.tell("writer", w ? { type: "syncWriter", you, name: w.name, client: w.client, behind: you && this.behind } : { type: "syncWriter", you: false });
  }

  /** A version newer than the shown one: offered to the program, once; an issue of this
   *  computer's that someone has since followed can't be taken back. */
  newVersion(docRev) {
    if (this.issue && docRev > this.issue.docRev) {
      this.ctx.post({ type: "syncIssue", label: this.issue.label, sheets: 0, undo: false });
      this.issue = null;
    }
    // The offered issue was taken back: the next, under the same number, is offered again.
    if (docRev < this.offered) this.offered = null;
    if (this.uploading) {
      this.uploading.then(() => this.newVersion(docRev));
      return;
    }
    if (!(docRev > this.docRev) || docRev === this.offered) return;
    this.offered = docRev;
    this.ask("GET", `/api/v1/version?project=${enc(this.project)}&path=${enc(this.path)}`, {}, "version").then(
      (v) => { if (!this.stopped) this.ctx.post({ type: "syncVersion", docRev: v.docRev, by: v.by, at: v.at }); },
      () => { this.offered = null; });
  }

  /** Sends the writes waiting, one batch at a time; answers when the last has been answered. */
  send() {
    if (this.sending) return this.sending.then(() => this.send());
    if (this.stopped || this.status !== "live") return Promise.resolve();
    const batch = this.state.take();
    if (!batch.length) return Promise.resolve();
    let more = false;
    this.sending = this.ask("POST", this.room("changes"), { json: { client: this.client, ops: batch } }, "changes").then(
      (answer) => {
        this.apply(this.state.answered(answer.results));
        for (const notice of answer.notices || []) this.ctx.post({ type: "syncNotice", notice });
        more = this.state.queue.length > 0;
      },
      (error) => {
        this.state.failed();
        if (this.stopped) return;
        Object.assign(this, { status: "offline", error: String((error && error.message) || error) });
      }).then(() => {
        this.sending = null;
        this.persist();
        this.say();
        if (more) return this.send();
        return undefined;
      });
    return this.sending;
  }

  /** Tells the room where this person is and what they have selected (soon after it moves). */
  present(now = false) {
    clearTimeout(this.presenting);
    const go = () => this.ask("POST", this.room("presence"), {
      json: { client: this.client, page: this.ctx.state.pageIndex, selection: this.ctx.model.selection, idle: this.idle },
    }, "presence").catch(() => {});
    if (now) go();
    else this.presenting = setTimeout(go, 250);
  }

  touched() {
    this.active = Date.now();
    if (this.idle) this.idle = false;
    if (this.status === "live") this.present();
  }

  /** Each second: going idle. */
  tick() {
    const idle = Date.now() - this.active > IDLE;
    if (idle !== this.idle) {
      this.idle = idle;
      if (this.status === "live") this.present(true);
    }
  }

  /** This window wrote the file: the room hears it, and the program whose latest it holds. */
  savedHere() {
    this.behind = false;
    this.savedIds = new Set(this.ctx.model.markups.map((m) => m.id));
    this.ask("POST", this.room("saved"), { json: { client: this.client, head: this.state.head } }, "saved").catch(() => {});
    this.ctx.post({ type: "syncSaved", ...(this.state.latest ? { writer: this.state.latest } : {}) });
    this.state.latest = null;
    this.sayWriter();
  }

  /** Sends what waits, if the server can be reached. */
  async flush() {
    if (this.status === "live") await this.send();
  }

  stop() {
    this.stopped = true;
    this.abort.abort();
    clearInterval(this.ticker);
    clearTimeout(this.presenting);
  }

  /** Out of the room, for the others at once. */
  leave() {
    return ask(fetch, this.server, this.token, "DELETE", this.room("presence") + "&client=" + enc(this.client), {}, "presence").catch(() => {});
  }
}

export function api(ctx) {
  const { model } = ctx;
  const layer = new PresenceLayer(ctx);
  let session = null;
  let applying = false;
  let pulledUrl = null;

  /** The server's changes into the model, as one step that isn't sent back; markups already so
   *  are left alone. */
  const apply = (ops) => {
    const needed = ops.filter((op) => (op.op === "put" ? !same(model.get(op.markup.id), op.markup) : model.get(op.id)));
    if (!needed.length) return;
    applying = true;
    try {
      model.applyOps(needed, { history: false });
    } finally {
      applying = false;
    }
    if (session) {
      session.behind = true;
      session.sayWriter();
    }
  };

  const sessionFor = (server, project, path) => (session && session.server === String(server).replace(/\/+$/, "")
    && session.project === project && String(session.path).toLowerCase() === String(path).toLowerCase() ? session : null);

  ctx.events.on("saved", () => { if (session) session.savedHere(); });

  // A change made here goes to the server; one that came from it doesn't go back.
  model.on((event) => {
    const s = session;
    if (event.reason === "pages" && s && s.pulled !== null) {
      s.docRev = s.pulled;
      s.pulled = null;
      s.persist();
      s.say();
    }
    layer.draw();
    if (!s || applying) return;
    s.touched();
    if (event.reason === "selection") return;
    for (const id of event.ids || []) {
      const m = model.get(id);
      if (m) s.state.local("put", id, m);
      else s.state.local("delete", id);
    }
    s.persist();
    s.say();
    s.send();
  });

  ctx.events.on("shown", () => {
    layer.draw();
    if (session) session.touched();
  });

  const leave = (s) => {
    s.stop();
    layer.show([]);
    if (session === s) session = null;
    return s.leave();
  };

  /** The connection's server and project, and a question to that server with its token (null
   *  when the document isn't synced): the project's tools are kept there. */
  ctx.syncSession = () => {
    const s = session;
    return s && { server: s.server, project: s.project, ask: (method, path, options, what) => s.ask(method, path, options, what) };
  };

  return {
    sync: {
      /** Redeems an invite code: { token, project: { id, name } }, no token when `existing` is already a member's. */
      redeem: (server, code, name, email, existing) => ask(fetch, server, null, "POST", "/api/v1/invites/redeem",
        { json: { code, name, email, existing: existing || "" } }, "redeem"),

      /** The project's documents: [{ path, docRev, by, at }]. */
      documents: (server, token, project) => ask(fetch, server, token, "GET", `/api/v1/projects/${enc(project)}/documents`, {}, "documents"),

      /** Uploads the open document's sheets to the project at `path` (without what Save wrote
       *  for the markups: they go by sync): a new version there. For the document this window
       *  syncs, that is a new issue, which this computer can take back. */
      async upload(server, token, project, path) {
        if (!ctx.state.doc) throw new Error("No document is open.");
        const s = sessionFor(server, project, path);
        const bytes = await (await ctx.editable()).save();
        const sent = ask(fetch, server, token, "POST", `/api/v1/projects/${enc(project)}/documents?path=${enc(path)}`
          + (s ? "&client=" + enc(s.client) : ""), { body: bytes }, "upload");
        // The room hears of the new version first: this window's own isn't offered to it.
        if (s) s.uploading = sent.then(() => { s.uploading = null; }, () => { s.uploading = null; });
        const version = await sent;
        if (s && session === s) {
          s.docRev = s.offered = version.docRev;
          s.issue = { docRev: version.docRev, label: String(path).split("/").pop(), sheets: ctx.state.pageCount };
          ctx.post({ type: "syncIssue", label: s.issue.label, sheets: s.issue.sheets, undo: true });
          s.persist();
          s.say();
        }
        return version;
      },

      /** Downloads the project's newest version and matches its sheets to this document's
       *  (matchSheets: a JSON string { matches, source }); the document shows that version once
       *  its sheets are put in. */
      async pullVersion(server, token, project, path) {
        const version = await ask(fetch, server, token, "GET", `/api/v1/version?project=${enc(project)}&path=${enc(path)}`, {}, "version");
        const bytes = await ask(fetch, server, token, "GET", `/api/v1/projects/${enc(project)}/documents/file?path=${enc(path)}&docRev=${version.docRev}`,
          { binary: true }, "download");
        if (typeof window.allelin.matchSheets !== "function") throw new Error("This page can't match sheets, so the project's sheets can't be put in.");
        if (pulledUrl) URL.revokeObjectURL(pulledUrl);
        pulledUrl = URL.createObjectURL(new Blob([bytes], { type: "application/pdf" }));
        const matched = await window.allelin.matchSheets(pulledUrl);
        const s = sessionFor(server, project, path);
        if (s) s.pulled = version.docRev;
        return matched;
      },

      /** Connects the open document to its project ({ server, token, project, path, client, head,
       *  queue, docRev? }, SyncScripts.ConnectOptions): everything from here on syncs. */
      connect(options) {
        if (session) leave(session);
        const s = session = new Session(ctx, options, { apply, people: (list) => layer.show(list) });
        ctx.events.emit("sync", { state: "connect", tools: options && options.projectTools });
        s.run();
      },

      /** Leaves the document's room: nothing syncs any more. */
      disconnect() {
        const s = session;
        if (!s) return;
        leave(s);
        ctx.events.emit("sync", { state: "left" });
        ctx.post({ type: "syncStatus", state: "idle", head: s.state.head, pending: s.state.queue.length, error: "" });
      },

      /** The window closes: what waits is sent if it can be, then the room is left. */
      async closing() {
        const s = session;
        if (!s) return { pending: 0 };
        await s.flush();
        await leave(s);
        return { pending: s.state.queue.length };
      },

      /** The file changed on disk (another writer): read it again, then the room's markups and
       *  this window's waiting writes on top; the file's markups the room never had go to it. */
      async fileChanged() {
        const st = ctx.state;
        if (!st.doc || !st.url) return { changed: false };
        const disk = new Uint8Array(await (await fetch(st.url)).arrayBuffer());
        const loaded = await st.doc.getData();
        if (disk.length === loaded.length && disk.every((b, i) => b === loaded[i])) return { changed: false };
        const s = session;
        applying = true;
        try {
          await window.allelin.open(st.url);
        } finally {
          applying = false;
        }
        if (!s || session !== s) return { changed: true };
        const inFile = new Set(model.markups.map((m) => m.id));
        const saveMissing = [...s.savedIds].some((id) => !inFile.has(id) && (s.state.known.get(id) || {}).markup);
        const imported = s.state.seed(model.markups);
        apply([...[...s.state.known.keys()].filter((id) => !s.state.waiting(id)).map((id) => s.state.opFor(id)), ...s.state.pending()]);
        if (saveMissing) s.issue = null;
        ctx.post({ type: "syncFileRebased", imported, saveMissing });
        s.persist();
        s.say();
        s.send();
        return { changed: true, imported, saveMissing };
      },

      /** Takes back this computer's newest issue of the document: { undone }. */
      async undoIssue() {
        const s = session;
        if (!s || !s.issue) return { undone: false };
        const answer = await s.ask("DELETE", `/api/v1/version?project=${enc(s.project)}&path=${enc(s.path)}&client=${enc(s.client)}`, {}, "undo");
        s.issue = null;
        if (answer.undone) {
          s.docRev = s.offered = answer.docRev;
          ctx.post({ type: "syncIssueUndone" });
          s.persist();
          s.say();
        } else if (answer.notice) ctx.post({ type: "syncNotice", notice: answer.notice });
        return { undone: !!answer.undone };
      },
    },

    share: shareApi(ctx, () => session),

    /** Shows or hides the collaborators' frames on the sheet. */
    setPresenceVisible: (on) => layer.setVisible(on),
  };
}
