// Project Tools (window.allelin.projectTools, ToolChestManagerDialog, ProjectTools.cs): Tool
// Chest entries shared with everyone in the synced document's project, kept on its sync server.
// The page tells the program the project's tools ({ type: "projectTools", server, project, tools })
// when the document connects (the ones the program kept from the last connection), when the
// server answers (its own), after each share or remove, and with none when the document leaves
// the project.

const enc = encodeURIComponent;

export function api(ctx) {
  let told = null;

  const tell = (server, project, tools) => {
    told = { server, project };
    ctx.post({ type: "projectTools", server, project, tools: Array.isArray(tools) ? tools : [] });
  };

  /** The synced project and its tools' address on the server; throws when there is none. */
  const connected = () => {
    const s = ctx.syncSession && ctx.syncSession();
    if (!s) throw new Error("This document isn't synced with a project.");
    return { s, path: `/api/v1/projects/${enc(s.project)}/tools` };
  };

  /** Asks the server and tells the program the tools it answers. */
  const change = async (method, query, json, what) => {
    const { s, path } = connected();
    const tools = await s.ask(method, path + query, json ? { json } : {}, what);
    tell(s.server, s.project, tools);
  };

  ctx.events.on("sync", async ({ state, tools }) => {
    const s = ctx.syncSession && ctx.syncSession();
    if (state === "left") {
      if (told) tell("", "", []);
      told = null;
    } else if (state === "connect" && s) {
      // Without the tools kept, those told of this project before stay; another project's go.
      if (tools && Array.isArray(tools.tools)) tell(s.server, s.project, tools.tools);
      else if (told && (told.server !== s.server || told.project !== s.project)) tell(s.server, s.project, []);
    } else if (state === "live" && s) {
      try {
        await change("GET", "", null, "tools");
      } catch { /* offline again: the tools told stay */ }
    }
  });

  return {
    projectTools: {
      /** Shares Tool Chest entries ([entry]) with the project: one of the same name and set is replaced. */
      share: (entries) => change("POST", "", { tools: Array.isArray(entries) ? entries : [] }, "share"),
      /** Removes a shared tool ({ name, set }), or all of them ({ all, count }: the count the menu showed). */
      remove: (arg) => {
        const a = arg || {};
        return change("DELETE", a.all ? `?all=true&count=${Number(a.count) || 0}` : `?name=${enc(a.name || "")}&set=${enc(a.set || "")}`, null, "remove");
      },
    },
  };
}
