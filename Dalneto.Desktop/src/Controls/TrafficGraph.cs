using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalneto.Desktop;

/// <summary>The live traffic graph: the last samples of upload and download speed (bytes per second) as two lines.</summary>
public class TrafficGraph : Control
{
    private const int Capacity = 60;
    private readonly List<(double Up, double Down)> samples = [];

    public void Add(double upload, double download)
    {
        samples.Add((Math.Max(0, upload), Math.Max(0, download)));
        if (samples.Count > Capacity) samples.RemoveAt(0);
        InvalidateVisual();
    }

    public void Reset()
    {
        samples.Clear();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (samples.Count < 2 || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        var peak = Math.Max(1, samples.Max(s => Math.Max(s.Up, s.Down)));
        Draw(context, samples.Select(s => s.Down).ToList(), peak, "DalnetoAccent", Brushes.SteelBlue);
        Draw(context, samples.Select(s => s.Up).ToList(), peak, "DalnetoMuted", Brushes.Gray);
    }

    private void Draw(DrawingContext context, List<double> values, double peak, string resource, IBrush fallback)
    {
        var brush = this.TryFindResource(resource, ActualThemeVariant, out var value) && value is IBrush found ? found : fallback;
        var step = Bounds.Width / (Capacity - 1);
        var offset = Bounds.Width - step * (values.Count - 1);
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            for (var i = 0; i < values.Count; i++)
            {
                var point = new Point(offset + i * step, Bounds.Height - values[i] / peak * (Bounds.Height - 2) - 1);
                if (i == 0) figure.BeginFigure(point, false);
                else figure.LineTo(point);
            }
            figure.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(brush, 2), geometry);
    }
}
