  using System.Collections.Generic;
  using System.Linq;
  using Cairo;
  using GLib;
  using Gtk;
  using Pango;
  using PangoCairo;
  using Context = Cairo.Context;
  using Monitor = Gdk.Monitor;

  namespace Allelin;

  // Raw viewport push from JavaScript, validated once before it reaches app state.
  internal sealed record ViewportRequest(
    int PageIndex,
    IReadOnlyList<double> Rect
    )
    {
      /// <summary>
      /// Needs exactly four rect numbers and a page index of zero or more.
      /// </summary>
      public bool Valid =>
        Rect.Count == 4 && PageIndex >= 0;
    }
