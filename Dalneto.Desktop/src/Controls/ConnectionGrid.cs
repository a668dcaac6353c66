using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalneto.Desktop;

/// <summary>The faint square grid drawn behind the connection stage, in the Stroke brush.</summary>
public class ConnectionGrid : Control
{
    private const double Step = 24;

    public static readonly StyledProperty<IBrush?> StrokeProperty = AvaloniaProperty.Register<ConnectionGrid, IBrush?>(nameof(Stroke));

    static ConnectionGrid() => AffectsRender<ConnectionGrid>(StrokeProperty);

    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    public override void Render(DrawingContext context)
    {
        var pen = new Pen(Stroke ?? Brushes.LightGray, 1);
        // Lines start one step in and stop before the far edge, so none lies on the border; a
        // width of 100 gives lines at 24, 48, 72 and 96.
        for (var x = Step; x < Bounds.Width; x += Step) context.DrawLine(pen, new Point(x, 0), new Point(x, Bounds.Height));
        for (var y = Step; y < Bounds.Height; y += Step) context.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
    }
}
