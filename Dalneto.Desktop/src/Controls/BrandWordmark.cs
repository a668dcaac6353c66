using Avalonia.Controls;
using Avalonia.Media;

namespace Dalneto.Desktop;

/// <summary>The built-in product wordmark: the product's name set in the brand font.</summary>
public class BrandWordmark : TextBlock
{
    public BrandWordmark()
    {
        Text = "Welvifen";
        FontWeight = FontWeight.SemiBold;
    }

    protected override Type StyleKeyOverride => typeof(TextBlock);
}
