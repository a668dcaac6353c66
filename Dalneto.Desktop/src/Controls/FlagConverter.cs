using System.Collections.Concurrent;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Dalneto.Desktop;

/// <summary>
/// Country code to flag image. The flag art is not shipped, so a code gets a neutral badge that
/// shows its two letters; an unknown or missing code gets no image.
/// </summary>
public sealed class FlagConverter : IValueConverter
{
    private static readonly ConcurrentDictionary<string, IImage> Badges = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string { Length: 2 } code && char.IsAsciiLetter(code[0]) && char.IsAsciiLetter(code[1])
            ? Badges.GetOrAdd(code.ToUpperInvariant(), Badge)
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static IImage Badge(string code)
    {
        var text = new FormattedText(code, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: FontWeight.Bold), 8, Brushes.White);
        var letters = text.BuildGeometry(new Point((24 - text.Width) / 2, (18 - text.Height) / 2));
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing { Brush = new SolidColorBrush(Color.FromRgb(0x5C, 0x72, 0x7D)), Geometry = new RectangleGeometry(new Rect(0, 0, 24, 18), 3, 3) });
        if (letters is not null) group.Children.Add(new GeometryDrawing { Brush = Brushes.White, Geometry = letters });
        return new DrawingImage(group);
    }
}
