/*
 * Builds the application's reference look into an Avalonia Styles collection. It first registers
 * two control themes as deferred entries in that collection's resource dictionary, then adds an
 * ordered series of styles matched by control type, class, name and pseudo-class. Most colors are
 * dynamic resource references, so they follow whatever brushes the resource tree supplies; the two
 * themes are fetched once by direct lookup. Many rules reach into named template parts produced by
 * the template builder methods, which are wired in through Deferred. Among matching styles of
 * equal priority that set the same property, the one added later wins, so the order of the Add
 * calls is part of the behavior. The private helpers at the end compose the selector prefixes that
 * recur throughout.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
namespace Welvifen;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public partial class StyleSheets
    {
        /// <summary>
        /// All styles go into one collection in call order, so inserting a rule in a different
        /// place can change which setter wins. The serviceProvider passed here is captured and
        /// handed to every theme and template builder.
        /// </summary>
        public static void PopulateReferenceStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // The cast throws InvalidCastException if the collection's Resources is some other
            // IResourceDictionary implementation, because AddDeferred is called as a
            // ResourceDictionary member.
            var resources = (ResourceDictionary)styles.Resources;
            // Both theme entries must be registered before the StaticResource calls below. A
            // lookup that ran first would find no entry, and its setter would receive null.
            resources.AddDeferred("WelvifenButtonTheme", Deferred(TemplateBuilders.BuildButtonTheme, serviceProvider));
            resources.AddDeferred("WelvifenLocationItemTheme", Deferred(TemplateBuilders.BuildLocationItemTheme, serviceProvider));

            // The theme key is resolved once, when this style is built, and is not tracked
            // afterwards. Replacing "WelvifenButtonTheme" in the dictionary later does not reach
            // buttons that were already styled.
            styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters = { new Setter(StyledElement.ThemeProperty, StaticResource(resources, "WelvifenButtonTheme")) }
            });

            // Targets the template's PART_ContentPresenter rather than the Button's own
            // Background, so only a template that has a presenter by that name is affected.
            styles.Add(new Style(x => ContentPart(x.OfType<Button>().Class(":pressed")))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Resource("DalnetoSelectedHover")),
                    new Setter(ContentPresenter.ForegroundProperty, Resource("DalnetoText"))
                }
            });

            // Disabled colors go on the same presenter part as the pressed rule above.
            styles.Add(new Style(x => ContentPart(x.OfType<Button>().Class(":disabled")))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Resource("DalnetoDisabled")),
                    new Setter(ContentPresenter.ForegroundProperty, Resource("DalnetoDisabledText"))
                }
            });

            // Clears the presenter background and border for location-action and nav buttons,
            // whose own templates paint their surfaces through named Border parts instead.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    ContentPart(((Selector?)null).OfType<Button>().Class("location-action")),
                    ContentPart(((Selector?)null).OfType<Button>().Class("nav"))),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0))
                }
            });

            // Repeats the previous rule's values under each interaction state, so these buttons
            // keep a transparent, borderless presenter while hovered, pressed, disabled or
            // keyboard-focused. This also holds against the pressed and disabled rules added
            // earlier.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    ContentPart(((Selector?)null).OfType<Button>().Class("location-action").Class(":pointerover")),
                    ContentPart(((Selector?)null).OfType<Button>().Class("location-action").Class(":pressed")),
                    ContentPart(((Selector?)null).OfType<Button>().Class("location-action").Class(":disabled")),
                    ContentPart(((Selector?)null).OfType<Button>().Class("location-action").Class(":focus-visible")),
                    ContentPart(((Selector?)null).OfType<Button>().Class("nav").Class(":pointerover")),
                    ContentPart(((Selector?)null).OfType<Button>().Class("nav").Class(":pressed")),
                    ContentPart(((Selector?)null).OfType<Button>().Class("nav").Class(":disabled")),
                    ContentPart(((Selector?)null).OfType<Button>().Class("nav").Class(":focus-visible"))),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0))
                }
            });

            // These are the base card background and shadow. The high-contrast rules further down
            // replace both for cards inside a window carrying that class.
            styles.Add(new Style(x => x.OfType<Border>().Class("reference-card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoPanel")),
                    new Setter(Border.BoxShadowProperty, Resource("DalnetoCardShadow"))
                }
            });

            // With MinHeight 49 and a vertical padding of 14 on each side, a nav button at its
            // minimum height leaves 49 − 28 = 21 px for content. The whole template is replaced by
            // the output of BuildNavTemplate.
            styles.Add(new Style(x => x.OfType<Button>().Class("nav"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 15d),
                    new Setter(Layoutable.MinHeightProperty, 49d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 14, 16, 14)),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = Deferred(TemplateBuilders.BuildNavTemplate, serviceProvider) })
                }
            });

            // The rail is tinted only when a nav button carries both "nav" and "active". The part
            // names used in these selectors must match the names the nav template builder assigns.
            // A selector that names a missing part matches nothing and raises no error.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<Button>().Class("nav").Class("active"), "NavRail"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoAccent")) }
            });

            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<Button>().Class("nav").Class(":pointerover"), "NavSurface"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoNavHover")) }
            });

            // Keyboard focus draws a 1 px accent border on NavSurface, and hover recolors the same
            // Border's background, so the two states can show at once.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<Button>().Class("nav").Class(":focus-visible"), "NavSurface"))
            {
                Setters =
                {
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.BorderBrushProperty, Resource("DalnetoAccent"))
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("reference-support"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 16, 12, 16))
                }
            });

            // The border thickness is fixed at 1 in the base state with a transparent brush. The
            // selected rule below changes only the brush, so selecting a quick-theme button
            // recolors it without changing its 44×34 size or shifting content.
            styles.Add(new Style(x => x.OfType<Button>().Class("quick-theme"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(Layoutable.WidthProperty, 44d),
                    new Setter(Layoutable.HeightProperty, 34d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent)
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("quick-theme").Class("selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("DalnetoSelected")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoText")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("DalnetoAccent"))
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("palette-trigger"))
            {
                Setters = { new Setter(TemplatedControl.BorderBrushProperty, Resource("DalnetoBorder")) }
            });

            // The 1 px top and bottom margins put two adjacent options 2 px apart. As with
            // quick-theme, the border stays 1 px and only its brush changes when "selected" is
            // added.
            styles.Add(new Style(x => x.OfType<Button>().Class("palette-option"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 9, 10, 9)),
                    new Setter(Layoutable.MinHeightProperty, 40d),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6))
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("palette-option").Class("selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("DalnetoSelected")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("DalnetoAccent"))
                }
            });

            // Mode buttons get a transparent 1 px border so that the selected rule can switch just
            // the brush to the accent color.
            styles.Add(new Style(x => x.OfType<Button>().Class("mode"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 8, 20, 8)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d)
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("mode").Class("selected"))
            {
                Setters = { new Setter(TemplatedControl.BorderBrushProperty, Resource("DalnetoAccent")) }
            });

            // The template is replaced by BuildLocationActionTemplate. The ActionSurface rules
            // below depend on that template providing a Border with this name.
            styles.Add(new Style(x => x.OfType<Button>().Class("location-action"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Layoutable.MinHeightProperty, 44d),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("DalnetoBorder")),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoMuted")),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = Deferred(TemplateBuilders.BuildLocationActionTemplate, serviceProvider) })
                }
            });

            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<Button>().Class("location-action").Class(":pointerover"), "ActionSurface"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoHover")) }
            });

            // Keyboard focus thickens the ActionSurface border to 2 px in the accent color. The
            // 140 ms brush transition added further down animates the color change.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<Button>().Class("location-action").Class(":focus-visible"), "ActionSurface"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, Resource("DalnetoAccent")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2))
                }
            });

            // Opacity here applies to the whole button, so the template, icon and text all render
            // at half strength when disabled.
            styles.Add(new Style(x => x.OfType<Button>().Class("location-action").Class(":disabled"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.5) }
            });

            // Matching is by Name, so any CheckBox named FavoritesOnly receives the switch
            // template and the hand cursor, wherever it appears.
            styles.Add(new Style(x => x.OfType<CheckBox>().Name("FavoritesOnly"))
            {
                Setters =
                {
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = Deferred(TemplateBuilders.BuildFavoritesSwitchTemplate, serviceProvider) })
                }
            });

            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<CheckBox>().Name("FavoritesOnly").Class(":checked"), "SwitchTrack"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoSelected")) }
            });

            // Checking slides the thumb from its template alignment to the right edge of its
            // container and fills it with the accent brush.
            styles.Add(new Style(x => TemplatePart<Ellipse>(x.OfType<CheckBox>().Name("FavoritesOnly").Class(":checked"), "SwitchThumb"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                    new Setter(Shape.FillProperty, Resource("DalnetoAccent"))
                }
            });

            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<CheckBox>().Name("FavoritesOnly").Class(":pointerover"), "FavoriteFilterSurface"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoHover")) }
            });

            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<CheckBox>().Name("FavoritesOnly").Class(":focus-visible"), "FavoriteFilterSurface"))
            {
                Setters = { new Setter(Border.BorderBrushProperty, Resource("DalnetoAccent")) }
            });

            // The theme is the object fetched once from the dictionary by StaticResource; the
            // Template setter in the same style supplies the item's template. LocationItem limits
            // this to items under a ListBox with the "locations" class.
            styles.Add(new Style(x => LocationItem(x))
            {
                Setters =
                {
                    new Setter(StyledElement.ThemeProperty, StaticResource(resources, "WelvifenLocationItemTheme")),
                    new Setter(Layoutable.MinHeightProperty, 52d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 9, 10, 9)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = Deferred(TemplateBuilders.BuildLocationItemTemplate, serviceProvider) })
                }
            });

            // A selected item gets the selected background and a 1 px border. The brush for that
            // border comes from other rules, such as the focus rule below.
            styles.Add(new Style(x => TemplatePart<Border>(LocationItem(x).Class(":selected"), "LocationSurface"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoSelected")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1))
                }
            });

            styles.Add(new Style(x => TemplatePart<Border>(LocationItem(x).Class(":selected"), "LocationRail"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoAccent")) }
            });

            // Both this rule and the selected rule above match a hovered selected item. The
            // hover-on-selected rule added further down sets the background that actually shows in
            // that case.
            styles.Add(new Style(x => TemplatePart<Border>(LocationItem(x).Class(":pointerover"), "LocationSurface"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoHover")) }
            });

            styles.Add(new Style(x => TemplatePart<Border>(LocationItem(x).Class(":focus-visible"), "LocationSurface"))
            {
                Setters = { new Setter(Border.BorderBrushProperty, Resource("DalnetoAccent")) }
            });

            // A second favorite-star rule further down adds the 32×32 size; the two rules set
            // different properties and do not conflict.
            styles.Add(new Style(x => x.OfType<Button>().Class("favorite-star"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoText")) }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("favorite-star").Class("selected"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoFavorite")) }
            });

            styles.Add(new Style(x => x.OfType<TextBlock>().Class("location-ping"))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, Resource("DalnetoMuted")) }
            });

            // Slow pings get their own color and semibold weight on top of the base location-ping
            // color.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("location-ping").Class("slow"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Resource("DalnetoPingSlow")),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
                }
            });

            // This rule is added after the base reference-card rule and sets the same property, so
            // inside a high-contrast window it replaces the panel background with the surface
            // brush.
            styles.Add(new Style(x => HighContrast(x).OfType<Border>().Class("reference-card"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoSurface")) }
            });

            // In a high-contrast window, a Border named PowerGlow is hidden entirely rather than
            // recolored.
            styles.Add(new Style(x => HighContrast(x).OfType<Border>().Name("PowerGlow"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });

            // This rule is added after the base location-action rule, so for a button with both
            // classes these three values replace the transparent background, border brush and
            // muted foreground set there.
            styles.Add(new Style(x => x.OfType<Button>().Class("location-action").Class("auto-select"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("DalnetoSelected")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("DalnetoPowerBorder")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoAccent"))
                }
            });

            // Trace for a hovered auto-select button: the general hover rule sets ActionSurface to
            // DalnetoHover, and this later rule then sets DalnetoSelectedHover and an accent
            // border.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<Button>().Class("location-action").Class("auto-select").Class(":pointerover"), "ActionSurface"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoSelectedHover")),
                    new Setter(Border.BorderBrushProperty, Resource("DalnetoAccent"))
                }
            });

            // Pressing dims ActionSurface to 0.88 opacity. The 80 ms opacity transition below
            // makes this a short fade rather than a jump.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<Button>().Class("location-action").Class(":pressed"), "ActionSurface"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoSelectedHover")),
                    new Setter(Visual.OpacityProperty, 0.88)
                }
            });

            // While pressed, these buttons render at scale(1), their normal size, whatever scale
            // other sources assign to the pressed state.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    ((Selector?)null).OfType<Button>().Class("location-action").Class(":pressed"),
                    ((Selector?)null).OfType<Button>().Class("subscription-summary").Class(":pressed")),
                Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")) }
            });

            // The transitions belong to the ActionSurface Border, so only its border brush and
            // opacity animate. Background changes on it switch instantly.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<Button>().Class("location-action"), "ActionSurface"))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(140) },
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(80) }
                    })
                }
            });

            // Location items animate only their border brush, over 140 ms, for example when
            // keyboard focus moves onto an item.
            styles.Add(new Style(x => TemplatePart<Border>(LocationItem(x), "LocationSurface"))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(140) }
                    })
                }
            });

            // Disabled location items fade the whole item to 0.55 opacity.
            styles.Add(new Style(x => LocationItem(x).Class(":disabled"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.55) }
            });

            // Trace for an item that is selected and hovered: the selected rule sets
            // DalnetoSelected, the hover rule sets DalnetoHover, and this rule, added last, sets
            // DalnetoSelectedHover, which is what shows.
            styles.Add(new Style(x => TemplatePart<Border>(LocationItem(x).Class(":selected").Class(":pointerover"), "LocationSurface"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoSelectedHover")) }
            });

            // A pressed item uses the same color as a hovered selected one.
            styles.Add(new Style(x => TemplatePart<Border>(LocationItem(x).Class(":pressed"), "LocationSurface"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Resource("DalnetoSelectedHover")) }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("favorite-star"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 32d),
                    new Setter(Layoutable.HeightProperty, 32d)
                }
            });

            // These transitions animate the presenter's background and border brush over 140 ms
            // when a subscription-summary button changes state.
            styles.Add(new Style(x => ContentPart(x.OfType<Button>().Class("subscription-summary")))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = ContentPresenter.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(140) },
                        new BrushTransition { Property = ContentPresenter.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(140) }
                    })
                }
            });

            // On hover and press the presenter stays transparent, and only the text turns to the
            // accent color.
            styles.Add(new Style(x => ContentPart(x.OfType<Button>().Class("subscription-summary").Class(":pointerover")))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.ForegroundProperty, Resource("DalnetoAccent"))
                }
            });

            styles.Add(new Style(x => ContentPart(x.OfType<Button>().Class("subscription-summary").Class(":pressed")))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.ForegroundProperty, Resource("DalnetoAccent"))
                }
            });

            // Focus and disabled states keep the presenter transparent but leave the foreground to
            // other rules.
            styles.Add(new Style(x => ContentPart(x.OfType<Button>().Class("subscription-summary").Class(":focus-visible")))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });

            styles.Add(new Style(x => ContentPart(x.OfType<Button>().Class("subscription-summary").Class(":disabled")))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });

            // This rule is added after the three transition rules it targets. Inside a window with
            // the "reduced-motion" class, it replaces each of their transition sets with an empty
            // one, so state changes there apply instantly.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    TemplatePart<Border>(ReducedMotion(null).OfType<Button>().Class("location-action"), "ActionSurface"),
                    TemplatePart<Border>(LocationItem(ReducedMotion(null)), "LocationSurface"),
                    ContentPart(ReducedMotion(null).OfType<Button>().Class("subscription-summary"))),
                Setters = { new Setter(Animatable.TransitionsProperty, new Transitions()) }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("power"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoText")) }
            });

            // Adding "connected" switches the power button's foreground from the text brush to the
            // connected ink brush.
            styles.Add(new Style(x => x.OfType<Button>().Class("power").Class("connected"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoPowerConnectedInk")) }
            });

            // A shadow with zero offset, blur and spread in a transparent color draws nothing.
            // Together with the earlier high-contrast card rule, cards lose both the panel
            // background and the card shadow.
            styles.Add(new Style(x => HighContrast(x).OfType<Border>().Class("reference-card"))
            {
                Setters = { new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 0 0 Transparent")) }
            });

            styles.Add(new Style(x => HighContrast(x).OfType<Border>().Name("HomeProviderGlow"))
            {
                Setters = { new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 0 0 Transparent")) }
            });

            // In a high-contrast window, the HomeProviderInfo border loses its fill.
            styles.Add(new Style(x => HighContrast(x).OfType<Border>().Name("HomeProviderInfo"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) }
            });

            // Removes the focus adorner on location items. Keyboard focus on them is shown instead
            // by the LocationSurface border brush and thickness rules.
            styles.Add(new Style(x => LocationItem(x))
            {
                Setters = { new Setter(Control.FocusAdornerProperty, null) }
            });

            // This covers the presenter in the plain, hovered, pressed and selected states, so
            // these rules never color a presenter of a location item in any of them. Only the
            // LocationSurface and LocationRail parts are colored by the earlier rules.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    ContentPart(LocationItem(null)),
                    ContentPart(LocationItem(null).Class(":pointerover")),
                    ContentPart(LocationItem(null).Class(":pressed")),
                    ContentPart(LocationItem(null).Class(":selected")),
                    ContentPart(LocationItem(null).Class(":selected").Not(y => y.Class(":focus"))),
                    ContentPart(LocationItem(null).Class(":selected").Class(":pointerover")),
                    ContentPart(LocationItem(null).Class(":selected").Class(":pressed"))),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.ForegroundProperty, Resource("DalnetoText"))
                }
            });

            // Combined with the earlier focus rule, which sets the accent brush, keyboard focus
            // gives an item a 1 px accent border.
            styles.Add(new Style(x => TemplatePart<Border>(LocationItem(x).Class(":focus-visible"), "LocationSurface"))
            {
                Setters = { new Setter(Border.BorderThicknessProperty, new Thickness(1)) }
            });

            // These brushes apply to every TextBox reached by this collection, not only those with
            // a particular class.
            styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TextBox.CaretBrushProperty, Resource("DalnetoAccent")),
                    new Setter(TextBox.SelectionBrushProperty, Resource("DalnetoSelectedHover")),
                    new Setter(TextBox.SelectionForegroundBrushProperty, Resource("DalnetoText")),
                    new Setter(TextBox.PlaceholderForegroundProperty, Resource("DalnetoFaint"))
                }
            });

            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    ((Selector?)null).OfType<TextBox>().Class(":pointerover"),
                    ((Selector?)null).OfType<TextBox>().Class(":focus")),
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoText")) }
            });

            // PART_BorderElement is the Border part of the TextBox template that these rules
            // recolor. Hovered fields get the inset fill with the field border brush.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<TextBox>().Class(":pointerover"), "PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoInset")),
                    new Setter(Border.BorderBrushProperty, Resource("DalnetoFieldBorder"))
                }
            });

            // A focused field keeps the inset fill and switches to a 1 px accent border.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<TextBox>().Class(":focus"), "PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoInset")),
                    new Setter(Border.BorderBrushProperty, Resource("DalnetoAccent")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1))
                }
            });

            // Disabled fields use the disabled fill with the ordinary border brush.
            styles.Add(new Style(x => TemplatePart<Border>(x.OfType<TextBox>().Class(":disabled"), "PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoDisabled")),
                    new Setter(Border.BorderBrushProperty, Resource("DalnetoBorder"))
                }
            });

            // CheckedEnabled excludes disabled boxes, so a disabled checked box keeps whatever
            // colors its template or other rules give it.
            styles.Add(new Style(x => TemplatePart<Border>(CheckedEnabled(x), "NormalRectangle"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoAccent")),
                    new Setter(Border.BorderBrushProperty, Resource("DalnetoAccent"))
                }
            });

            // Hovering or pressing a checked, enabled box moves both the fill and the border of
            // NormalRectangle to the accent hover brush.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    TemplatePart<Border>(CheckedEnabled(null).Class(":pointerover"), "NormalRectangle"),
                    TemplatePart<Border>(CheckedEnabled(null).Class(":pressed"), "NormalRectangle")),
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("DalnetoAccentHover")),
                    new Setter(Border.BorderBrushProperty, Resource("DalnetoAccentHover"))
                }
            });

            // The check glyph is filled with the on-accent brush in all three states, so it stays
            // readable on the accent fills above.
            styles.Add(new Style
            {
                Selector = Selectors.Or(
                    TemplatePart<Path>(CheckedEnabled(null), "CheckGlyph"),
                    TemplatePart<Path>(CheckedEnabled(null).Class(":pointerover"), "CheckGlyph"),
                    TemplatePart<Path>(CheckedEnabled(null).Class(":pressed"), "CheckGlyph")),
                Setters = { new Setter(Shape.FillProperty, Resource("DalnetoOnAccent")) }
            });

            // MaxWidth 340 includes the padding and the border, so text gets at most 340 − 12 − 12
            // − 1 − 1 = 314 px of width.
            styles.Add(new Style(x => x.OfType<ToolTip>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Resource("DalnetoInset")),
                    new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoText")),
                    new Setter(TemplatedControl.BorderBrushProperty, Resource("DalnetoFieldBorder")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 9, 12, 9)),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(Layoutable.MaxWidthProperty, 340d)
                }
            });

            // This wrapping makes long text break at that 314 px limit instead of running past the
            // tooltip's maximum width.
            styles.Add(new Style(x => x.OfType<ToolTip>().Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) }
            });
        }

        /// <summary>
        /// A dynamic reference is resolved against the styled element's resource tree and follows
        /// later changes to the keyed resource. The two StaticResource lookups, by contrast, are
        /// taken only once.
        /// </summary>
        private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

        /// <summary>
        /// The bool result is ignored: a missing key yields null, and the setter then assigns null.
        /// The lookup runs while the style list is being built.
        /// </summary>
        private static object? StaticResource(IResourceNode resources, string key)
        {
            resources.TryGetResource(key, null, out var value);
            return value;
        }

        /// <summary>
        /// The provider handed in at resolve time is ignored. Each build uses the serviceProvider
        /// captured here, and the built object is passed through Result.
        /// </summary>
        private static Func<IServiceProvider?, object?> Deferred(Func<IServiceProvider, object> build, IServiceProvider serviceProvider)
            => _ => Result(build(serviceProvider));

        /// <summary>
        /// Template() restricts the match to elements inside the matched control's template, and
        /// only a ContentPresenter named PART_ContentPresenter qualifies.
        /// </summary>
        private static Selector ContentPart(Selector selector)
            => selector.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

        /// <summary>
        /// The type argument narrows the part by type as well as by name. A part with the right
        /// name but a different type, such as a Border where Path is expected, is not matched.
        /// </summary>
        private static Selector TemplatePart<T>(Selector selector, string name) where T : StyledElement
            => selector.Template().OfType<T>().Name(name);

        /// <summary>
        /// Descendant matches items at any depth under a ListBox with the "locations" class,
        /// including items of nested lists. A null argument starts a fresh selector.
        /// </summary>
        private static Selector LocationItem(Selector? selector)
            => selector.OfType<ListBox>().Class("locations").Descendant().OfType<ListBoxItem>();

        /// <summary>
        /// This matches elements anywhere inside a Window with the "high-contrast" class, not the
        /// window itself, so the rules react when that class is added to or removed from the
        /// window.
        /// </summary>
        private static Selector HighContrast(Selector? selector)
            => selector.OfType<Window>().Class("high-contrast").Descendant();

        /// <summary>
        /// This works the same way as HighContrast, keyed on the Window's "reduced-motion" class.
        /// </summary>
        private static Selector ReducedMotion(Selector? selector)
            => selector.OfType<Window>().Class("reduced-motion").Descendant();

        /// <summary>
        /// This matches a CheckBox that has the :checked pseudo-class and lacks :disabled. Callers
        /// append further pseudo-classes such as :pointerover to it.
        /// </summary>
        private static Selector CheckedEnabled(Selector? selector)
            => selector.OfType<CheckBox>().Class(":checked").Not(y => y.Class(":disabled"));
    }
