using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One bookmark as the sidebar shows and follows it: the page's item (handed back to
/// goToOutline), its title and depth, and where it leads — a sheet (by page index) or a link.</summary>
internal sealed record BookmarkRow(JsonObject Item, string Title, int Depth, int? Page, string Url)
{
    /// <summary>It goes to a sheet of this document.</summary>
    public bool OpensSheet => Page is not null;

    /// <summary>It opens a web address (asked first).</summary>
    public bool OpensLink => !OpensSheet && Url.Length > 0;

    /// <summary>It leads nowhere, so it is shown faint.</summary>
    public bool Dimmed => !OpensSheet && !OpensLink;

    /// <summary>The row of a page item: its sheet from "page" (an index from 0), else its "url".</summary>
    public static BookmarkRow From(JsonObject item, int depth) => new(item,
        PageTools.Str(item["title"]), depth,
        PageTools.Int(item["page"], -1) is >= 0 and var page ? page : null,
        PageTools.Str(item["url"]).Trim());
}
