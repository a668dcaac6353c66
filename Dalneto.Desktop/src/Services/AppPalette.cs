/*
 * Lists the six named color palettes the desktop app can choose between.
 */
namespace Dalneto.Desktop.Services;

public enum AppPalette
{
    Turquoise,
    Violet,
    Amber,
    Blue,
    Emerald,
    Rose,
}
