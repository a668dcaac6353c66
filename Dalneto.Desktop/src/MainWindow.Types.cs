/*
 * Immutable records that carry display data for the main window's lists and pickers: palettes,
 * home providers, library entries, rules and presets. Records compare by value, so two items with
 * equal fields count as equal.
 */
using Avalonia;
using Avalonia.Controls;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    private sealed record PaletteChoice(AppPalette Value, string Name, Avalonia.Media.IBrush Color, Avalonia.Media.IBrush Canvas, Avalonia.Media.IBrush Surface, bool Selected);
    private sealed record HomeProvider(string Id, string Name, string? LogoPng, bool Selected, bool HasTraffic, double RemainingPercent, string Traffic, bool CanSelect, bool CanRefresh, bool CanDelete);
    /// <summary>
    /// Overriding ToString makes any control that shows an item through its string form display
    /// Name, instead of the generated record text listing Id and Name.
    /// </summary>
    private sealed record LibraryItem(string Id, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }
    /// <summary>
    /// Holds every palette colour as a string, with separate fields for the light variants.
    /// </summary>
    private sealed record PaletteDefinition(
        string Name,
        string Accent,
        string LightAccent,
        string Canvas,
        string Surface,
        string Inset,
        string Border,
        string Hover,
        string Selected,
        string LightCanvas,
        string LightInset);
    /// <summary>
    /// Label is shown, and Key stays hidden with the item.
    /// </summary>
    private sealed record RuleItem(string Key, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }
    private sealed partial record PresetItem(string Id, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }
}
