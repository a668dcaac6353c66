using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Dalneto.Desktop;

/// <summary>The faint square grid drawn behind the connection stage.</summary>
public class ConnectionGrid : Control
{
    private const double Step = 24;

    public override void Render(DrawingContext context)
    {
        var brush = this.TryFindResource("DalnetoGridLine", ActualThemeVariant, out var value) && value is IBrush line ? line : Brushes.LightGray;
        var pen = new Pen(brush, 1);
        for (var x = Step; x < Bounds.Width; x += Step) context.DrawLine(pen, new Point(x, 0), new Point(x, Bounds.Height));
        for (var y = Step; y < Bounds.Height; y += Step) context.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
    }
}
