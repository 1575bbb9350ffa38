using System.Globalization;

namespace Allelin;

/// <summary>The progress sheet's state: its status line and the bar's fraction, once the
/// page gives a count; stopping once Cancel is asked.</summary>
internal sealed class DocToolsProgressModel(string verb)
{
    private DocToolsProgressMessage? _last;

    public bool Stopping { get; private set; }

    /// <summary>The bar fills once the page says how far it is of how many.</summary>
    public bool Determinate => _last is { Done: not null, Total: > 0 };

    public double Fraction => _last is { Done: { } done, Total: { } total and > 0 } ? Math.Clamp((double)done / total, 0, 1) : 0;

    public string Label =>
        Stopping ? "Stopping…"
        : _last is null ? verb + "…"
        : _last.Text.Length > 0 ? _last.Text
        : _last.Item.Length > 0 && _last is { Done: { } d, Total: { } t and > 0 }
            ? string.Create(CultureInfo.InvariantCulture, $"{verb} {_last.Item} ({Math.Min(d + 1, t)} of {t})")
        : _last.Item.Length > 0 ? verb + " " + _last.Item + "…"
        : verb + "…";

    public void Apply(DocToolsProgressMessage p)
    {
        if (!Stopping) _last = p;
    }

    public void Stop() => Stopping = true;
}
