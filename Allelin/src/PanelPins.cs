namespace Allelin;

/// <summary>
/// This session's pins: a side whose pin was pressed keeps the other way of showing its panel
/// than the layout mode gives (docked while the window overlays, floating while it docks), until
/// the overlay choice changes or the pin is pressed again. Kept for the session only, shared by
/// every window.
/// </summary>
internal sealed class PanelPins
{
    public static PanelPins Session { get; } = new();

    private readonly Dictionary<PanelSide, bool> _pinned = new();

    /// <summary>Raised after a pin changes, so windows lay their panels out again.</summary>
    public event Action? Changed;

    /// <summary>Whether the side's panel floats over the drawing in this mode.</summary>
    public bool Floats(PanelSide side, LayoutMode mode) =>
        _pinned.TryGetValue(side, out var floats) ? floats : mode == LayoutMode.Overlay;

    /// <summary>The pin: a floating panel docks, a docked one floats.</summary>
    public void Toggle(PanelSide side, bool floatingNow)
    {
        _pinned[side] = !floatingNow;
        Changed?.Invoke();
    }

    /// <summary>Every side follows the layout mode again.</summary>
    public void Clear()
    {
        if (_pinned.Count == 0) return;
        _pinned.Clear();
        Changed?.Invoke();
    }
}
