/*
 * Builds the navigation area's styles in code and adds them, in a fixed order, to a
 * caller-supplied Styles collection. Base styles come before the pointer-over, focus and selected
 * variants that adjust them. Expanders, disclosure toggles and scroll bars get templates from
 * builder methods of this partial class, wrapped in FuncControlTemplate. Colours come from
 * resource keys, so the brushes follow whatever resources are in scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace Welvifen;

/// <summary>Styles for the navigation area: provider buttons and cards, disclosure expanders, slim scroll bars and subscription buttons.</summary>
public static partial class NavigationStyles
{
    /// <summary>
    /// Wraps the key in a DynamicResourceExtension, so the brush is looked up when the style
    /// applies and updates if that resource later changes.
    /// </summary>
    static Setter Resource(AvaloniaProperty property, string key) => new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Builds a fresh immutable transparent brush; these setters use it to hide a background or
    /// border without removing it.
    /// </summary>
    static IBrush Clear() => new ImmutableSolidColorBrush(Colors.Transparent);

    /// <summary>
    /// Each call appends the full set again, so it should run once per Styles collection. Within
    /// that collection, the stateful styles are added after the base styles they modify.
    /// </summary>
    public static void Populate(Styles styles)
    {
        // Fixes icon buttons at a 30 by 30 square. Setting MinHeight to 0 stops a theme minimum
        // from stretching the square, and the zero padding leaves the icon centred in the whole
        // area.
        styles.Add(new Style(x => x.OfType<Button>().Class("provider-icon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 30d),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Title buttons stretch across their column and left-align their content, so they read as
        // plain text rather than as buttons.
        styles.Add(new Style(x => x.OfType<Button>().Class("provider-title"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            },
        });

        // This selector has no class, so every Expander within reach of these styles uses the
        // custom template.
        styles.Add(new Style(x => x.OfType<Expander>())
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Expander>(BuildExpanderTemplate)),
            },
        });

        styles.Add(new Style(x => x.OfType<ToggleButton>().Class("disclosure"))
        {
            Setters =
            {
                Resource(TemplatedControl.ForegroundProperty, "DalnetoText"),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>(BuildDisclosureTemplate)),
            },
        });

        // Template().OfType<Border>() reaches inside the toggle's template, so this hover colour
        // lands on the Border that the disclosure template creates.
        styles.Add(new Style(x => x.OfType<ToggleButton>().Class("disclosure").Class(":pointerover").Template().OfType<Border>())
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "DalnetoHover"),
            },
        });

        // The :focus-visible pseudo-class is set for keyboard focus, so the one-pixel accent
        // outline appears when tabbing but not on a mouse click.
        styles.Add(new Style(x => x.OfType<ToggleButton>().Class("disclosure").Class(":focus-visible").Template().OfType<Border>())
        {
            Setters =
            {
                Resource(Border.BorderBrushProperty, "DalnetoAccent"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });

        // Matches only a Path named DisclosureArrow in the Expander template. Turning it 180
        // degrees flips the arrow while the expander is open.
        styles.Add(new Style(x => x.OfType<Expander>().Class(":expanded").Template().OfType<Path>().Name("DisclosureArrow"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(180deg)")),
            },
        });

        // The two orientation pseudo-classes are combined with Or, so both kinds of scroll bar get
        // the zero minimum sizes and the same slim template.
        styles.Add(new Style(x => Selectors.Or(x.OfType<ScrollBar>().Class(":vertical"), x.OfType<ScrollBar>().Class(":horizontal")))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ScrollBar>(BuildScrollBarTemplate)),
            },
        });

        // Ten pixels across the cross axis; the length still follows the scroll viewer.
        styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":vertical"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 10d),
            },
        });

        styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":horizontal"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 10d),
            },
        });

        // Keeps the horizontal track unreversed, so a rising value moves the thumb to the right.
        styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":horizontal").Template().OfType<Track>())
        {
            Setters =
            {
                new Setter(Track.IsDirectionReversedProperty, false),
            },
        });

        // Hovering anywhere on the bar, not just the thumb, turns the thumb's inner Border to the
        // accent colour at full opacity.
        styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":pointerover").Template().OfType<Thumb>().Template().OfType<Border>())
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "DalnetoAccent"),
                new Setter(Visual.OpacityProperty, 1d),
            },
        });

        styles.Add(new Style(x => x.OfType<Border>().Class("provider-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Clear()),
                new Setter(Border.BorderBrushProperty, Clear()),
            },
        });

        styles.Add(new Style(x => x.OfType<Border>().Class("provider-card").Class(":pointerover"))
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "DalnetoHover"),
            },
        });

        // "selected" is a plain class that code must toggle. This style is added after the
        // pointer-over style, so a selected card keeps its selected colour while hovered.
        styles.Add(new Style(x => x.OfType<Border>().Class("provider-card").Class("selected"))
        {
            Setters =
            {
                Resource(Border.BackgroundProperty, "DalnetoSelected"),
                Resource(Border.BorderBrushProperty, "DalnetoBorder"),
            },
        });

        styles.Add(new Style(x => x.OfType<Button>().Class("subscription-action"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 32d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                Resource(TemplatedControl.ForegroundProperty, "DalnetoMuted"),
            },
        });

        // The hover background goes on the template's ContentPresenter, while the next style
        // changes the button's foreground to the accent colour.
        styles.Add(new Style(x => x.OfType<Button>().Class("subscription-action").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                Resource(ContentPresenter.BackgroundProperty, "DalnetoHover"),
            },
        });

        styles.Add(new Style(x => x.OfType<Button>().Class("subscription-action").Class(":pointerover"))
        {
            Setters =
            {
                Resource(TemplatedControl.ForegroundProperty, "DalnetoAccent"),
            },
        });

        // Choice buttons keep a transparent presenter on hover, which replaces the theme's hover
        // background.
        styles.Add(new Style(x => x.OfType<Button>().Class("subscription-choice").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Clear()),
            },
        });
    }
}
