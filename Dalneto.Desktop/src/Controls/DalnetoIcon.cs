using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalneto.Desktop;

/// <summary>A stroked line icon chosen by Kind; Filled fills the outline with the stroke brush.</summary>
public class DalnetoIcon : Control
{
    public static readonly StyledProperty<string> KindProperty = AvaloniaProperty.Register<DalnetoIcon, string>(nameof(Kind), "");
    public static readonly StyledProperty<bool> FilledProperty = AvaloniaProperty.Register<DalnetoIcon, bool>(nameof(Filled));
    public static readonly StyledProperty<IBrush?> StrokeProperty = AvaloniaProperty.Register<DalnetoIcon, IBrush?>(nameof(Stroke));

    // Paths on a 24x24 grid.
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["star"] = "M12 2.5L14.9 8.6L21.5 9.4L16.6 14L17.9 20.6L12 17.3L6.1 20.6L7.4 14L2.5 9.4L9.1 8.6Z",
        ["refresh"] = "M20 11A8 8 0 1 0 17.7 17.7M20 4V11H13",
        ["trash"] = "M4 6H20M9 6V3.5H15V6M6.5 6L7.5 21H16.5L17.5 6M10 10V17M14 10V17",
        ["download"] = "M12 3V15M6.5 9.5L12 15L17.5 9.5M4 20.5H20",
        ["plus"] = "M12 4V20M4 12H20",
        ["shield"] = "M12 2.5L20 5.5V11.5C20 16.5 16.6 20.2 12 21.5C7.4 20.2 4 16.5 4 11.5V5.5Z",
        ["system"] = "M3.5 4.5H20.5V15.5H3.5ZM9 20H15M12 15.5V20",
        ["sun"] = "M12 8A4 4 0 1 1 12 16A4 4 0 1 1 12 8ZM12 2.5V4.5M12 19.5V21.5M2.5 12H4.5M19.5 12H21.5M5.3 5.3L6.7 6.7M17.3 17.3L18.7 18.7M5.3 18.7L6.7 17.3M17.3 6.7L18.7 5.3",
        ["moon"] = "M20 14.5A8.5 8.5 0 1 1 9.5 4A7 7 0 0 0 20 14.5Z",
    };

    static DalnetoIcon() => AffectsRender<DalnetoIcon>(KindProperty, FilledProperty, StrokeProperty);

    public string Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public bool Filled { get => GetValue(FilledProperty); set => SetValue(FilledProperty, value); }
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    public override void Render(DrawingContext context)
    {
        // An empty or unknown Kind draws nothing, and so does zero size, where the scale would be
        // zero.
        if (!Paths.TryGetValue(Kind ?? "", out var data) || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        var brush = Stroke ?? Brushes.Gray;
        // Uniform scale from the shorter side keeps paths square: 48x36 bounds give 1.5, drawn
        // 36x36 at top-left.
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 24;
        // The pen sits inside the transform, so its 1.8 width is in grid units and scales with the
        // icon (2.7 at scale 1.5).
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            context.DrawGeometry(Filled ? brush : null, new Pen(brush, 1.8, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), Geometry.Parse(data));
    }
}
