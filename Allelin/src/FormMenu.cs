using System;

namespace Allelin;

/// <summary>The Forms menu: the page function behind each item, when each is offered, and which commands stand aside while a field is typed into.</summary>
internal static class FormMenu
{
    public static string Function(FormItem item) => item switch
    {
        FormItem.Highlight => "highlightFormFields",
        FormItem.Clear => "clearForm",
        FormItem.Flatten => "flattenForm",
        FormItem.Export => "exportFormData",
        FormItem.Import => "importFormData",
        _ => "",
    };

    /// <summary>Offered with a document whose page can do it; all but Highlight need a form with fields.</summary>
    public static bool Enabled(FormItem item, bool loaded, bool pro, bool available, int fields) =>
        loaded && available && (item == FormItem.Highlight || fields > 0);

    /// <summary>Why an item is off: the drawing view can't do it, or the form has no fields; none when it is on.</summary>
    public static string? Tooltip(FormItem item, bool pro, bool available = true, int fields = 1) =>
        !available ? "The drawing view can't do this yet"
        : item != FormItem.Highlight && fields == 0 ? "This document has no form fields" : null;

    /// <summary>While a field is typed into, undo, delete and selection belong to the field, not the markups.</summary>
    public static bool StandsAside(Command command, bool typing) =>
        typing && command is Command.Undo or Command.Redo or Command.Delete or Command.SelectAll or Command.Deselect or Command.Duplicate;

    /// <summary>Whether the page's editing box is a form field's (its id starts "form:").</summary>
    public static bool IsFieldEditing(string? id) => id?.StartsWith("form:", StringComparison.Ordinal) == true;
}
