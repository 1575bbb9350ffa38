namespace Allelin;

/// <summary>When Seal Set… and Seal Presets… can run.</summary>
internal static class SealMenu
{
    public static bool Enabled(bool pro, bool ready, bool saved, int sheets, bool signing) =>
        pro && ready && saved && sheets > 0 && !signing;
}
