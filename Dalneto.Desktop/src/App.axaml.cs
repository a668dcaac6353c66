/*
 * Builds the application's whole look in code. It makes the app follow the system light or dark
 * setting, fills one resource dictionary per theme variant with the same Dalneto token keys, and
 * then appends the FluentTheme and a long, ordered list of selector-based styles. The styles read
 * colours through DynamicResource lookups of those token keys, so when the variant changes,
 * controls are recoloured without any style being re-added. The resources are assigned before any
 * style is added. When several matching style setters target the same property, their order in
 * app.Styles decides the result: later entries override earlier ones, and many rules below rely on
 * where they are placed.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Dalneto.Desktop;

/// <summary>
/// The Avalonia Application.
/// Registers the Dalneto design tokens, the FluentTheme base and the light/dark palettes.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Writes into the given App instance rather than into this, and uses the supplied service
    /// provider both to build the FluentTheme and to create root providers for the Welvifen style
    /// sheets. Assigning app.Resources replaces whatever resources the App held before.
    /// </summary>
    private static void Populate(IServiceProvider serviceProvider, App app)
    {
        // Default means the app follows the operating system's light or dark setting. The matching
        // ThemeDictionaries entry below is then picked, so every DynamicResource "Dalneto..."
        // lookup resolves against the active variant.
        app.RequestedThemeVariant = ThemeVariant.Default;

        // The top-level dictionary gets no keys of its own. Every Dalneto token lives in one of
        // its two ThemeDictionaries, so a lookup succeeds only through the entry for the active
        // variant.
        var resources = new ResourceDictionary();

        // The Key is set through the IThemeVariantProvider interface and matches the key passed to
        // ThemeDictionaries.Add below, so the dictionary and its slot report the same variant.
        var lightTheme = new ResourceDictionary();
        ((IThemeVariantProvider)lightTheme).Key = ThemeVariant.Light;
        // AddDeferred stores a factory instead of a ready value, and Avalonia runs it when the key
        // is first looked up. Brushes for a variant that is never shown are therefore never built.
        // The light and dark dictionaries define the same 52 keys in the same order. A key added
        // to only one of them would be missing whenever the other variant is active.
        lightTheme.AddDeferred("DalnetoBrandDot", TokenBrushes.LightBrandDot);
        lightTheme.AddDeferred("DalnetoCanvas", TokenBrushes.LightCanvas);
        lightTheme.AddDeferred("DalnetoSurface", TokenBrushes.LightSurface);
        lightTheme.AddDeferred("DalnetoInset", TokenBrushes.LightInset);
        lightTheme.AddDeferred("DalnetoBorder", TokenBrushes.LightBorder);
        lightTheme.AddDeferred("DalnetoText", TokenBrushes.LightText);
        lightTheme.AddDeferred("DalnetoMuted", TokenBrushes.LightMuted);
        lightTheme.AddDeferred("DalnetoFaint", TokenBrushes.LightFaint);
        lightTheme.AddDeferred("DalnetoHover", TokenBrushes.LightHover);
        lightTheme.AddDeferred("DalnetoSelected", TokenBrushes.LightSelected);
        lightTheme.AddDeferred("DalnetoSelectedHover", TokenBrushes.LightSelectedHover);
        lightTheme.AddDeferred("DalnetoDisabled", TokenBrushes.LightDisabled);
        lightTheme.AddDeferred("DalnetoDisabledText", TokenBrushes.LightDisabledText);
        lightTheme.AddDeferred("DalnetoAccent", TokenBrushes.LightAccent);
        lightTheme.AddDeferred("DalnetoAccentHover", TokenBrushes.LightAccentHover);
        lightTheme.AddDeferred("DalnetoOnAccent", TokenBrushes.LightOnAccent);
        lightTheme.AddDeferred("DalnetoSidebar", TokenBrushes.LightSidebar);
        lightTheme.AddDeferred("DalnetoNavText", TokenBrushes.LightNavText);
        lightTheme.AddDeferred("DalnetoNavActive", TokenBrushes.LightNavActive);
        lightTheme.AddDeferred("DalnetoNavHover", TokenBrushes.LightNavHover);
        lightTheme.AddDeferred("DalnetoOnNavy", TokenBrushes.LightOnNavy);
        lightTheme.AddDeferred("DalnetoNavyLine", TokenBrushes.LightNavyLine);
        lightTheme.AddDeferred("DalnetoSupport", TokenBrushes.LightSupport);
        lightTheme.AddDeferred("DalnetoSupportBorder", TokenBrushes.LightSupportBorder);
        lightTheme.AddDeferred("DalnetoSupportIcon", TokenBrushes.LightSupportIcon);
        lightTheme.AddDeferred("DalnetoHeroMuted", TokenBrushes.LightHeroMuted);
        lightTheme.AddDeferred("DalnetoHeroRing", TokenBrushes.LightHeroRing);
        lightTheme.AddDeferred("DalnetoHeroRingInner", TokenBrushes.LightHeroRingInner);
        lightTheme.AddDeferred("DalnetoPower", TokenBrushes.LightPower);
        lightTheme.AddDeferred("DalnetoPowerBorder", TokenBrushes.LightPowerBorder);
        lightTheme.AddDeferred("DalnetoPowerConnected", TokenBrushes.LightPowerConnected);
        lightTheme.AddDeferred("DalnetoPowerConnectedBorder", TokenBrushes.LightPowerConnectedBorder);
        lightTheme.AddDeferred("DalnetoProgressTrack", TokenBrushes.LightProgressTrack);
        lightTheme.AddDeferred("DalnetoWarning", TokenBrushes.LightWarning);
        lightTheme.AddDeferred("DalnetoWarningSurface", TokenBrushes.LightWarningSurface);
        lightTheme.AddDeferred("DalnetoStateIdle", TokenBrushes.LightStateIdle);
        lightTheme.AddDeferred("DalnetoStateConnected", TokenBrushes.LightStateConnected);
        lightTheme.AddDeferred("DalnetoStateConnecting", TokenBrushes.LightStateConnecting);
        lightTheme.AddDeferred("DalnetoOverlay", TokenBrushes.LightOverlay);
        // HeroStart and HeroEnd are added directly as Color values, not as deferred brushes, so
        // anything that reads them receives a Color rather than a brush.
        lightTheme.Add("DalnetoHeroStart", Color.FromUInt32(4280305525u));
        lightTheme.Add("DalnetoHeroEnd", Color.FromUInt32(4279314246u));
        lightTheme.AddDeferred("DalnetoGridLine", TokenBrushes.LightGridLine);
        lightTheme.AddDeferred("DalnetoFieldBorder", TokenBrushes.LightFieldBorder);
        lightTheme.AddDeferred("DalnetoPingSlow", TokenBrushes.LightPingSlow);
        lightTheme.AddDeferred("DalnetoPanel", TokenBrushes.LightPanel);
        lightTheme.AddDeferred("DalnetoPowerConnectedInk", TokenBrushes.LightPowerConnectedInk);
        lightTheme.AddDeferred("DalnetoFavorite", TokenBrushes.LightFavorite);
        // Each box shadow string gives x offset, y offset, blur, spread and colour, in that order.
        // Here the power and card shadows are offset downward by 8 and 4 units with no spread,
        // while the provider shadow sits at zero offset with a 4-unit blur.
        lightTheme.Add("DalnetoPowerShadow", BoxShadows.Parse("0 8 24 0 #350D6674"));
        lightTheme.Add("DalnetoProviderShadow", BoxShadows.Parse("0 0 4 0 #26087D87"));
        lightTheme.Add("DalnetoCardShadow", BoxShadows.Parse("0 4 18 0 #0B263E4A"));
        lightTheme.AddDeferred("DalnetoProviderRule", TokenBrushes.LightProviderRule);
        lightTheme.AddDeferred("DalnetoProviderNotice", TokenBrushes.LightProviderNotice);
        resources.ThemeDictionaries.Add(ThemeVariant.Light, lightTheme);

        // Mirrors the light dictionary key for key. Only the values differ, so every
        // DynamicResource lookup below resolves in either variant.
        var darkTheme = new ResourceDictionary();
        ((IThemeVariantProvider)darkTheme).Key = ThemeVariant.Dark;
        darkTheme.AddDeferred("DalnetoBrandDot", TokenBrushes.DarkBrandDot);
        darkTheme.AddDeferred("DalnetoCanvas", TokenBrushes.DarkCanvas);
        darkTheme.AddDeferred("DalnetoSurface", TokenBrushes.DarkSurface);
        darkTheme.AddDeferred("DalnetoInset", TokenBrushes.DarkInset);
        darkTheme.AddDeferred("DalnetoBorder", TokenBrushes.DarkBorder);
        darkTheme.AddDeferred("DalnetoText", TokenBrushes.DarkText);
        darkTheme.AddDeferred("DalnetoMuted", TokenBrushes.DarkMuted);
        darkTheme.AddDeferred("DalnetoFaint", TokenBrushes.DarkFaint);
        darkTheme.AddDeferred("DalnetoHover", TokenBrushes.DarkHover);
        darkTheme.AddDeferred("DalnetoSelected", TokenBrushes.DarkSelected);
        darkTheme.AddDeferred("DalnetoSelectedHover", TokenBrushes.DarkSelectedHover);
        darkTheme.AddDeferred("DalnetoDisabled", TokenBrushes.DarkDisabled);
        darkTheme.AddDeferred("DalnetoDisabledText", TokenBrushes.DarkDisabledText);
        darkTheme.AddDeferred("DalnetoAccent", TokenBrushes.DarkAccent);
        darkTheme.AddDeferred("DalnetoAccentHover", TokenBrushes.DarkAccentHover);
        darkTheme.AddDeferred("DalnetoOnAccent", TokenBrushes.DarkOnAccent);
        darkTheme.AddDeferred("DalnetoSidebar", TokenBrushes.DarkSidebar);
        darkTheme.AddDeferred("DalnetoNavText", TokenBrushes.DarkNavText);
        darkTheme.AddDeferred("DalnetoNavActive", TokenBrushes.DarkNavActive);
        darkTheme.AddDeferred("DalnetoNavHover", TokenBrushes.DarkNavHover);
        darkTheme.AddDeferred("DalnetoOnNavy", TokenBrushes.DarkOnNavy);
        darkTheme.AddDeferred("DalnetoNavyLine", TokenBrushes.DarkNavyLine);
        darkTheme.AddDeferred("DalnetoSupport", TokenBrushes.DarkSupport);
        darkTheme.AddDeferred("DalnetoSupportBorder", TokenBrushes.DarkSupportBorder);
        darkTheme.AddDeferred("DalnetoSupportIcon", TokenBrushes.DarkSupportIcon);
        darkTheme.AddDeferred("DalnetoHeroMuted", TokenBrushes.DarkHeroMuted);
        darkTheme.AddDeferred("DalnetoHeroRing", TokenBrushes.DarkHeroRing);
        darkTheme.AddDeferred("DalnetoHeroRingInner", TokenBrushes.DarkHeroRingInner);
        darkTheme.AddDeferred("DalnetoPower", TokenBrushes.DarkPower);
        darkTheme.AddDeferred("DalnetoPowerBorder", TokenBrushes.DarkPowerBorder);
        darkTheme.AddDeferred("DalnetoPowerConnected", TokenBrushes.DarkPowerConnected);
        darkTheme.AddDeferred("DalnetoPowerConnectedBorder", TokenBrushes.DarkPowerConnectedBorder);
        darkTheme.AddDeferred("DalnetoProgressTrack", TokenBrushes.DarkProgressTrack);
        darkTheme.AddDeferred("DalnetoWarning", TokenBrushes.DarkWarning);
        darkTheme.AddDeferred("DalnetoWarningSurface", TokenBrushes.DarkWarningSurface);
        darkTheme.AddDeferred("DalnetoStateIdle", TokenBrushes.DarkStateIdle);
        darkTheme.AddDeferred("DalnetoStateConnected", TokenBrushes.DarkStateConnected);
        darkTheme.AddDeferred("DalnetoStateConnecting", TokenBrushes.DarkStateConnecting);
        darkTheme.AddDeferred("DalnetoOverlay", TokenBrushes.DarkOverlay);
        // These stay Color values like their light counterparts, so readers of these two keys get
        // the same type in both variants.
        darkTheme.Add("DalnetoHeroStart", Color.FromUInt32(4278984745u));
        darkTheme.Add("DalnetoHeroEnd", Color.FromUInt32(4278654750u));
        darkTheme.AddDeferred("DalnetoGridLine", TokenBrushes.DarkGridLine);
        darkTheme.AddDeferred("DalnetoFieldBorder", TokenBrushes.DarkFieldBorder);
        darkTheme.AddDeferred("DalnetoPingSlow", TokenBrushes.DarkPingSlow);
        darkTheme.AddDeferred("DalnetoPanel", TokenBrushes.DarkPanel);
        darkTheme.AddDeferred("DalnetoPowerConnectedInk", TokenBrushes.DarkPowerConnectedInk);
        darkTheme.AddDeferred("DalnetoFavorite", TokenBrushes.DarkFavorite);
        // Both dark shadows sit at zero offset with a positive spread, so they surround the
        // element evenly instead of falling below it as the light ones do.
        darkTheme.Add("DalnetoPowerShadow", BoxShadows.Parse("0 0 22 2 #5500D9EA"));
        darkTheme.Add("DalnetoProviderShadow", BoxShadows.Parse("0 0 7 1 #5500D9EA"));
        // The dark variant makes the card shadow fully transparent instead of removing the key.
        // Lookups of DalnetoCardShadow therefore still resolve in dark mode.
        darkTheme.Add("DalnetoCardShadow", BoxShadows.Parse("0 0 0 0 Transparent"));
        darkTheme.AddDeferred("DalnetoProviderRule", TokenBrushes.DarkProviderRule);
        darkTheme.AddDeferred("DalnetoProviderNotice", TokenBrushes.DarkProviderNotice);
        resources.ThemeDictionaries.Add(ThemeVariant.Dark, darkTheme);

        // Both variant dictionaries are complete at this point. This assignment happens before the
        // first style is added.
        app.Resources = resources;

        // The theme is built with the service provider passed to Populate and is added to
        // app.Styles ahead of every Dalneto rule.
        var fluentTheme = new FluentTheme(serviceProvider);
        // The Fluent accent is set per variant, so Fluent-drawn parts not restyled below, such as
        // selection indicators, also follow the variant. This is a separate Color value from the
        // DalnetoAccent token.
        fluentTheme.Palettes.Add(ThemeVariant.Light, new ColorPaletteResources { Accent = Color.FromUInt32(4278746503u) });
        fluentTheme.Palettes.Add(ThemeVariant.Dark, new ColorPaletteResources { Accent = Color.FromUInt32(4278248690u) });
        app.Styles.Add(fluentTheme);

        // ComboBoxes are at least 44 units tall with vertically centred content. Their colours
        // come from token keys, so they follow the active variant. The 12-unit corner radius and
        // 1-unit border match the Button and TextBox rules.
        app.Styles.Add(new Style(s => s.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 44.0),
                new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoText")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12.0)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoInset")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DalnetoBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0)
            }
        });
        // Support buttons stretch across their container, and their content is aligned to the left
        // edge.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("support"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoSupport")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DalnetoSupportBorder")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoText")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14.0))
            }
        });
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("support").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoNavHover")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DalnetoText"))
            }
        });
        // Every window uses the Inter font, loaded from an embedded avares resource, at size 14 in
        // the DalnetoText colour. FontFamily, FontSize and Foreground are inherited properties, so
        // controls inside take these values unless a rule of their own sets them.
        app.Styles.Add(new Style(s => s.OfType<Window>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("avares://Avalonia.Fonts.Inter/Assets#Inter")),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoText"))
            }
        });
        // This is the base look for every Button; class rules added later override it for the same
        // properties. Durations are in 100-nanosecond ticks: 1,400,000 ticks is 140 ms for the
        // background fade, and 1,200,000 ticks is 120 ms for opacity and transform. The explicit
        // scale(1) gives the transform transition a starting value, so the pressed rule's
        // scale(0.98) is animated rather than applied abruptly.
        app.Styles.Add(new Style(s => s.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoText")),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoSurface")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DalnetoBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12.0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16.0, 12.0, 16.0, 12.0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = TemplatedControl.BackgroundProperty,
                        Duration = TimeSpan.FromTicks(1400000L)
                    },
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromTicks(1200000L)
                    },
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromTicks(1200000L)
                    }
                })
            }
        });
        // While the pointer holds a button down, it shrinks to 98 percent of its size. With the
        // base rule's 120 ms transform transition, the change eases in on press and eases back out
        // on release.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class(":pressed"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.98)"))
            }
        });
        // Hover colours are set on the ContentPresenter inside the button template, not on the
        // Button's own Background. Per-class hover rules for the same presenter properties are
        // added later, so they replace this general one.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoHover")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("DalnetoBorder"))
            }
        });
        // Disabled buttons take the disabled fill and text tokens. The step and quiet disabled
        // rules added later replace the background and border thickness. Neither of them sets
        // Foreground, so their text still uses DalnetoDisabledText from this rule.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoDisabled")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("DalnetoBorder")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DalnetoDisabledText"))
            }
        });
        // Primary buttons are filled with the accent colour, use semibold text, and drop their
        // border by setting its thickness to zero. They override the base Button values because
        // this rule comes after it.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoAccent")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoOnAccent")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0))
            }
        });
        // Hovering a primary button changes its fill to the accent hover token and keeps the
        // on-accent text colour. It does not fall back to the general hover colours.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoAccentHover")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DalnetoOnAccent"))
            }
        });
        // Connect buttons use the selected token as their resting fill, with no border and
        // semibold text.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("connect"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoSelected")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoText")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        // On hover, connect buttons fall back to the general hover fill, while their text stays in
        // DalnetoText.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("connect").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoHover")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DalnetoText"))
            }
        });
        // Selectors.Or lets one rule match buttons with either class. Both get an inset fill, no
        // border, a 9-unit radius, zero padding and content centred on both axes.
        app.Styles.Add(new Style(s => Selectors.Or(s.OfType<Button>().Class("step"), s.OfType<Button>().Class("quick-theme")))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoInset")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9.0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0.0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Quick-theme buttons get a fixed 38 by 36 size. A zero MinHeight keeps any minimum height
        // from pushing them taller than 36.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("quick-theme"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 38.0),
                new Setter(Layoutable.HeightProperty, 36.0),
                new Setter(Layoutable.MinHeightProperty, 0.0),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoMuted"))
            }
        });
        // Matches only buttons carrying both classes. Because it comes after the quick-theme rule,
        // the accent fill and on-accent text replace the inset fill and the muted text.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("quick-theme").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoAccent")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoOnAccent"))
            }
        });
        // Hovering a selected quick-theme button shows the accent hover fill rather than the
        // general hover colour. This matters because the general hover rule would otherwise
        // replace the accent on the presenter.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("quick-theme").Class("selected").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoAccentHover")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DalnetoOnAccent"))
            }
        });
        // Placed after the general disabled rule, so a disabled step button keeps its inset fill
        // and zero border instead of the disabled fill. Opacity is set on the presenter, which
        // fades the whole visible button to 35 percent.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("step").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoInset")),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(Visual.OpacityProperty, 0.35)
            }
        });
        // Nav buttons sit on the sidebar colour with no border. They stretch full width with
        // content aligned left, and use 13-unit text.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("nav"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoSidebar")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoNavText")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14.0, 15.0, 14.0, 15.0)),
                new Setter(TemplatedControl.FontSizeProperty, 13.0)
            }
        });
        // An active nav item uses the accent as its text colour, not DalnetoOnAccent, because its
        // background is the nav active token and not the accent fill.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("nav").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoNavActive")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoAccent"))
            }
        });
        // This also matches active nav items. While hovered, an active item shows the nav hover
        // fill and DalnetoText instead of its active fill and accent text.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("nav").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoNavHover")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DalnetoText"))
            }
        });
        // The transparent background is a fixed brush rather than a token, so unselected mode
        // buttons look the same in both variants apart from their muted text.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("mode"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoMuted")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(18.0, 9.0, 18.0, 9.0)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        });
        // Auto-select buttons use the inset fill with normal text and a 1-unit border.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("auto-select"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoInset")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoText")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0))
            }
        });
        // A selected mode button rests on the selected token fill with normal text. This rule
        // comes after the plain mode rule, so it replaces the transparent background.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("mode").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoSelected")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoText"))
            }
        });
        // Hovering a selected mode button switches it to the accent hover fill with on-accent
        // text, which differs from its resting selected look. Unselected mode buttons fall back to
        // the general hover rule.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("mode").Class("selected").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoAccentHover")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DalnetoOnAccent"))
            }
        });
        // Power buttons draw a 1-unit border, and both their fill and border come from the power
        // tokens.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("power"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoPower")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DalnetoPowerBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0))
            }
        });
        // Adding the connected class switches both the fill and the border to the connected power
        // tokens.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("power").Class("connected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoPowerConnected")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DalnetoPowerConnectedBorder"))
            }
        });
        // Hovering any power button shows the connected fill and border, whether or not the
        // connected class is present.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("power").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoPowerConnected")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("DalnetoPowerConnectedBorder"))
            }
        });
        // Every TextBlock in the app wraps by default. A layout that needs single-line text has to
        // set TextWrapping itself.
        app.Styles.Add(new Style(s => s.OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });
        // Muted text is smaller, at 12 units, and uses the muted token. It comes after the base
        // TextBlock rule and leaves wrapping on.
        app.Styles.Add(new Style(s => s.OfType<TextBlock>().Class("muted"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DalnetoMuted")),
                new Setter(TextBlock.FontSizeProperty, 12.0)
            }
        });
        // Cards get a 16-unit radius and a 1-unit border. The shadow is set explicitly to an empty
        // transparent one; this rule does not read the DalnetoCardShadow token.
        app.Styles.Add(new Style(s => s.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("DalnetoSurface")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(16.0)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("DalnetoBorder")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 0 0 Transparent"))
            }
        });
        // At 2,000,000 ticks, the status background fades over 200 ms. When the connected class is
        // added or removed, the change between the inset and selected fills is animated.
        app.Styles.Add(new Style(s => s.OfType<Border>().Class("status"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("DalnetoInset")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = Border.BackgroundProperty,
                        Duration = TimeSpan.FromTicks(2000000L)
                    }
                })
            }
        });
        // Connected status borders use the selected fill, and the transition on the base status
        // rule animates the change.
        app.Styles.Add(new Style(s => s.OfType<Border>().Class("status").Class("connected"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("DalnetoSelected"))
            }
        });
        // Text boxes share the inset fill, border and 12-unit corner radius of combo boxes. Their
        // padding is 13 units horizontally and 11 vertically.
        app.Styles.Add(new Style(s => s.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoText")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12.0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13.0, 11.0, 13.0, 11.0)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoInset")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DalnetoBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0)
            }
        });
        // Every list item stretches its content to full width, is at least 66 units tall, has
        // 13-unit rounded corners, and leaves a 5-unit gap below it.
        app.Styles.Add(new Style(s => s.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Visual.ClipToBoundsProperty, true),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12.0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 0.0, 5.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(13.0)),
                new Setter(Layoutable.MinHeightProperty, 66.0)
            }
        });
        // The selected fill is set on the item itself, and the next rule sets it on the template's
        // presenter as well.
        app.Styles.Add(new Style(s => s.OfType<ListBoxItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DalnetoSelected"))
            }
        });
        app.Styles.Add(new Style(s => s.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoSelected"))
            }
        });
        // Hovering an item that is not selected shows the general hover fill on its presenter.
        app.Styles.Add(new Style(s => s.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoHover"))
            }
        });
        // This comes after both the selected and hover rules, so when both pseudo-classes hold it
        // wins. For example, a hovered selected item shows DalnetoSelectedHover rather than
        // DalnetoHover.
        app.Styles.Add(new Style(s => s.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DalnetoSelectedHover"))
            }
        });
        // Inside a window with the reduced-motion class, an empty Transitions collection replaces
        // the base button transitions, because this rule comes later. The pressed scale and the
        // hover colours still change, but they apply at once.
        app.Styles.Add(new Style(s => s.OfType<Window>().Class("reduced-motion").Descendant().OfType<Button>())
        {
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions())
            }
        });
        // Turns off the 200 ms background fade of status borders in a reduced-motion window in the
        // same way.
        app.Styles.Add(new Style(s => s.OfType<Window>().Class("reduced-motion").Descendant().OfType<Border>().Class("status"))
        {
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions())
            }
        });
        // State dots default to the idle token. The connected and connecting rules below replace
        // the fill, and if both classes are present, connecting wins because its rule is added
        // last.
        app.Styles.Add(new Style(s => s.OfType<Ellipse>().Class("state-dot"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, new DynamicResourceExtension("DalnetoStateIdle"))
            }
        });
        app.Styles.Add(new Style(s => s.OfType<Ellipse>().Class("state-dot").Class("connected"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, new DynamicResourceExtension("DalnetoStateConnected"))
            }
        });
        app.Styles.Add(new Style(s => s.OfType<Ellipse>().Class("state-dot").Class("connecting"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, new DynamicResourceExtension("DalnetoStateConnecting"))
            }
        });
        // Added after every other button presenter rule above it, so a keyboard-focused button
        // shows a 2-unit accent border even while hovered or carrying a class.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class(":focus-visible").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("DalnetoAccent")),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(2.0))
            }
        });
        // Text boxes and combo boxes get their focus border on the control itself, not on a
        // template part, with the same accent colour and 2-unit thickness as buttons.
        app.Styles.Add(new Style(s => Selectors.Or(s.OfType<TextBox>().Class(":focus-visible"), s.OfType<ComboBox>().Class(":focus-visible")))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DalnetoAccent")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2.0))
            }
        });
        // These style sheets are added between the focus rules and the "quiet" rules.
        // Their place in the list decides which same-specificity setters they override and which
        // override them.
        app.Styles.Add((IStyle)Welvifen.StyleSheets.BuildNavigationStyles(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(serviceProvider)));
        // Like the navigation sheet, the window sheet gets a new root service provider created
        // from the one passed to Populate.
        app.Styles.Add((IStyle)Welvifen.StyleSheets.BuildWindowStyles(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(serviceProvider)));
        // Quiet buttons are placed after the generic button rules and both sheets, so they end up
        // transparent with no border. They get 3-unit vertical padding and a 24-unit minimum
        // height.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("quiet"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0.0, 3.0, 0.0, 3.0)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoMuted")),
                new Setter(Layoutable.MinHeightProperty, 24.0)
            }
        });
        // The presenter background is kept transparent so that the general hover fill never shows;
        // only the text changes, to the accent colour.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("quiet").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("DalnetoAccent"))
            }
        });
        // A disabled quiet button stays transparent instead of taking the disabled fill, and it
        // fades to half opacity.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("quiet").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(Visual.OpacityProperty, 0.5)
            }
        });
        // Items inside a ListBox with the locations class are more compact than the general list
        // item rule above. They have a 56-unit minimum height, 10-unit padding, a 4-unit gap and a
        // 9-unit radius. Because this rule comes later, these values win.
        app.Styles.Add(new Style(s => s.OfType<ListBox>().Class("locations").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 56.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10.0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 0.0, 4.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9.0))
            }
        });
        // An unselected favourite star uses the faint token, so it follows the variant.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("favorite-star"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DalnetoFaint"))
            }
        });
        // The selected star colour is a fixed brush rather than a token, so it is the same in
        // light and dark mode.
        app.Styles.Add(new Style(s => s.OfType<Button>().Class("favorite-star").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4292653646u))
            }
        });
        // In a window with the high-contrast class, any descendant control named
        // ConnectionGridEffect is hidden. Is<Control> matches that name whatever the control's
        // concrete type is.
        app.Styles.Add(new Style(s => s.OfType<Window>().Class("high-contrast").Descendant().Is<Control>().Name("ConnectionGridEffect"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false)
            }
        });
        // This last style sheet is added after every rule above, so it wins any tie in
        // specificity with them.
        app.Styles.Add((IStyle)Welvifen.StyleSheets.BuildReferenceStyles(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(serviceProvider)));
    }
}
