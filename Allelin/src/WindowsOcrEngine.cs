namespace Allelin;

/// <summary>
/// The Windows program's text recognition, which is Windows' own OCR (Windows.Media.Ocr). That
/// engine is part of Windows and can't be had where the program runs under Mono, so Create hands
/// back the engine that names why and reads nothing; the callers then show that reason.
/// </summary>
internal static class WindowsOcrEngine
{
    public static IOcrEngine Create() => new UnavailableOcrEngine(
        "Text recognition uses the OCR built into Windows 10 and later, which isn't available on this system.");
}
