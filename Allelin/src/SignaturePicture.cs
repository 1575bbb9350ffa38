using System;

namespace Allelin;

/// <summary>A signature or stamp picture: straight-alpha pixels, four bytes each, rows without padding.</summary>
internal sealed record SignaturePicture(byte[] Pixels, int Width, int Height)
{
    /// <summary>Width over height.</summary>
    public double Aspect => Height > 0 ? (double)Width / Height : 1;

    /// <summary>The picture cut to the box of its visible pixels; itself when nothing shows.</summary>
    internal SignaturePicture Trimmed()
    {
        int left = Width, top = Height, right = -1, bottom = -1;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (Pixels[(y * Width + x) * 4 + 3] != 0)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
        if (right < 0 || (left == 0 && top == 0 && right == Width - 1 && bottom == Height - 1)) return this;
        int w = right - left + 1, h = bottom - top + 1;
        var pixels = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(Pixels, ((top + y) * Width + left) * 4, pixels, y * w * 4, w * 4);
        return new SignaturePicture(pixels, w, h);
    }

#if !NETFRAMEWORK // GDK's encoder: the Linux program's (the Windows one calls no ToPng)
    /// <summary>The picture as PNG bytes, trimmed to its ink first unless it already is.</summary>
    public byte[] ToPng(bool alreadyTrimmed = false)
    {
        SignaturePicture picture = alreadyTrimmed ? this : Trimmed();
        using Gdk.MemoryTexture texture = Gdk.MemoryTexture.New(picture.Width, picture.Height,
            Gdk.MemoryFormat.R8g8b8a8, GLib.Bytes.New(picture.Pixels), (nuint)(picture.Width * 4));
        GLib.Bytes bytes = texture.SaveToPngBytes();
        int size = (int)bytes.GetSize();
        var png = new byte[size];
        if (size > 0)
            System.Runtime.InteropServices.Marshal.Copy(bytes.GetRegion(1, 0, (nuint)size), png, 0, size);
        return png;
    }
#endif
}
