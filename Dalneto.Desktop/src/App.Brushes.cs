using Avalonia.Media;

namespace Dalneto.Desktop;

public partial class App
{
    /// <summary>
    /// The brush factories of the light (LightBrandDot to LightProviderNotice) and dark (DarkBrandDot to DarkProviderNotice) token
    /// dictionaries, in the key order of Populate. The colours are the Cyan palette of MainWindow.Palettes;
    /// the window replaces the palette-dependent ones when the user picks another palette.
    /// </summary>
    private static class TokenBrushes
    {
        private static object Solid(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

        internal static object LightBrandDot(IServiceProvider sp) => Solid(0xFF006E7A); // DalnetoBrandDot, light
        internal static object LightCanvas(IServiceProvider sp) => Solid(0xFFEDF3F5); // DalnetoCanvas, light
        internal static object LightSurface(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoSurface, light
        internal static object LightInset(IServiceProvider sp) => Solid(0xFFF3F8FA); // DalnetoInset, light
        internal static object LightBorder(IServiceProvider sp) => Solid(0xFFD3E0E5); // DalnetoBorder, light
        internal static object LightText(IServiceProvider sp) => Solid(0xFF10212B); // DalnetoText, light
        internal static object LightMuted(IServiceProvider sp) => Solid(0xFF536B78); // DalnetoMuted, light
        internal static object LightFaint(IServiceProvider sp) => Solid(0xFF8A9EA8); // DalnetoFaint, light
        internal static object LightHover(IServiceProvider sp) => Solid(0xFFE4EEF1); // DalnetoHover, light
        internal static object LightSelected(IServiceProvider sp) => Solid(0xFFD9EEF1); // DalnetoSelected, light
        internal static object LightSelectedHover(IServiceProvider sp) => Solid(0xFFCBE6EA); // DalnetoSelectedHover, light
        internal static object LightDisabled(IServiceProvider sp) => Solid(0xFFE6ECEE); // DalnetoDisabled, light
        internal static object LightDisabledText(IServiceProvider sp) => Solid(0xFF98A8B0); // DalnetoDisabledText, light
        internal static object LightAccent(IServiceProvider sp) => Solid(0xFF006E7A); // DalnetoAccent, light
        internal static object LightAccentHover(IServiceProvider sp) => Solid(0xFF005A64); // DalnetoAccentHover, light
        internal static object LightOnAccent(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoOnAccent, light
        internal static object LightSidebar(IServiceProvider sp) => Solid(0xFFF7FAFB); // DalnetoSidebar, light
        internal static object LightNavText(IServiceProvider sp) => Solid(0xFF3E5663); // DalnetoNavText, light
        internal static object LightNavActive(IServiceProvider sp) => Solid(0xFFDDEFF2); // DalnetoNavActive, light
        internal static object LightNavHover(IServiceProvider sp) => Solid(0xFFE8F1F3); // DalnetoNavHover, light
        internal static object LightOnNavy(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoOnNavy, light
        internal static object LightNavyLine(IServiceProvider sp) => Solid(0xFF2E4D6B); // DalnetoNavyLine, light
        internal static object LightSupport(IServiceProvider sp) => Solid(0xFFF3F8FA); // DalnetoSupport, light
        internal static object LightSupportBorder(IServiceProvider sp) => Solid(0xFFD3E0E5); // DalnetoSupportBorder, light
        internal static object LightSupportIcon(IServiceProvider sp) => Solid(0xFF006E7A); // DalnetoSupportIcon, light
        internal static object LightHeroMuted(IServiceProvider sp) => Solid(0xFFA9BFD0); // DalnetoHeroMuted, light
        internal static object LightHeroRing(IServiceProvider sp) => Solid(0xFF2A5277); // DalnetoHeroRing, light
        internal static object LightHeroRingInner(IServiceProvider sp) => Solid(0xFF3A6A91); // DalnetoHeroRingInner, light
        internal static object LightPower(IServiceProvider sp) => Solid(0xFFF4F8FA); // DalnetoPower, light
        internal static object LightPowerBorder(IServiceProvider sp) => Solid(0xFF9FB9CC); // DalnetoPowerBorder, light
        internal static object LightPowerConnected(IServiceProvider sp) => Solid(0xFF2FD8E4); // DalnetoPowerConnected, light
        internal static object LightPowerConnectedBorder(IServiceProvider sp) => Solid(0xFF8CF2F8); // DalnetoPowerConnectedBorder, light
        internal static object LightProgressTrack(IServiceProvider sp) => Solid(0xFFD3E0E5); // DalnetoProgressTrack, light
        internal static object LightWarning(IServiceProvider sp) => Solid(0xFFB45309); // DalnetoWarning, light
        internal static object LightWarningSurface(IServiceProvider sp) => Solid(0xFFFDF3E3); // DalnetoWarningSurface, light
        internal static object LightStateIdle(IServiceProvider sp) => Solid(0xFF8A9EA8); // DalnetoStateIdle, light
        internal static object LightStateConnected(IServiceProvider sp) => Solid(0xFF12A150); // DalnetoStateConnected, light
        internal static object LightStateConnecting(IServiceProvider sp) => Solid(0xFFD99A00); // DalnetoStateConnecting, light
        internal static object LightOverlay(IServiceProvider sp) => Solid(0x990B1620); // DalnetoOverlay, light
        internal static object LightGridLine(IServiceProvider sp) => Solid(0x16FFFFFF); // DalnetoGridLine, light
        internal static object LightFieldBorder(IServiceProvider sp) => Solid(0xFFB9CCD4); // DalnetoFieldBorder, light
        internal static object LightPingSlow(IServiceProvider sp) => Solid(0xFFB45309); // DalnetoPingSlow, light
        internal static object LightPanel(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoPanel, light
        internal static object LightPowerConnectedInk(IServiceProvider sp) => Solid(0xFF06323A); // DalnetoPowerConnectedInk, light
        internal static object LightFavorite(IServiceProvider sp) => Solid(0xFFE0A100); // DalnetoFavorite, light
        internal static object LightProviderRule(IServiceProvider sp) => Solid(0xFFD3E0E5); // DalnetoProviderRule, light
        internal static object LightProviderNotice(IServiceProvider sp) => Solid(0xFFEAF5F7); // DalnetoProviderNotice, light

        internal static object DarkBrandDot(IServiceProvider sp) => Solid(0xFF28E9F5); // DalnetoBrandDot, dark
        internal static object DarkCanvas(IServiceProvider sp) => Solid(0xFF050B10); // DalnetoCanvas, dark
        internal static object DarkSurface(IServiceProvider sp) => Solid(0xFF0A141C); // DalnetoSurface, dark
        internal static object DarkInset(IServiceProvider sp) => Solid(0xFF081119); // DalnetoInset, dark
        internal static object DarkBorder(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoBorder, dark
        internal static object DarkText(IServiceProvider sp) => Solid(0xFFE6F1F4); // DalnetoText, dark
        internal static object DarkMuted(IServiceProvider sp) => Solid(0xFF8FA6B1); // DalnetoMuted, dark
        internal static object DarkFaint(IServiceProvider sp) => Solid(0xFF5C727D); // DalnetoFaint, dark
        internal static object DarkHover(IServiceProvider sp) => Solid(0xFF102833); // DalnetoHover, dark
        internal static object DarkSelected(IServiceProvider sp) => Solid(0xFF103440); // DalnetoSelected, dark
        internal static object DarkSelectedHover(IServiceProvider sp) => Solid(0xFF164452); // DalnetoSelectedHover, dark
        internal static object DarkDisabled(IServiceProvider sp) => Solid(0xFF0E1A22); // DalnetoDisabled, dark
        internal static object DarkDisabledText(IServiceProvider sp) => Solid(0xFF4F636D); // DalnetoDisabledText, dark
        internal static object DarkAccent(IServiceProvider sp) => Solid(0xFF28E9F5); // DalnetoAccent, dark
        internal static object DarkAccentHover(IServiceProvider sp) => Solid(0xFF6FF1F8); // DalnetoAccentHover, dark
        internal static object DarkOnAccent(IServiceProvider sp) => Solid(0xFF041015); // DalnetoOnAccent, dark
        internal static object DarkSidebar(IServiceProvider sp) => Solid(0xFF070F15); // DalnetoSidebar, dark
        internal static object DarkNavText(IServiceProvider sp) => Solid(0xFF9FB3BD); // DalnetoNavText, dark
        internal static object DarkNavActive(IServiceProvider sp) => Solid(0xFF0F2A35); // DalnetoNavActive, dark
        internal static object DarkNavHover(IServiceProvider sp) => Solid(0xFF0D2029); // DalnetoNavHover, dark
        internal static object DarkOnNavy(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoOnNavy, dark
        internal static object DarkNavyLine(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoNavyLine, dark
        internal static object DarkSupport(IServiceProvider sp) => Solid(0xFF0A141C); // DalnetoSupport, dark
        internal static object DarkSupportBorder(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoSupportBorder, dark
        internal static object DarkSupportIcon(IServiceProvider sp) => Solid(0xFF28E9F5); // DalnetoSupportIcon, dark
        internal static object DarkHeroMuted(IServiceProvider sp) => Solid(0xFF8FA6B1); // DalnetoHeroMuted, dark
        internal static object DarkHeroRing(IServiceProvider sp) => Solid(0xFF17424E); // DalnetoHeroRing, dark
        internal static object DarkHeroRingInner(IServiceProvider sp) => Solid(0xFF1F5866); // DalnetoHeroRingInner, dark
        internal static object DarkPower(IServiceProvider sp) => Solid(0xFF0B1C24); // DalnetoPower, dark
        internal static object DarkPowerBorder(IServiceProvider sp) => Solid(0xFF1F5866); // DalnetoPowerBorder, dark
        internal static object DarkPowerConnected(IServiceProvider sp) => Solid(0xFF28E9F5); // DalnetoPowerConnected, dark
        internal static object DarkPowerConnectedBorder(IServiceProvider sp) => Solid(0xFF8CF5FA); // DalnetoPowerConnectedBorder, dark
        internal static object DarkProgressTrack(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoProgressTrack, dark
        internal static object DarkWarning(IServiceProvider sp) => Solid(0xFFFFB33D); // DalnetoWarning, dark
        internal static object DarkWarningSurface(IServiceProvider sp) => Solid(0xFF2A1F0E); // DalnetoWarningSurface, dark
        internal static object DarkStateIdle(IServiceProvider sp) => Solid(0xFF5C727D); // DalnetoStateIdle, dark
        internal static object DarkStateConnected(IServiceProvider sp) => Solid(0xFF2EE59D); // DalnetoStateConnected, dark
        internal static object DarkStateConnecting(IServiceProvider sp) => Solid(0xFFFFB33D); // DalnetoStateConnecting, dark
        internal static object DarkOverlay(IServiceProvider sp) => Solid(0xCC02070A); // DalnetoOverlay, dark
        internal static object DarkGridLine(IServiceProvider sp) => Solid(0x1428E9F5); // DalnetoGridLine, dark
        internal static object DarkFieldBorder(IServiceProvider sp) => Solid(0xFF274852); // DalnetoFieldBorder, dark
        internal static object DarkPingSlow(IServiceProvider sp) => Solid(0xFFFFB33D); // DalnetoPingSlow, dark
        internal static object DarkPanel(IServiceProvider sp) => Solid(0xFF0A141C); // DalnetoPanel, dark
        internal static object DarkPowerConnectedInk(IServiceProvider sp) => Solid(0xFF041015); // DalnetoPowerConnectedInk, dark
        internal static object DarkFavorite(IServiceProvider sp) => Solid(0xFFFFC940); // DalnetoFavorite, dark
        internal static object DarkProviderRule(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoProviderRule, dark
        internal static object DarkProviderNotice(IServiceProvider sp) => Solid(0xFF0D1F28); // DalnetoProviderNotice, dark
    }
}
