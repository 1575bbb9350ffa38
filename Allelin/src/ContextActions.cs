  using System.Collections.Generic;
  using System.IO;

  namespace Allelin;

  // Request describing a right-click: the point and every surface hit there.
  internal sealed record ContextRequest(
    double X,
    double Y,
    IReadOnlyList<string> Ids,
    string Text = "",
    CalloutContext Callout = null,
    CountContext Count = null,
    LabelContext Label = null
    );

  // Failure reported when saving: a status code and a readable reason.
  internal sealed record SaveFailure(int Status, string Message);

  // Destination for an Open-Link hop: where it leads and which page to show.
  internal sealed record LinkTarget(
    string Href,
    int? Page,
    string File = "",
    int FilePage = 0
    );

  // One layer as handed to the Layers panel and its menus.
  internal sealed record LayerInfo(
    string Id,
    string Name,
    bool Visible,
    string Kind,
    int Depth,
    int Count = 0,
    bool Locked = false,
    bool Current = false,
    bool Trace = false,
    string Folder = null,
    string HiddenBy = null,
    bool Shown = true
    )
    {
      // True for a PDF layer.
      public bool IsPdf => Kind == "pdf";
      // True while a folder above this layer has it hidden.
      public bool HiddenByFolder => HiddenBy is { Length: > 0 };
    }
