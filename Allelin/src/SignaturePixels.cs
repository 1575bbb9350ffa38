namespace Allelin;

/// <summary>The pixel work behind a typed or scanned signature: paper made transparent, the picture
/// cut to its ink, and a scan sized for a clean stamp. Pixels are four bytes each.</summary>
internal static class SignaturePixels
{
    /// <summary>The longer side a scan is brought up to, and the most it may be.</summary>
    public const int Smallest = 1200, Largest = 2400;

    /// <summary>The size a scan is resampled to: small ones grown, huge ones shrunk, aspect kept.</summary>
    public static (int Width, int Height) Fit(int width, int height)
    {
        var longer = Math.Max(width, height);
        if (longer <= 0 || longer is >= Smallest and <= Largest) return (width, height);
        var scale = (double)(longer < Smallest ? Smallest : Largest) / longer;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>Transparent pixels become white, and see-through ones are laid over white.</summary>
    public static void OverWhite(byte[] pixels)
    {
        for (var i = 0; i + 3 < pixels.Length; i += 4)
        {
            int a = pixels[i + 3];
            for (var c = 0; c < 3; c++) pixels[i + c] = (byte)((pixels[i + c] * a + 255 * (255 - a)) / 255);
            pixels[i + 3] = 255;
        }
    }

    /// <summary>Paper lighter than <paramref name="threshold"/> (0–255, by luminance) turns
    /// transparent; the ink keeps its colour.</summary>
    public static void RemovePaper(byte[] pixels, int threshold)
    {
        for (var i = 0; i + 3 < pixels.Length; i += 4)
        {
            var luminance = (pixels[i] * 299 + pixels[i + 1] * 587 + pixels[i + 2] * 114) / 1000;
            if (luminance >= threshold) pixels[i + 3] = 0;
        }
    }

    /// <summary>The picture cut to its visible pixels (rows of <paramref name="stride"/> bytes in,
    /// packed rows out); null when nothing shows.</summary>
    public static SignaturePicture? Trim(byte[] pixels, int width, int height, int stride)
    {
        var packed = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            Buffer.BlockCopy(pixels, y * stride, packed, y * width * 4, width * 4);
        for (var i = 3; i < packed.Length; i += 4)
            if (packed[i] != 0) return new SignaturePicture(packed, width, height).Trimmed();
        return null;
    }
}
