namespace Allelin;

/// <summary>
/// An eased, time-based fade between two values.
/// </summary>
internal sealed class Fader
{
    private double _from, _to, _start;
    private readonly int _ms;

    /// <summary>
    /// Durations under 1 ms become 1, so Value never divides by zero.
    /// </summary>
    public Fader(int durationMs = 90) => _ms = Math.Max(1, durationMs);

    public double Target => _to;

    /// Aim at a new value, beginning wherever the fade now stands, so a
    /// reversal continues smoothly.
    public void Set(double target, double now, bool instant = false)
    {
        // Re-aiming at the current target keeps the running fade; instant sets from equal to to,
        // so nothing runs.
        if (target == _to && !instant) return;
        _from = instant ? target : Value(now);
        _to = target;
        _start = now;
    }

    public double Value(double now)
    {
        double elapsed = now - _start;
        double t = Math.Clamp(elapsed / _ms, 0, 1);
        return _from + (_to - _from) * Theme.Ease(t);
    }

    public bool Running(double now) => _from != _to && now - _start < _ms;
}
