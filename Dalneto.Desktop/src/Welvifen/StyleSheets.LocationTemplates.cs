/*
 * Builds three Avalonia control templates in code: one for location action buttons, one for a
 * favorites switch and one for location list items. Each builder creates a context from the
 * service provider and returns a Border root holding a small tree of controls. Each part it names
 * is registered in that context's name scope, so styles and the templated control can find it.
 * Values the control should own are template-bound to the templated parent, brushes come from
 * resource-key observables, and fixed geometry is set at template priority.
 */
#pragma warning disable CS1591

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Dalneto.Desktop;

namespace Welvifen
{
    public partial class StyleSheets
    {
        private partial class TemplateBuilders
        {
            /// <summary>
            /// The root border takes background, border brush, border thickness and corner radius
            /// from the templated control, so the button's own properties and styles decide its
            /// look; only the 12 by 9 padding is fixed here.
            /// </summary>
            public static object BuildLocationActionTemplate(global::System.IServiceProvider sp)
            {
                var context = CreateContext(sp);

                var surface = new Border();
                surface.Name = "ActionSurface";
                // Registering the name in the template's name scope is what lets a /template/
                // style selector or a template-part lookup reach this border.
                context.AvaloniaNameScope.Register("ActionSurface", surface);
                surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
                surface.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                surface.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());
                surface.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());
                // Template priority sits below local values, so style setters with triggers can
                // still override these values, which a local value would block.
                surface.SetValue(Decorator.PaddingProperty, new Thickness(12D, 9D, 12D, 9D), BindingPriority.Template);

                var row = new StackPanel();
                surface.Child = row;
                row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                // Centering the horizontal row keeps the icon and text together in the middle of a
                // wide button, 10 pixels apart.
                row.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                row.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                row.SetValue(StackPanel.SpacingProperty, 10D, BindingPriority.Template);

                var icon = new DalnetoIcon();
                row.Children.Add(icon);
                // The icon's kind comes from the templated control's Tag through a reflection
                // binding, so each button picks its glyph by setting Tag rather than by having its
                // own template.
                icon.Bind(DalnetoIcon.KindProperty, new ReflectionBindingExtension("Tag")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
                });
                icon.SetValue(Layoutable.WidthProperty, 20D, BindingPriority.Template);
                icon.SetValue(Layoutable.HeightProperty, 20D, BindingPriority.Template);
                // Binding the stroke to Foreground makes the icon change color together with the
                // button text.
                icon.Bind(DalnetoIcon.StrokeProperty, new TemplateBinding(TemplatedControl.ForegroundProperty).ProvideValue());

                var presenter = new ContentPresenter();
                row.Children.Add(presenter);
                // ContentControl recognises its presenter by the name PART_ContentPresenter, so
                // this exact name is needed for the content to show.
                presenter.Name = "PART_ContentPresenter";
                context.AvaloniaNameScope.Register("PART_ContentPresenter", presenter);
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

