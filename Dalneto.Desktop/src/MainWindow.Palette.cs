/*
 * Holds the built-in colour palettes and helpers that turn colours into brushes stored in the
 * window's resources, logging each key it writes. Mix and Tint derive colours from an Accent's
 * accent colour. The progress methods post ping counts to the UI thread and drop them once the
 * window is closing.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Dalneto.Core;

namespace Dalneto.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry is a name followed by ten hex colour strings.
    /// </summary>
    private static readonly PaletteDefinition[] Palettes =
    [
        new("Cyan", "#28E9F5", "#006E7A", "#050B10", "#0A141C", "#081119", "#1B343E", "#102833", "#103440", "#EDF3F5", "#F3F8FA"),
        new("Ultraviolet", "#A878FF", "#7133C9", "#0B0812", "#14101F", "#0F0B19", "#30233F", "#241936", "#302046", "#F0EEF5", "#F7F4FC"),
        new("Amber", "#FFB33D", "#925000", "#0D0A06", "#17130D", "#110E09", "#3B3020", "#2B2011", "#362612", "#F4F1E9", "#FBF8F1"),
        new("Cobalt", "#4E9CFF", "#245DB8", "#070B13", "#0D1523", "#0A101C", "#20334F", "#132A44", "#153553", "#EDF1F7", "#F3F7FD"),
        new("Emerald", "#23E3A2", "#006D4D", "#060E0C", "#0B1914", "#08130F", "#1B3A2E", "#102B21", "#113C2C", "#ECF3EF", "#F2F9F5"),
        new("Ruby", "#FF5C91", "#B02055", "#10090F", "#1A111A", "#140C13", "#402535", "#301B28", "#402235", "#F5EEF1", "#FCF4F7")
    ];
    /// <summary>
    /// This must stay below Palettes, because static fields initialize in textual order and moving
    /// it above would run Select over a null array.
    /// </summary>
    private static readonly string[] PaletteNames = Palettes.Select(static p => p.Name).ToArray();

    /// <summary>
    /// The key is also added to contrastResources, so every key set through here is listed there.
    /// </summary>
    private void SetContrastResource(string name, object value) { Resources[name] = value; contrastResources.Add(name); }
    internal static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));

    private void ReportProgress(int n, int total)
    {
        // Posting moves the update onto the UI thread, where Avalonia controls must be touched.
        // The count only shows during an automatic check.
        Dispatcher.UIThread.Post(() =>
        {
            if (!closing)
            {
                if (automaticCheck) AutoSelectionSummary.Text = L10n.Format("Проверяем пинг: {0}/{1}", n, total);
            }
        });
    }
    private void ReportManualProgress(int n, int total)
    {
        Dispatcher.UIThread.Post(() => { if (!closing) Notice.Text = L10n.Format("Измеряем пинг: {0}/{1}", n, total); });
    }
    internal static string PingSummary(string? value) => value ?? L10n.Text("нет ответа — результат не определён");
    /// <summary>
    /// Each channel is a rounded linear blend, so basis R 0, tint R 200 and weight 0.25 give 50.
    /// FromRgb makes the result opaque.
    /// </summary>
    internal static Color Interpolate(Color basis, Color tint, double weight) => Color.FromRgb(
        (byte)Math.Round(basis.R + (tint.R - basis.R) * weight),
        (byte)Math.Round(basis.G + (tint.G - basis.G) * weight),
        (byte)Math.Round(basis.B + (tint.B - basis.B) * weight));
    private Color Mix(Color basis, double weight, ref Accent a) => Interpolate(basis, a.accent, weight);
    /// <summary>
    /// This keeps the accent's RGB channels and replaces only their alpha.
    /// </summary>
    private Color Tint(byte alpha, ref Accent a) => Color.FromArgb(alpha, a.accent.R, a.accent.G, a.accent.B);
    private void RegisterPaletteResource(string name, object value, ref Accent a)
    {
        // Palette brushes are stored under a "Dalneto" prefix and recorded so a theme switch can
        // find and replace them.
        var key = "Dalneto" + name;
        Resources[key] = value;
        paletteResources.Add(key);
    }
    private void RegisterSolid(string name, Color color, ref Accent a) => RegisterPaletteResource(name, new SolidColorBrush(color), ref a);
}
