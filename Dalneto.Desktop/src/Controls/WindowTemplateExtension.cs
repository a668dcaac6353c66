using Avalonia.Markup.Xaml;

namespace Dalneto.Desktop;

/// <summary>
/// An item template of MainWindow that is built in code, for use in MainWindow.axaml:
/// <c>ItemTemplate="{app:WindowTemplate ServerRow}"</c> (the location row) or <c>PaletteOption</c>
/// (the quick palette entry). The window loading the XAML is the root object the rows use.
/// </summary>
public sealed class WindowTemplateExtension : MarkupExtension
{
    public WindowTemplateExtension() { }

    public WindowTemplateExtension(string name) => Name = name;

    public string Name { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider) => MainWindow.ItemTemplate(Name, serviceProvider);
}
