namespace Allelin;

/// <summary>The engine standing in when none is installed: it names why, and reads nothing.</summary>
internal sealed class UnavailableOcrEngine(string unavailable) : IOcrEngine
{
    public string Name => "None";

    public string Unavailable => unavailable;

    public Task<IReadOnlyList<OcrPixelWord>> RecognizeAsync(byte[] png, CancellationToken cancel) =>
        throw new InvalidOperationException(unavailable);
}
