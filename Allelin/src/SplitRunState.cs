using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>A run into the split's second pane: the load it belongs to and the view it started on,
/// so it stops once either changes.</summary>
internal struct SplitRunState
{
    public int token;
    public WebView2 pane2;
}
