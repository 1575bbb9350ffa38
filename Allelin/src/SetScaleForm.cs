namespace Allelin;

/// <summary>Set Scale: a preset for the sheet (<see cref="Measure.Presets"/>), the sheets it goes
/// to, or Calibrate Instead…. The chosen preset keeps the current scale's precision.</summary>
internal sealed class SetScaleForm : AskSheet
{
    private readonly ComboBox _preset;
    private readonly ComboBox? _scope;
    private readonly IReadOnlyList<ScaleScope> _shown = Array.Empty<ScaleScope>();

    private SetScaleForm(string title, string? detail, Scale current, Scale fallback, IReadOnlyList<ScaleScopeChoice>? scopes, bool calibrate)
        : base(title, detail, "Set Scale")
    {
        var names = Measure.PresetNames;
        int at = names.ToList().IndexOf(current.Name);
        _preset = Row("Scale:", Choice(names, at >= 0 ? at : Math.Max(0, names.ToList().IndexOf(fallback.Name))));
        if (scopes != null) _scope = ScopeRow(scopes, out _shown);
        if (calibrate) Extra("Calibrate Instead…", DialogResult.Retry);
    }

    private static Scale? Chosen(SetScaleForm form, Scale current) =>
        Measure.FindPreset(form._preset.SelectedItem as string)?.ToScale(current.Precision);

    /// <summary>The scale and the sheets it goes to; null when cancelled.</summary>
    public static (Scale, ScaleScope)? Ask(IWin32Window owner, Scale current, Scale fallback, IReadOnlyList<ScaleScopeChoice> scopes)
    {
        using var form = new SetScaleForm("Set Scale", null, current, fallback, scopes, false);
        return form.AskOver(owner) && Chosen(form, current) is { } scale ? (scale, Scope(form._scope, form._shown)) : null;
    }

    /// <summary>Asked before the first measurement on a sheet without a scale; <paramref name="calibrate"/>
    /// is true when the user would rather calibrate.</summary>
    public static (Scale, ScaleScope)? AskForMeasuring(IWin32Window owner, Scale current, Scale fallback, IReadOnlyList<ScaleScopeChoice> scopes, out bool calibrate)
    {
        using var form = new SetScaleForm("Set the Scale First", "This sheet has no scale yet. Measurements read in it.", current, fallback, scopes, true);
        bool ok = form.AskOver(owner);
        calibrate = form.DialogResult == DialogResult.Retry;
        return ok && Chosen(form, current) is { } scale ? (scale, Scope(form._scope, form._shown)) : null;
    }

    /// <summary>The scale of a drawn region (a detail at another scale); null when cancelled.</summary>
    public static Scale? AskRegion(IWin32Window owner, Scale current, Scale fallback, out bool calibrate)
    {
        using var form = new SetScaleForm("Scale of This Region", "Measurements inside the region read at this scale.", current, fallback, null, true);
        bool ok = form.AskOver(owner);
        calibrate = form.DialogResult == DialogResult.Retry;
        return ok ? Chosen(form, current) : null;
    }
}
