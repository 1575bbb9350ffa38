/*
 * Wraps one GLib main-loop timeout; _source holds the pending source id, with 0 meaning none, and
 * Start always replaces it.
 */
namespace Allelin;

/// <summary>
/// One oneshot or repeating GLib timeout that Allelin can start and stop.
/// It keeps GLib API use inside Allelin.
/// </summary>
internal sealed class UiTimer
{
    private uint _interval;
    private uint _source;
    private readonly Action _tick;
    private readonly bool _repeat;

    public UiTimer(TimeSpan interval, Action tick, bool repeat = false)
    {
        // Sub-millisecond or zero durations become 1 ms; the cast truncates, so 2.7 ms becomes 2.
        _interval = (uint)Math.Max(1, interval.TotalMilliseconds);
        _tick = tick;
        _repeat = repeat;
    }

    /// <summary>
    /// Applies from the next Start; a pending timeout keeps its old interval.
    /// </summary>
    public void SetInterval(TimeSpan interval)
        => _interval = (uint)Math.Max(1, interval.TotalMilliseconds);

    public void Start()
    {
        Stop();
        _source = GLib.Functions.TimeoutAdd(0, _interval, () =>
        {
            // A oneshot clears its id first, so Stop inside the tick removes nothing.
            if (!_repeat) _source = 0;
            _tick();
            // After Stop inside the tick, _source is 0, so returning false ends repetition.
            return _repeat && _source != 0;
        });
    }

    public void Stop()
    {
        if (_source == 0) return;
        GLib.Functions.SourceRemove(_source);
        _source = 0;
    }
}

internal sealed record LinuxUpdateInfo(Version Version, string VersionText, string Notes,
    Uri DebAmd64, Uri DebArm64, Uri ArchX86_64, string AurPackage);
