using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Dalneto.Desktop;

/// <summary>The built-in brand icon; a blank placeholder (a rounded square in the accent colour) until the art is supplied.</summary>
public class BrandMark : Control
{
    public override void Render(DrawingContext context)
    {
        var brush = this.TryFindResource("DalnetoAccent", ActualThemeVariant, out var value) && value is IBrush accent ? accent : Brushes.SteelBlue;
        var side = Math.Min(Bounds.Width, Bounds.Height);
        context.DrawRectangle(brush, null, new Rect(0, 0, side, side), side / 4, side / 4);
    }
}
