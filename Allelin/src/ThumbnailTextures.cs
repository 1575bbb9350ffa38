using Gdk;
using GdkPixbuf;
using Gio;
using System;

namespace Allelin;

/// <summary>
/// Decoding, PNG normalizing and display fitting for the sidebar
/// thumbnails.
/// </summary>
internal static class ThumbnailTextures
{
    /// <summary>Decodes image bytes with GdkPixbuf; throws when they
    /// are not an image.</summary>
    public static Pixbuf Decode(byte[] image)
    {
        // A null pixbuf is turned into an ArgumentException, so callers never receive null.
        return Pixbuf.NewFromStream(
                   MemoryInputStream.NewFromBytes(GLib.Bytes.New(image)), null)
               ?? throw new ArgumentException("not an image");
    }

    /// <summary>The cache's normalized bitmap: the bytes as they are
    /// when already PNG, else a PNG re-encode of the pixels; null when
    /// that fails.</summary>
    public static byte[] Png(byte[] image, Pixbuf pixels)
    {
        // Compares the first four bytes of the PNG signature, and only for inputs longer than 8
        // bytes. Shorter or non-PNG input is re-encoded from the pixels.
        if (image.Length > 8 && image[0] == 0x89 && image[1] == 0x50
                             && image[2] == 0x4E && image[3] == 0x47)
        {
            return image;
        }
        try
        {
            var bytes = Texture.NewForPixbuf(pixels).SaveToPngBytes();
            int length = (int)bytes.GetSize();
            // An empty encode counts as failure, like a GException.
            if (length == 0)
            {
                return null;
            }
            var copy = new byte[length];
            // Copies the native bytes into a managed array, reading length elements of size 1 from
            // offset 0.
            System.Runtime.InteropServices.Marshal.Copy(
                bytes.GetRegion(1, 0, (nuint)length), copy, 0, length);
            return copy;
        }
        catch (GLib.GException)
        {
            return null;
        }
    }

    /// <summary>Fits the pixbuf into the box's physical pixels (width
    /// and height times the scale, at least 1), scaling only when the
    /// fitted size differs from the bitmap's.</summary>
    public static Texture Fit(Pixbuf pixels, int width, int height, int scale)
    {
        int bitmapW = pixels.GetWidth();
        int bitmapH = pixels.GetHeight();
        // A scale of zero or below is treated as 1.
        scale = Math.Max(1, scale);
        // The target is in physical pixels: a 100x60 box at scale 2 fits into 200x120.
        var (_, _, drawW, drawH) = FilmstripLayout.FitPixels(
            width * scale, height * scale, bitmapW, bitmapH);
        // The aspect-fit drawn rect, no cover-crop.
        Pixbuf fitted = drawW != bitmapW || drawH != bitmapH
            ? pixels.ScaleSimple(drawW, drawH, InterpType.Hyper) ?? pixels
            : pixels;
        return Texture.NewForPixbuf(fitted);
    }
}
