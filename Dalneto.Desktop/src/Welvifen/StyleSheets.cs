/*
 * Builds Avalonia style sets in code and the templates for the nav button, plain Button and
 * location row. The navigation and reference sets are filled by helpers that take the Styles
 * object. The window set is assembled here from selector-and-setter pairs. Template builders open
 * a fresh name scope with CreateContext, register their part names in it, and return the root
 * control. Result later takes that scope from the thread-static field and pairs it with the built
 * tree, so each build must reach Result on the same thread before the next CreateContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;

namespace Welvifen
{
    public partial class StyleSheets
    {
        /// <summary>The navigation styles (provider buttons and cards, disclosures, slim scroll bars).</summary>
        public static object BuildNavigationStyles(IServiceProvider sp)
        {
            var styles = new Styles();
            Welvifen.NavigationStyles.Populate(styles);
            return styles;
        }

        /// <summary>The window's own text and panel classes: headings, hints, form sections and the hero stage.</summary>
        public static object BuildWindowStyles(IServiceProvider sp)
        {
            var styles = new Styles();
            // Each call makes one Style from the selector, copies the setters in order and appends
            // it, so the styles end up in call order.
            void Add(Func<Selector?, Selector> selector, params Setter[] setters)
            {
                var style = new Style(selector);
                foreach (var setter in setters) style.Setters.Add(setter);
                styles.Add(style);
            }
            // Headings differ only in size: h1 is 26 and h2 is 16, both semi-bold.
            Add(x => x.OfType<TextBlock>().Class("h1"), new Setter(TextBlock.FontSizeProperty, 26d), new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            Add(x => x.OfType<TextBlock>().Class("h2"), new Setter(TextBlock.FontSizeProperty, 16d), new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            Add(x => x.OfType<TextBlock>().Class("caption"), new Setter(TextBlock.FontSizeProperty, 11d), new Setter(TextBlock.LetterSpacingProperty, 1d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold), new Setter(TextBlock.ForegroundProperty, Resource("DalnetoMuted")));
            Add(x => x.OfType<TextBlock>().Class("warning"), new Setter(TextBlock.ForegroundProperty, Resource("DalnetoWarning")));
            Add(x => x.OfType<TextBlock>().Class("hero"), new Setter(TextBlock.ForegroundProperty, Resource("DalnetoOnNavy")));
            Add(x => x.OfType<TextBlock>().Class("hero-muted"), new Setter(TextBlock.ForegroundProperty, Resource("DalnetoHeroMuted")), new Setter(TextBlock.FontSizeProperty, 12d));
            Add(x => x.OfType<Border>().Class("section"), new Setter(Border.PaddingProperty, new Thickness(20)), new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 14)));
            Add(x => x.OfType<StackPanel>().Class("form"), new Setter(StackPanel.SpacingProperty, 10d));
            // These selectors have no class, so they apply to every CheckBox and ProgressBar these
            // styles reach.
            Add(x => x.OfType<CheckBox>(), new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoText")));
            Add(x => x.OfType<ProgressBar>(), new Setter(TemplatedControl.ForegroundProperty, Resource("DalnetoAccent")),
                new Setter(TemplatedControl.BackgroundProperty, Resource("DalnetoProgressTrack")), new Setter(Layoutable.MinHeightProperty, 4d));
            // The shadow string is parsed when the set is built: offset 0,12, blur 40, spread 0. A
            // malformed string would throw here and not at render time.
            Add(x => x.OfType<Border>().Class("modal"), new Setter(Border.BackgroundProperty, Resource("DalnetoSurface")),
                new Setter(Border.BorderBrushProperty, Resource("DalnetoBorder")), new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(16)), new Setter(Border.PaddingProperty, new Thickness(26)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 12 40 0 #40000000")));
            return styles;
        }

        /// <summary>The reference look: the Button and location-item themes, nav template and every state style.</summary>
        public static object BuildReferenceStyles(IServiceProvider sp)
        {
            var styles = new Styles();
            PopulateReferenceStyles(sp, styles);
            return styles;
        }

        /// <summary>
        /// The scope that the last CreateContext opened on this thread: a template builder registers its
        /// part names there, and Result hands it to the templated control with the built tree.
        /// </summary>
        [ThreadStatic] private static INameScope? templateScope;

        /// <summary>A built control becomes a template result (what ControlTemplate.Build expects); any other value passes through.</summary>
        private static object Result(object built)
        {
            // The field is cleared once read, so a later result cannot reuse this scope. With no
            // scope opened, a new empty NameScope is used, because TemplateResult needs one.
            var scope = templateScope;
            templateScope = null;
            // Non-control values, such as a ControlTheme, are returned unchanged.
            return built is Control control ? new TemplateResult<Control>(control, scope ?? new NameScope()) : built;
        }

        private partial class TemplateBuilders
        {
            /// <summary>WelvifenButtonTheme: a plain presenter that the Button styles colour per state.</summary>
            public static object BuildButtonTheme(IServiceProvider sp) => new ControlTheme(typeof(Button))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((_, scope) => Presenter(scope))),
                },
            };

            /// <summary>WelvifenLocationItemTheme: the location row surface of BuildLocationItemTemplate.</summary>
            public static object BuildLocationItemTheme(IServiceProvider sp) => new ControlTheme(typeof(ListBoxItem))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate { Content = Deferred(BuildLocationItemTemplate, sp) }),
                },
            };

            /// <summary>The nav button: a "NavSurface" with the accent "NavRail" at its left edge and the content.</summary>
            public static object BuildNavTemplate(IServiceProvider sp)
            {
                // Opening the context first makes its scope the one that Result will hand over
                // with this tree.
                var context = CreateContext(sp);
                var surface = new Border { Name = "NavSurface" };
                context.AvaloniaNameScope.Register("NavSurface", surface);
                // Background and corner radius follow the templated Button, so state styles that
                // set them on the button recolour the surface.
                surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
                surface.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());
                // Values are set at Template priority rather than as local values, which no style
                // setter could override.
                surface.SetValue(Border.BorderBrushProperty, Brushes.Transparent, BindingPriority.Template);

                // The rail and the presenter share the grid's single cell, so the 3-wide rail lies
                // over the content's left edge. It is inset 10 at the top and bottom.
                var layout = new Grid();
                surface.Child = layout;
                var rail = new Border { Name = "NavRail" };
                context.AvaloniaNameScope.Register("NavRail", rail);
                rail.SetValue(Layoutable.WidthProperty, 3d, BindingPriority.Template);
                rail.SetValue(Layoutable.MarginProperty, new Thickness(0, 10, 0, 10), BindingPriority.Template);
                rail.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
                rail.SetValue(Border.CornerRadiusProperty, new CornerRadius(2), BindingPriority.Template);
                // The rail stays transparent until a style gives it a colour.
                rail.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
                layout.Children.Add(rail);

                var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                context.AvaloniaNameScope.Register("PART_ContentPresenter", presenter);
                // Without chrome, the presenter leaves background and corners to the surface and
                // takes only content, foreground and alignment.
                Bind(presenter, chrome: false);
                // Padding becomes the presenter's margin, so content sits inside the surface.
                presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty).ProvideValue());
                layout.Children.Add(presenter);
                return surface;
            }

            /// <summary>
            /// Each call replaces any scope still pending on this thread, so a build started before
            /// an earlier one reached Result would hand the wrong parts over.
            /// </summary>
            private static Context CreateContext(IServiceProvider sp)
            {
                var context = new Context();
                templateScope = context.AvaloniaNameScope;
                return context;
            }

            /// <summary>
            /// Uses the scope that FuncControlTemplate passes in, not templateScope, so this path
            /// never touches the thread-static field.
            /// </summary>
            private static Control Presenter(INameScope scope)
            {
                var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                scope.Register("PART_ContentPresenter", presenter);
                Bind(presenter, chrome: true);
                return presenter;
            }

            /// <summary>
            /// Binds a content presenter to its templated parent as Fluent's own Button template does; with
            /// chrome the presenter also draws the background, border and padding.
            /// </summary>
            private static void Bind(ContentPresenter presenter, bool chrome)
            {
                // Each pair binds a presenter property to the matching property of the templated
                // control. Changes on the control reach the presenter.
                void From(AvaloniaProperty target, AvaloniaProperty source) => presenter.Bind(target, new TemplateBinding(source).ProvideValue());
                // With chrome, the presenter alone draws background, border, corners and padding,
                // since this template has no other element.
                if (chrome)
                {
                    From(ContentPresenter.BackgroundProperty, TemplatedControl.BackgroundProperty);
                    From(ContentPresenter.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
                    From(ContentPresenter.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
                    From(ContentPresenter.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
                    From(ContentPresenter.PaddingProperty, TemplatedControl.PaddingProperty);
                }
                From(ContentPresenter.ForegroundProperty, TemplatedControl.ForegroundProperty);
                From(ContentPresenter.ContentProperty, ContentControl.ContentProperty);
                From(ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty);
                From(ContentPresenter.HorizontalContentAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
                From(ContentPresenter.VerticalContentAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);
                // Lets access keys marked in the content's text work. It is set at Template
                // priority, so it never outranks a style setter.
                presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true, BindingPriority.Template);
            }

            /// <summary>
            /// Holds only a new NameScope per build, created when the context is.
            /// </summary>
            private sealed class Context
            {
                public INameScope AvaloniaNameScope { get; } = new NameScope();
            }
        }
    }
}
