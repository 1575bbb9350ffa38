namespace Allelin;

/// <summary>
/// One 0..1 animation over a number of milliseconds for the Windows forms, with the design's
/// in-out ease (the Linux program's Chrome.Animate, on a Windows Forms timer). Each tick steps to
/// the eased progress of the time gone; <c>done</c> runs once at the end. Dispose stops it where
/// it is; Finish jumps to the end.
/// </summary>
internal sealed class Tween : IDisposable
{
    private readonly int _ms;
    private readonly Action<double> _step;
    private readonly Action _done;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private bool _over;

    public Tween(int ms, Action<double> step, Action done)
    {
        _ms = ms;
        _step = step;
        _done = done;
        // Progress comes from the time gone, not from a tick count, so a late tick jumps ahead
        // instead of stretching the run.
        _timer.Tick += (_, _) =>
        {
            var t = Math.Min(1.0, _clock.Elapsed.TotalMilliseconds / Math.Max(1, _ms));
            if (t >= 1.0) Finish();
            else _step(Theme.Ease(t));
        };
    }

    /// <summary>Starts the run; the first step comes one tick later, so the caller sets the
    /// starting state itself.</summary>
    public void Start()
    {
        if (_over) return;
        _clock.Restart();
        _timer.Start();
    }

    /// <summary>Steps to the end and runs <c>done</c>, once.</summary>
    public void Finish()
    {
        if (_over) return;
        _over = true;
        _timer.Stop();
        _timer.Dispose();
        _step(Theme.Ease(1.0));
        _done();
    }

    /// <summary>Stops where it is; neither the step nor <c>done</c> runs again.</summary>
    public void Dispose()
    {
        _over = true;
        _timer.Stop();
        _timer.Dispose();
    }
}
