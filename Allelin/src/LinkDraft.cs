using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A link while the Add/Edit Link dialog works on it: where it sits (sheet, rectangle, the markup it
/// was drawn over), where it goes, and how it is drawn. It survives the trips to the page to pick a
/// region or a view, and gives the spec for links.add / links.update once it is complete.
/// </summary>
internal sealed class LinkDraft
{
    /// <summary>The link being edited; null for a new one.</summary>
    public string? Id { get; init; }
    public int Page { get; init; }
    public IReadOnlyList<double> Rect { get; init; } = [];
    public string? Markup { get; init; }

    public Links.Kind Kind { get; set; } = Links.Kind.Page;
    /// <summary>The sheet a page or view link goes to.</summary>
    public int Sheet { get; set; }
    public string Fit { get; set; } = "page";
    public IReadOnlyList<double>? Region { get; set; }
    public JsonObject? View { get; set; }
    public string Url { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>The page of the linked file, counted from 1.</summary>
    public int FilePage { get; set; } = 1;
    public string Border { get; set; } = Links.DefaultBorder;
    public string Colour { get; set; } = Links.DefaultColour;

    public string Title => Id is not null ? LinkText.EditTitle : Markup is not null ? LinkText.MarkupTitle : LinkText.NewTitle;
    public string ConfirmButton => Id is not null ? LinkText.SaveButton : LinkText.AddButton;

    /// <summary>A view link whose view is still to be picked.</summary>
    public bool NeedsView => Kind == Links.Kind.View && View is null;

    /// <summary>Why the draft can't be saved yet; null when it can.</summary>
    public string? Problem => Kind switch
    {
        Links.Kind.Url when Url.Trim().Length == 0 => LinkText.NeedAddress,
        Links.Kind.File when File.Trim().Length == 0 => LinkText.NeedFile,
        Links.Kind.Page when Fit == "region" && Region is not { Count: >= 4 } => "Choose the region of the sheet the link should show.",
        Links.Kind.View when View is null => LinkText.ViewHint,
        _ => null,
    };

    /// <summary>A link drawn on the sheet (by hand or over a markup): it goes to the sheet on screen until told otherwise.</summary>
    public static LinkDraft FromDrawn(LinkDrawnMessage drawn, int pageIndex, int pageCount, string border, string? colour) => new()
    {
        Page = drawn.Page,
        Rect = drawn.Rect,
        Markup = drawn.MarkupId,
        Sheet = Math.Clamp(pageIndex, 0, Math.Max(0, pageCount - 1)),
        Border = Links.BorderKey(border),
        Colour = colour ?? Links.DefaultColour,
    };

    /// <summary>An existing link, as the page reported it.</summary>
    public static LinkDraft FromLink(JsonObject link, string? colour)
    {
        var target = link["target"] as JsonObject ?? new JsonObject();
        var draft = new LinkDraft
        {
            Id = Links.Text(link, "id"),
            Page = Links.Int(link, "page"),
            Rect = Numbers(link["rect"]) ?? [],
            Markup = Links.Text(link, "markup") is { Length: > 0 } markup ? markup : null,
            Kind = Links.Text(target, "kind") switch
            {
                "url" => Links.Kind.Url,
                "file" => Links.Kind.File,
                "view" => Links.Kind.View,
                _ => Links.Kind.Page,
            },
            Sheet = Math.Max(0, Links.Int(target, "page")),
            Fit = Links.Fits.Any(f => f.Fit == Links.Text(target, "fit")) ? Links.Text(target, "fit") : "page",
            Region = Numbers(target["region"]),
            View = target["view"]?.DeepClone() as JsonObject,
            Url = Links.Text(target, "href"),
            File = Links.Text(target, "file"),
            FilePage = Math.Max(1, Links.Int(target, "filePage")),
            Border = Links.BorderOf(link),
        };
        draft.Colour = link["colour"] is not null ? Links.ColourOf(link) : colour ?? Links.DefaultColour;
        return draft;
    }

    /// <summary>What a pick brought back: a region makes it a region link to that sheet, a view a view link.</summary>
    public void Apply(LinkTargetMessage target)
    {
        if (!target.Picked) return;
        Sheet = target.Page;
        if (target.What == "region")
        {
            Kind = Links.Kind.Page;
            Fit = "region";
            Region = target.Rect.Take(4).ToList();
        }
        else
        {
            Kind = Links.Kind.View;
            View = (JsonObject)target.View!.DeepClone();
        }
    }

    /// <summary>The link for links.add / links.update; null while <see cref="Problem"/> says why not.</summary>
    public JsonObject? Spec()
    {
        if (Problem is not null) return null;
        var target = new JsonObject();
        switch (Kind)
        {
            case Links.Kind.Url:
                string url = Url.Trim();
                // An address typed without its scheme is a web address.
                target["kind"] = "url";
                target["href"] = url.Contains("://", StringComparison.Ordinal) || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                    ? url : "https://" + url;
                break;
            case Links.Kind.File:
                target["kind"] = "file";
                target["file"] = File.Trim();
                target["filePage"] = Math.Max(1, FilePage);
                break;
            case Links.Kind.View:
                target["kind"] = "view";
                target["page"] = Sheet;
                target["view"] = View!.DeepClone();
                break;
            default:
                target["kind"] = "page";
                target["page"] = Sheet;
                target["fit"] = Fit;
                if (Fit == "region") target["region"] = new JsonArray(Region!.Take(4).Select(n => (JsonNode)n).ToArray());
                break;
        }
        var spec = new JsonObject
        {
            ["page"] = Page,
            ["rect"] = new JsonArray(Rect.Select(n => (JsonNode)n).ToArray()),
            ["border"] = Links.BorderKey(Border),
            ["colour"] = Colour,
            ["target"] = target,
        };
        if (Markup is not null) spec["markup"] = Markup;
        return spec;
    }

    private static IReadOnlyList<double>? Numbers(JsonNode? node) =>
        node is JsonArray a ? a.Select(n => n is JsonValue v && v.TryGetValue(out double d) ? d : 0).ToList() : null;
}
