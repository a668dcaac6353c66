using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalneto.Desktop;

/// <summary>The built-in brand icon; a blank placeholder (a rounded square in the Fill brush, the accent in the window) until the art is supplied.</summary>
public class BrandMark : Control
{
    public static readonly StyledProperty<IBrush?> FillProperty = AvaloniaProperty.Register<BrandMark, IBrush?>(nameof(Fill));

    static BrandMark() => AffectsRender<BrandMark>(FillProperty);

    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

    public override void Render(DrawingContext context)
    {
        var side = Math.Min(Bounds.Width, Bounds.Height);
        context.DrawRectangle(Fill ?? Brushes.SteelBlue, null, new Rect(0, 0, side, side), side / 4, side / 4);
    }
}
