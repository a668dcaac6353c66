using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using Avalonia.Data.Converters;

namespace Dalneto.Desktop;

/// <summary>Country code to flag image. The flag art is not shipped: every code gets the same blank placeholder.</summary>
public sealed class FlagConverter : IValueConverter
{
    private static readonly IImage Blank = new DrawingImage(new GeometryDrawing
    {
        Brush = Brushes.Transparent,
        Geometry = new RectangleGeometry(new Rect(0, 0, 20, 14)),
    });

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string { Length: 2 } ? Blank : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
