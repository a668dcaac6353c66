using Avalonia.Media;

namespace Dalneto.Desktop;

public partial class App
{
    /// <summary>
    /// The brush factories of the light (Build_1 to Build_47) and dark (Build_48 to Build_94) token
    /// dictionaries, in the key order of Populate. The colours are the Cyan palette of MainWindow.Palettes;
    /// the window replaces the palette-dependent ones when the user picks another palette.
    /// </summary>
    private static class XamlClosure_1
    {
        private static object Solid(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

        internal static object Build_1(IServiceProvider sp) => Solid(0xFF006E7A); // DalnetoBrandDot, light
        internal static object Build_2(IServiceProvider sp) => Solid(0xFFEDF3F5); // DalnetoCanvas, light
        internal static object Build_3(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoSurface, light
        internal static object Build_4(IServiceProvider sp) => Solid(0xFFF3F8FA); // DalnetoInset, light
        internal static object Build_5(IServiceProvider sp) => Solid(0xFFD3E0E5); // DalnetoBorder, light
        internal static object Build_6(IServiceProvider sp) => Solid(0xFF10212B); // DalnetoText, light
        internal static object Build_7(IServiceProvider sp) => Solid(0xFF536B78); // DalnetoMuted, light
        internal static object Build_8(IServiceProvider sp) => Solid(0xFF8A9EA8); // DalnetoFaint, light
        internal static object Build_9(IServiceProvider sp) => Solid(0xFFE4EEF1); // DalnetoHover, light
        internal static object Build_10(IServiceProvider sp) => Solid(0xFFD9EEF1); // DalnetoSelected, light
        internal static object Build_11(IServiceProvider sp) => Solid(0xFFCBE6EA); // DalnetoSelectedHover, light
        internal static object Build_12(IServiceProvider sp) => Solid(0xFFE6ECEE); // DalnetoDisabled, light
        internal static object Build_13(IServiceProvider sp) => Solid(0xFF98A8B0); // DalnetoDisabledText, light
        internal static object Build_14(IServiceProvider sp) => Solid(0xFF006E7A); // DalnetoAccent, light
        internal static object Build_15(IServiceProvider sp) => Solid(0xFF005A64); // DalnetoAccentHover, light
        internal static object Build_16(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoOnAccent, light
        internal static object Build_17(IServiceProvider sp) => Solid(0xFFF7FAFB); // DalnetoSidebar, light
        internal static object Build_18(IServiceProvider sp) => Solid(0xFF3E5663); // DalnetoNavText, light
        internal static object Build_19(IServiceProvider sp) => Solid(0xFFDDEFF2); // DalnetoNavActive, light
        internal static object Build_20(IServiceProvider sp) => Solid(0xFFE8F1F3); // DalnetoNavHover, light
        internal static object Build_21(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoOnNavy, light
        internal static object Build_22(IServiceProvider sp) => Solid(0xFF2E4D6B); // DalnetoNavyLine, light
        internal static object Build_23(IServiceProvider sp) => Solid(0xFFF3F8FA); // DalnetoSupport, light
        internal static object Build_24(IServiceProvider sp) => Solid(0xFFD3E0E5); // DalnetoSupportBorder, light
        internal static object Build_25(IServiceProvider sp) => Solid(0xFF006E7A); // DalnetoSupportIcon, light
        internal static object Build_26(IServiceProvider sp) => Solid(0xFFA9BFD0); // DalnetoHeroMuted, light
        internal static object Build_27(IServiceProvider sp) => Solid(0xFF2A5277); // DalnetoHeroRing, light
        internal static object Build_28(IServiceProvider sp) => Solid(0xFF3A6A91); // DalnetoHeroRingInner, light
        internal static object Build_29(IServiceProvider sp) => Solid(0xFFF4F8FA); // DalnetoPower, light
        internal static object Build_30(IServiceProvider sp) => Solid(0xFF9FB9CC); // DalnetoPowerBorder, light
        internal static object Build_31(IServiceProvider sp) => Solid(0xFF2FD8E4); // DalnetoPowerConnected, light
        internal static object Build_32(IServiceProvider sp) => Solid(0xFF8CF2F8); // DalnetoPowerConnectedBorder, light
        internal static object Build_33(IServiceProvider sp) => Solid(0xFFD3E0E5); // DalnetoProgressTrack, light
        internal static object Build_34(IServiceProvider sp) => Solid(0xFFB45309); // DalnetoWarning, light
        internal static object Build_35(IServiceProvider sp) => Solid(0xFFFDF3E3); // DalnetoWarningSurface, light
        internal static object Build_36(IServiceProvider sp) => Solid(0xFF8A9EA8); // DalnetoStateIdle, light
        internal static object Build_37(IServiceProvider sp) => Solid(0xFF12A150); // DalnetoStateConnected, light
        internal static object Build_38(IServiceProvider sp) => Solid(0xFFD99A00); // DalnetoStateConnecting, light
        internal static object Build_39(IServiceProvider sp) => Solid(0x990B1620); // DalnetoOverlay, light
        internal static object Build_40(IServiceProvider sp) => Solid(0x16FFFFFF); // DalnetoGridLine, light
        internal static object Build_41(IServiceProvider sp) => Solid(0xFFB9CCD4); // DalnetoFieldBorder, light
        internal static object Build_42(IServiceProvider sp) => Solid(0xFFB45309); // DalnetoPingSlow, light
        internal static object Build_43(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoPanel, light
        internal static object Build_44(IServiceProvider sp) => Solid(0xFF06323A); // DalnetoPowerConnectedInk, light
        internal static object Build_45(IServiceProvider sp) => Solid(0xFFE0A100); // DalnetoFavorite, light
        internal static object Build_46(IServiceProvider sp) => Solid(0xFFD3E0E5); // DalnetoProviderRule, light
        internal static object Build_47(IServiceProvider sp) => Solid(0xFFEAF5F7); // DalnetoProviderNotice, light

        internal static object Build_48(IServiceProvider sp) => Solid(0xFF28E9F5); // DalnetoBrandDot, dark
        internal static object Build_49(IServiceProvider sp) => Solid(0xFF050B10); // DalnetoCanvas, dark
        internal static object Build_50(IServiceProvider sp) => Solid(0xFF0A141C); // DalnetoSurface, dark
        internal static object Build_51(IServiceProvider sp) => Solid(0xFF081119); // DalnetoInset, dark
        internal static object Build_52(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoBorder, dark
        internal static object Build_53(IServiceProvider sp) => Solid(0xFFE6F1F4); // DalnetoText, dark
        internal static object Build_54(IServiceProvider sp) => Solid(0xFF8FA6B1); // DalnetoMuted, dark
        internal static object Build_55(IServiceProvider sp) => Solid(0xFF5C727D); // DalnetoFaint, dark
        internal static object Build_56(IServiceProvider sp) => Solid(0xFF102833); // DalnetoHover, dark
        internal static object Build_57(IServiceProvider sp) => Solid(0xFF103440); // DalnetoSelected, dark
        internal static object Build_58(IServiceProvider sp) => Solid(0xFF164452); // DalnetoSelectedHover, dark
        internal static object Build_59(IServiceProvider sp) => Solid(0xFF0E1A22); // DalnetoDisabled, dark
        internal static object Build_60(IServiceProvider sp) => Solid(0xFF4F636D); // DalnetoDisabledText, dark
        internal static object Build_61(IServiceProvider sp) => Solid(0xFF28E9F5); // DalnetoAccent, dark
        internal static object Build_62(IServiceProvider sp) => Solid(0xFF6FF1F8); // DalnetoAccentHover, dark
        internal static object Build_63(IServiceProvider sp) => Solid(0xFF041015); // DalnetoOnAccent, dark
        internal static object Build_64(IServiceProvider sp) => Solid(0xFF070F15); // DalnetoSidebar, dark
        internal static object Build_65(IServiceProvider sp) => Solid(0xFF9FB3BD); // DalnetoNavText, dark
        internal static object Build_66(IServiceProvider sp) => Solid(0xFF0F2A35); // DalnetoNavActive, dark
        internal static object Build_67(IServiceProvider sp) => Solid(0xFF0D2029); // DalnetoNavHover, dark
        internal static object Build_68(IServiceProvider sp) => Solid(0xFFFFFFFF); // DalnetoOnNavy, dark
        internal static object Build_69(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoNavyLine, dark
        internal static object Build_70(IServiceProvider sp) => Solid(0xFF0A141C); // DalnetoSupport, dark
        internal static object Build_71(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoSupportBorder, dark
        internal static object Build_72(IServiceProvider sp) => Solid(0xFF28E9F5); // DalnetoSupportIcon, dark
        internal static object Build_73(IServiceProvider sp) => Solid(0xFF8FA6B1); // DalnetoHeroMuted, dark
        internal static object Build_74(IServiceProvider sp) => Solid(0xFF17424E); // DalnetoHeroRing, dark
        internal static object Build_75(IServiceProvider sp) => Solid(0xFF1F5866); // DalnetoHeroRingInner, dark
        internal static object Build_76(IServiceProvider sp) => Solid(0xFF0B1C24); // DalnetoPower, dark
        internal static object Build_77(IServiceProvider sp) => Solid(0xFF1F5866); // DalnetoPowerBorder, dark
        internal static object Build_78(IServiceProvider sp) => Solid(0xFF28E9F5); // DalnetoPowerConnected, dark
        internal static object Build_79(IServiceProvider sp) => Solid(0xFF8CF5FA); // DalnetoPowerConnectedBorder, dark
        internal static object Build_80(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoProgressTrack, dark
        internal static object Build_81(IServiceProvider sp) => Solid(0xFFFFB33D); // DalnetoWarning, dark
        internal static object Build_82(IServiceProvider sp) => Solid(0xFF2A1F0E); // DalnetoWarningSurface, dark
        internal static object Build_83(IServiceProvider sp) => Solid(0xFF5C727D); // DalnetoStateIdle, dark
        internal static object Build_84(IServiceProvider sp) => Solid(0xFF2EE59D); // DalnetoStateConnected, dark
        internal static object Build_85(IServiceProvider sp) => Solid(0xFFFFB33D); // DalnetoStateConnecting, dark
        internal static object Build_86(IServiceProvider sp) => Solid(0xCC02070A); // DalnetoOverlay, dark
        internal static object Build_87(IServiceProvider sp) => Solid(0x1428E9F5); // DalnetoGridLine, dark
        internal static object Build_88(IServiceProvider sp) => Solid(0xFF274852); // DalnetoFieldBorder, dark
        internal static object Build_89(IServiceProvider sp) => Solid(0xFFFFB33D); // DalnetoPingSlow, dark
        internal static object Build_90(IServiceProvider sp) => Solid(0xFF0A141C); // DalnetoPanel, dark
        internal static object Build_91(IServiceProvider sp) => Solid(0xFF041015); // DalnetoPowerConnectedInk, dark
        internal static object Build_92(IServiceProvider sp) => Solid(0xFFFFC940); // DalnetoFavorite, dark
        internal static object Build_93(IServiceProvider sp) => Solid(0xFF1B343E); // DalnetoProviderRule, dark
        internal static object Build_94(IServiceProvider sp) => Solid(0xFF0D1F28); // DalnetoProviderNotice, dark
    }
}
