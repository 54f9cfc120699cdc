/*
 * Builds Avalonia bitmaps from video frames. Decode reads encoded image bytes. ToWriteableBitmap
 * copies an OpenCV Mat's pixels row by row into a BGRA WriteableBitmap, which callers can pass
 * back in to avoid reallocating for every frame.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using OpenCvSharp;

namespace ClipMyKid.Desktop;

public static class FrameBitmaps
{
    public static Bitmap? Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        // Any decoding error is swallowed and reported as null, the same as empty input.
        try
        {
            using var stream = new System.IO.MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts a grayscale, BGR or BGRA Mat into an Avalonia WriteableBitmap, reusing the given
    /// bitmap when its pixel size matches.
    /// </summary>
    public static unsafe WriteableBitmap ToWriteableBitmap(Mat src, WriteableBitmap? reuse)
    {
        using var bgra = new Mat();
        // Every source is normalized to four-channel BGRA, and any channel count other than 1 or 4
        // is treated as three-channel BGR.
        switch (src.Channels())
        {
            case 1: Cv2.CvtColor(src, bgra, ColorConversionCodes.GRAY2BGRA); break;
            case 4: src.CopyTo(bgra); break;
            default: Cv2.CvtColor(src, bgra, ColorConversionCodes.BGR2BGRA); break;
        }

        var size = new PixelSize(bgra.Width, bgra.Height);
        var target = reuse is not null && reuse.PixelSize == size
            ? reuse
            : new WriteableBitmap(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);

        using (var frame = target.Lock())
        {
            // Rows are copied one at a time because the Mat's Step and the bitmap's RowBytes may
            // contain different padding. Each copy moves Width*4 bytes, for example 2560 for a
            // 640-pixel-wide frame.
            var step = bgra.Step();
            var rowBytes = bgra.Width * 4;
            var srcData = (byte*)bgra.Data;
            var dstData = (byte*)frame.Address;
            for (var row = 0; row < bgra.Height; row++)
            {
                Buffer.MemoryCopy(srcData + row * step, dstData + row * frame.RowBytes, frame.RowBytes, rowBytes);
            }
        }

        return target;
    }
}