                return surface;
            }

            /// <summary>
            /// A three-column row: a 26-pixel column for the star icon, a star-sized column for the
            /// content, and a 40-pixel column for the switch track.
            /// </summary>
            public static object BuildFavoritesSwitchTemplate(global::System.IServiceProvider sp)
            {
                var context = CreateContext(sp);

                var surface = new Border();
                surface.Name = "FavoriteFilterSurface";
                context.AvaloniaNameScope.Register("FavoriteFilterSurface", surface);
                surface.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
                // GetResourceObservable follows the resource, so the border brush updates whenever
                // the resource behind that key changes.
                surface.Bind(Border.BorderBrushProperty, surface.GetResourceObservable("DalnetoBorder"), BindingPriority.Template);
                surface.SetValue(Border.BorderThicknessProperty, new Thickness(1D, 1D, 1D, 1D), BindingPriority.Template);
                surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(8D, 8D, 8D, 8D), BindingPriority.Template);
                surface.SetValue(Decorator.PaddingProperty, new Thickness(12D, 8D, 12D, 8D), BindingPriority.Template);

                var layout = new Grid();
                surface.Child = layout;
                var columns = new ColumnDefinitions();
                columns.Capacity = 3;
                // The fixed columns plus two 12-pixel gaps take 26 + 40 + 24 = 90 pixels, and the
                // middle column gets whatever width is left.
                columns.Add(new ColumnDefinition(new GridLength(26D, GridUnitType.Pixel)));
                columns.Add(new ColumnDefinition(new GridLength(1D, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(40D, GridUnitType.Pixel)));
                layout.ColumnDefinitions = columns;
                layout.SetValue(Grid.ColumnSpacingProperty, 12D, BindingPriority.Template);

                var icon = new DalnetoIcon();
                layout.Children.Add(icon);
                // An unfilled star outline, 24 pixels inside its 26-pixel column.
                icon.SetValue(DalnetoIcon.KindProperty, "star", BindingPriority.Template);
                icon.SetValue(DalnetoIcon.FilledProperty, false, BindingPriority.Template);
                icon.SetValue(Layoutable.WidthProperty, 24D, BindingPriority.Template);
                icon.SetValue(Layoutable.HeightProperty, 24D, BindingPriority.Template);
                icon.Bind(DalnetoIcon.StrokeProperty, icon.GetResourceObservable("DalnetoText"), BindingPriority.Template);

                var presenter = new ContentPresenter();
                layout.Children.Add(presenter);
                presenter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

                var track = new Border();
                layout.Children.Add(track);
                track.SetValue(Grid.ColumnProperty, 2, BindingPriority.Template);
                track.Name = "SwitchTrack";
                context.AvaloniaNameScope.Register("SwitchTrack", track);
                track.Bind(Border.BackgroundProperty, track.GetResourceObservable("DalnetoHover"), BindingPriority.Template);
                track.SetValue(Layoutable.HeightProperty, 24D, BindingPriority.Template);
                // A corner radius of 12 is half the 24-pixel height, which rounds the track ends
                // into a pill.
                track.SetValue(Border.CornerRadiusProperty, new CornerRadius(12D, 12D, 12D, 12D), BindingPriority.Template);
                track.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                track.SetValue(Decorator.PaddingProperty, new Thickness(3D, 3D, 3D, 3D), BindingPriority.Template);

                var thumb = new Ellipse();
                track.Child = thumb;
                thumb.Name = "SwitchThumb";
                context.AvaloniaNameScope.Register("SwitchThumb", thumb);
                // With a 24-pixel track and 3-pixel padding, the inner height is 24 − 6 = 18, so
                // this 18 by 18 ellipse is a circle that exactly fills it. The inner width is 40 −
                // 6 = 34, leaving 16 pixels free to the right of the left-aligned thumb.
                thumb.SetValue(Layoutable.WidthProperty, 18D, BindingPriority.Template);
                thumb.SetValue(Layoutable.HeightProperty, 18D, BindingPriority.Template);
                thumb.Bind(Shape.FillProperty, thumb.GetResourceObservable("DalnetoMuted"), BindingPriority.Template);
                thumb.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);

                return surface;
            }

            /// <summary>
            /// Unlike the action template, this border takes only background and corner radius from
            /// the control; its border brush comes from a resource.
            /// </summary>
            public static object BuildLocationItemTemplate(global::System.IServiceProvider sp)
            {
                var context = CreateContext(sp);

                var surface = new Border();
                surface.Name = "LocationSurface";
                context.AvaloniaNameScope.Register("LocationSurface", surface);
                surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
                surface.Bind(Border.BorderBrushProperty, surface.GetResourceObservable("DalnetoBorder"), BindingPriority.Template);
                // Only the bottom edge is drawn, 1 pixel thick, so stacked items are divided by
                // single lines.
                surface.SetValue(Border.BorderThicknessProperty, new Thickness(0D, 0D, 0D, 1D), BindingPriority.Template);
                surface.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());

                var layout = new Grid();
                surface.Child = layout;

                // The grid has no columns, so the rail and the presenter share one cell: the rail
                // overlays the content's left edge instead of pushing it right.
                var rail = new Border();
                layout.Children.Add(rail);
                rail.Name = "LocationRail";
                context.AvaloniaNameScope.Register("LocationRail", rail);
                rail.SetValue(Layoutable.WidthProperty, 4D, BindingPriority.Template);
                rail.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
                rail.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
                // Only the two left corners are rounded, matching the rail's place on the left
                // edge; it is transparent until something else sets its background.
                rail.SetValue(Border.CornerRadiusProperty, new CornerRadius(4D, 0D, 0D, 4D), BindingPriority.Template);

                var presenter = new ContentPresenter();
                layout.Children.Add(presenter);
                presenter.Name = "PART_ContentPresenter";
                context.AvaloniaNameScope.Register("PART_ContentPresenter", presenter);
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty).ProvideValue());
                // The control's Padding becomes the presenter's margin, so only the content is
                // inset. With a Padding of 12, the text starts 12 pixels in while the 4-pixel rail
                // stays flush with the edge.
                presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty).ProvideValue());
                // Stretching the content horizontally lets item templates fill the row's width,
                // with vertical centering inside the height.
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

                return surface;
            }
        }
    }
}
