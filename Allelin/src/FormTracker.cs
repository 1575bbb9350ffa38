using System.Globalization;

namespace Allelin;

/// <summary>
/// What the page has said about the open document's form: how many fields it has and the
/// field that has the focus. A "parsed" message reads the form anew (the field editing mode
/// restarts); a "changed" one means a field's value was edited, which dirties the document.
/// </summary>
internal sealed class FormTracker
{
    /// <summary>The form's field count; 0 when the document has no form.</summary>
    public int Fields { get; private set; }

    public bool HasForm => Fields > 0;

    /// <summary>The field with the focus, or null.</summary>
    public FormFieldMessage? Focused { get; private set; }

    public bool FieldFocused => Focused != null;

    /// <summary>(whether the form was read anew, whether a field's value changed).</summary>
    public (bool ModeChanged, bool Dirty) Apply(FormMessage m)
    {
        if (m.Parsed)
        {
            Fields = System.Math.Max(0, m.Fields);
            Focused = null;
            return (true, false);
        }
        if (m.Fields > 0) Fields = m.Fields;
        return (false, m.Changed);
    }

    /// <summary>A field took or lost the focus (a message without a name is the focus leaving).</summary>
    public void Apply(FormFieldMessage m) => Focused = m.Focused ? m : null;

    /// <summary>The field's properties show in the inspector only while no markup is selected.</summary>
    public bool ShowsFieldProperties(int selectedMarkups) => selectedMarkups == 0 && Focused != null;

    /// <summary>The status bar's words: "Form: 12 fields"; empty without a form.</summary>
    public string StatusText => Fields switch
    {
        <= 0 => "",
        1 => "Form: 1 field",
        _ => "Form: " + Fields.ToString(CultureInfo.CurrentCulture) + " fields",
    };

    /// <summary>Forgets the form, for another document.</summary>
    public void Reset()
    {
        Fields = 0;
        Focused = null;
    }
}
