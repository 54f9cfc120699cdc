/*
 * Two one-way binding converters turn view-model values into UI objects: PNG bytes become a Bitmap
 * through FrameBitmaps.Decode, and a hex color string becomes a solid brush.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ClipMyKid.Desktop;

/// <summary>Converts a preview-frame PNG (byte[]) into a displayable Bitmap.</summary>
public sealed class BytesToBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null input, input that is not a byte array, and empty input all yield null, so the bound
        // image shows nothing instead of failing.
        return value is byte[] bytes && bytes.Length > 0 ? FrameBitmaps.Decode(bytes) : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Converts a #RRGGBB string into a brush.</summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string hex && Color.TryParse(hex, out var color))
        {
            return new SolidColorBrush(color);
        }

        // Values that are not strings, or that fail to parse, fall back to a transparent brush
        // rather than null.
        return Brushes.Transparent;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
