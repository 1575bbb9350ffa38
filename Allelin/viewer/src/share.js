// Share links (window.allelin.share, ShareLinkPage and ShareLinkSheet): links to the synced
// document, or to one of its sheets, made, listed and turned off on the project's sync server,
// each shown as the Share Link sheet's row reads it (ShareLinkItem: title, summary, receipt).

/** A link as the server keeps it, as one row of the links table. */
export function linkRow(link) {
  const day = (iso) => String(iso).slice(0, 10);
  const sheet = link.sheet || {};
  const receipt = link.state === "revoked" ? "Turned off " + day(link.revoked)
    : link.state === "expired" ? "Expired " + day(link.expires)
      : `Made by ${link.by}, ${day(link.created)}` + (link.opened ? ` · opened ${link.opened} ${link.opened === 1 ? "time" : "times"}` : "");
  return {
    id: link.id, url: link.url, state: link.state,
    title: link.scope === "sheet" ? "Sheet " + (sheet.label || (Number(sheet.index) || 0) + 1) : "Whole document",
    summary: [link.comments ? "Comments allowed" : "View only", link.requireEmail ? "Asks for an email" : "",
      link.expires ? "Expires " + day(link.expires) : "Never expires"].filter(Boolean).join(" · "),
    receipt,
  };
}

/** share.status/create/list/revoke over the connection `session()` answers (null when the
 *  document isn't synced), asking its server. */
export function shareApi(ctx, session) {
  const connected = () => {
    const s = session();
    if (!s) throw new Error("This document isn't synced with a project.");
    return s;
  };
  const links = (s) => "/api/v1/projects/" + encodeURIComponent(s.project) + "/links";
  const sheet = () => ({ index: ctx.state.pageIndex, label: (ctx.model.pages[ctx.state.pageIndex] || {}).label || "" });
  return {
    /** Whether the open document can be shared (it is synced), and the sheet it shows. */
    status: () => (session() ? { available: true, reason: "", sheet: sheet() } : { available: false, reason: "" }),
    /** Makes a link with the sheet's options ({ scope, comments, requireEmail, expires in days}); answers its url. */
    async create(opts) {
      const s = connected(), o = opts || {};
      const link = await s.ask("POST", links(s), {
        json: { path: s.path, scope: o.scope, sheet: o.scope === "sheet" ? sheet() : undefined, comments: !!o.comments, requireEmail: !!o.requireEmail, expires: Number(o.expires) || 0 },
      }, "share");
      return linkRow(link);
    },
    /** The document's links, oldest first. */
    async list() {
      const s = connected();
      const all = await s.ask("GET", links(s) + "?path=" + encodeURIComponent(s.path), {}, "links");
      return { links: all.map(linkRow) };
    },
    /** Turns a link off: its address stops working. */
    async revoke(id) {
      const s = connected();
      return linkRow(await s.ask("DELETE", links(s) + "/" + encodeURIComponent(id), {}, "revoke"));
    },
  };
}
