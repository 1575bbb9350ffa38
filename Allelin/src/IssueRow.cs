/*
 * Holds one journal item's fields and derives from them the cell texts and red-badge flags the
 * window shows, with counts and dates formatted through IssueReview and SetText. ShowArgs packs
 * the item's page, file and file key for the page to navigate to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One journal item, to the window. Badges are drawn red or not at all.</summary>
internal sealed record IssueRow(
    string Key,
    string File,
    string FileKey,
    int Page,
    string Sheet,
    string SheetName,
    string Title,
    int Open,
    int Rfis,
    bool Unclouded,
    bool Signed,
    bool Unsigned,
    int Errors,
    int Checks,
    bool Ready,
    string SignedBy,
    string SignedAt)
{
    public bool SignedOff => SignedBy.Length > 0 || SignedAt.Length > 0;

    /// <summary>
    /// With set false or File empty this gives the sheet name plus any title; otherwise file and
    /// sheet, e.g. "A.pdf · A-101".
    /// </summary>
    public string SheetText(bool set) =>
        !set || File.Length <= 0
            ? (Title.Length > 0 ? SheetName + " " + Title : SheetName)
            : File + " · " + SheetName;

    public string UnresolvedText => IssueReview.Count(Open);

    public string RfisText => IssueReview.Count(Rfis);

    public string ChangedText => Unclouded ? "No cloud" : "–";

    /// <summary>
    /// Signed wins over Unsigned, and neither gives a dash.
    /// </summary>
    public string SealText => Signed ? "Yes" : Unsigned ? "Missing" : "–";

    public string FindingsText
    {
        get
        {
            // Zero errors or checks are left out, so both at zero gives a dash.
            var parts = new List<string>();
            if (Errors > 0) { parts.Add(SetText.Plural(Errors, "error")); }
            if (Checks > 0) { parts.Add(Checks + " to check"); }
            return parts.Count == 0 ? "–" : string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Either field alone counts as signed off; both are joined with a dot.
    /// </summary>
    public string SignedOffText =>
        !SignedOff ? ""
        : SignedBy.Length > 0 && SignedAt.Length > 0 ? SignedBy + " · " + IssueReview.DateOf(SignedAt)
        : SignedBy.Length > 0 ? SignedBy
        : IssueReview.DateOf(SignedAt);

    public bool ChangedRed => Unclouded;

    /// <summary>
    /// A seal marked both missing and signed is not drawn red.
    /// </summary>
    public bool SealRed => Unsigned && !Signed;

    public bool FindingsRed => Errors > 0;

    /// <summary>The page comes and shows this item, the way a row already shown does.</summary>
    public JsonObject ShowArgs() => new()
    {
        ["f"] = new JsonObject
        {
            ["page"] = Page,
            ["file"] = File,
            ["fileKey"] = FileKey,
        },
    };
}
