/*
 * Builds control templates in code for an expander, a disclosure toggle button and a slim scroll
 * bar. Each builder creates the visual tree and registers its named parts in the given name scope,
 * where styles and the owning control can find them. FromParent wires template bindings from those
 * parts back to the owning control. The expander's header is a ToggleButton with the disclosure
 * class, and IsExpanded drives both that button's checked state and whether the content shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Welvifen;

public static partial class NavigationStyles
{
    /// <summary>
    /// Binds property on target to source on the templated parent; TwoWay also writes changes made
    /// on target back to the parent.
    /// </summary>
    static void FromParent(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source, BindingMode mode = BindingMode.OneWay)
        => target.Bind(property, new TemplateBinding(source) { Mode = mode }.ProvideValue());

    /// <summary>
    /// A full-width disclosure button (the header and the "DisclosureArrow" that turns when expanded)
    /// above the content, which shows only while the expander is open.
    /// </summary>
    private static Control BuildExpanderTemplate(Expander owner, INameScope scope)
    {
        var header = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        // Header and HeaderTemplate both feed the presenter, so any header object shows through
        // its template.
        FromParent(header, ContentPresenter.ContentProperty, HeaderedContentControl.HeaderProperty);
        FromParent(header, ContentPresenter.ContentTemplateProperty, HeaderedContentControl.HeaderTemplateProperty);
        // The path draws a downward chevron exactly 12 by 6, matching Width and Height, so
        // Stretch.None neither scales nor clips it; the centred origin lets a transform turn it in
        // place.
        var arrow = new Path
        {
            Name = "DisclosureArrow",
            Data = Geometry.Parse("M0 0L6 6L12 0"),
            StrokeThickness = 1.8,
            Width = 12,
            Height = 6,
            Stretch = Stretch.None,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = RelativePoint.Center,
        };
        // Registered by name so styles can select the DisclosureArrow part and turn it.
        scope.Register(arrow.Name, arrow);
        // The resource observable keeps the stroke following DalnetoMuted when resources change.
        arrow.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, arrow.GetResourceObservable("DalnetoMuted"));
        // Column 1 is the Auto column, which pins the arrow to the right while the header fills
        // the star column.
        Grid.SetColumn(arrow, 1);

        var toggle = new ToggleButton
        {
            Name = "ExpanderHeader",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 10),
            Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { header, arrow } },
        };
        toggle.Classes.Add("disclosure");
        scope.Register(toggle.Name, toggle);
        // TwoWay, so clicking the header opens or closes the expander, and setting IsExpanded
        // elsewhere updates the button.
        FromParent(toggle, ToggleButton.IsCheckedProperty, Expander.IsExpandedProperty, BindingMode.TwoWay);

        // PART_ContentPresenter is the name the templated control looks up for its presenter.
        var content = new ContentPresenter { Name = "PART_ContentPresenter", Margin = new Thickness(12, 6, 12, 10) };
        scope.Register(content.Name, content);
        FromParent(content, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        FromParent(content, ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
        // Hiding the content leaves a closed expander only as tall as its header.
        FromParent(content, Visual.IsVisibleProperty, Expander.IsExpandedProperty);

        // The toggle docks at the top, and the content, as the last child, fills the rest.
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(toggle, Dock.Top);
        root.Children.Add(toggle);
        root.Children.Add(content);
        return root;
    }

    /// <summary>A rounded Border around the content; the disclosure styles colour it on hover and focus.</summary>
    private static Control BuildDisclosureTemplate(ToggleButton owner, INameScope scope)
    {
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        scope.Register(presenter.Name, presenter);
        FromParent(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
        FromParent(presenter, ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
        // Alignments are passed through so stretched content, such as the expander's header grid,
        // can span the full width.
        FromParent(presenter, ContentPresenter.HorizontalContentAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
        FromParent(presenter, ContentPresenter.VerticalContentAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);
        FromParent(presenter, ContentPresenter.ForegroundProperty, TemplatedControl.ForegroundProperty);

        var border = new Border { Child = presenter };
        // Template priority, so the hover and focus styles (style priority) override these.
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
        border.SetValue(Border.BorderBrushProperty, Brushes.Transparent, BindingPriority.Template);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8), BindingPriority.Template);
        // The button's Padding lands inside the rounded border, e.g. 12 by 10 for the expander
        // header.
        FromParent(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);
        return border;
    }

    /// <summary>A slim bar: only the track and its thumb, no line buttons.</summary>
    private static Control BuildScrollBarTemplate(ScrollBar owner, INameScope scope)
    {
        // The part named thumb is what styles and the track act on.
        var thumb = new Thumb { Name = "thumb", CornerRadius = new CornerRadius(4), Margin = new Thickness(2) };
        // The thumb colour follows the DalnetoFaint resource.
        thumb.Bind(TemplatedControl.BackgroundProperty, thumb.GetResourceObservable("DalnetoFaint"));
        scope.Register(thumb.Name, thumb);

        // No increase or decrease buttons are given, so the track holds only the thumb.
        var track = new Track { Name = "PART_Track", Thumb = thumb };
        scope.Register(track.Name, track);
        FromParent(track, Track.MinimumProperty, RangeBase.MinimumProperty);
        FromParent(track, Track.MaximumProperty, RangeBase.MaximumProperty);
        // TwoWay, so dragging the thumb writes the new position back to the scroll bar.
        FromParent(track, Track.ValueProperty, RangeBase.ValueProperty, BindingMode.TwoWay);
        // ViewportSize makes the thumb's length match the visible share of the content.
        FromParent(track, Track.ViewportSizeProperty, ScrollBar.ViewportSizeProperty);
        FromParent(track, Track.OrientationProperty, ScrollBar.OrientationProperty);
        // A vertical track counts from the top; the horizontal style sets this back to false.
        track.SetValue(Track.IsDirectionReversedProperty, true, BindingPriority.Template);

        // A transparent background, unlike none, makes the whole strip hit-testable, not just the
        // thumb.
        return new Border { Background = Brushes.Transparent, Child = track };
    }
}
