using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Dalneto.Desktop;

/// <summary>Shows a provider's logo given as base64 PNG; nothing when the value is empty or not an image.</summary>
public class ProviderLogoImage : Image
{
    public static readonly StyledProperty<string?> PngProperty = AvaloniaProperty.Register<ProviderLogoImage, string?>(nameof(Png));

    static ProviderLogoImage() => PngProperty.Changed.AddClassHandler<ProviderLogoImage>((image, _) => image.Load());

    protected override Type StyleKeyOverride => typeof(Image);

    public string? Png { get => GetValue(PngProperty); set => SetValue(PngProperty, value); }

    private void Load()
    {
        (Source as IDisposable)?.Dispose();
        Source = null;
        if (string.IsNullOrEmpty(Png)) return;
        try { Source = new Bitmap(new MemoryStream(Convert.FromBase64String(Png))); }
        catch (Exception error) when (error is FormatException or ArgumentException or InvalidOperationException) { }
    }
}
