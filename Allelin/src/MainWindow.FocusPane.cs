/*
 * Names the panes of the editor window that focus can move between, and runs a trace call through
 * PageAsync, turning its reply into a TraceSheetResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Cairo;
using Gio;
using Adw;
using Gdk;
using GLib;
using Graphene;
using Gsk;
using Gtk;
using Pango;
using Context = Cairo.Context;
using Rectangle = Cairo.Rectangle;
using Task = System.Threading.Tasks.Task;
using Value = GObject.Value;
using About = Allelin.AboutApp;

namespace Allelin;

/// <summary>The editor window (GTK)</summary>
internal sealed partial class MainWindow
{
    private enum FocusPane { Sidebar, Strip, Drawing, SecondDrawing, Properties, List }

    private async Task<TraceSheetResult> TraceResultAsync(string body, JsonObject args)
    {
        PageCallResult run = await PageAsync(body, args);
        // A failed call gives the empty result with the call's error as its Reason.
        if (!run.Ok) return TraceSheetResult.None with { Reason = run.Error };
        return TraceSheetResult.Parse(run.Value);
    }
}
