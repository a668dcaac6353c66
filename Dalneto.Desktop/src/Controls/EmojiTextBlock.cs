using Avalonia;
using Avalonia.Controls;

namespace Dalneto.Desktop;

/// <summary>A TextBlock for text from providers, which may hold emoji (flags, symbols); shows SourceText.</summary>
public class EmojiTextBlock : TextBlock
{
    public static readonly StyledProperty<string?> SourceTextProperty = AvaloniaProperty.Register<EmojiTextBlock, string?>(nameof(SourceText));

    static EmojiTextBlock() => SourceTextProperty.Changed.AddClassHandler<EmojiTextBlock>((block, _) => block.Text = block.SourceText);

    protected override Type StyleKeyOverride => typeof(TextBlock);

    public string? SourceText { get => GetValue(SourceTextProperty); set => SetValue(SourceTextProperty, value); }
}
