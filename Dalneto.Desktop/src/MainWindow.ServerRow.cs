/*
 * Builds, in code, the visual tree for one server row: a four-column grid holding a country flag,
 * a display name, a latency label and a favorite button. Each element is bound by property name to
 * the row's data context through reflection bindings, so the row follows changes to the item. The
 * root MainWindow, reached through the service provider, supplies the flag converter and the
 * favorite click handler.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    private partial class ServerRowTemplate
    {
        /// <summary>
        /// Returns a new grid on each call, so no controls are shared between rows. The provider
        /// must expose an IRootObjectProvider whose root is a MainWindow, or the casts below throw.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var rootObject = (MainWindow)rootProvider.RootObject;

            // Widths are 28 px for the flag, all remaining width for the name, 54 px for latency
            // and 32 px for the button, with 10 px between columns.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(28, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(54, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(32, GridUnitType.Pixel)),
                },
                ColumnSpacing = 10,
            };
            // The name and latency cells set their own tooltips, so this Description tooltip shows
            // when hovering elsewhere in the row.
            grid.Bind(ToolTip.TipProperty, new ReflectionBinding("Description"));

            var flag = new Image
            {
                Width = 24,
                Height = 18,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The converter is looked up once, when the row is built, so replacing that resource
            // later does not affect existing rows.
            flag.Bind(
                Image.SourceProperty,
                new ReflectionBinding("CountryCode")
                {
                    Converter = (IValueConverter?)rootObject.FindResource("CountryFlag"),
                }
            );
            grid.Children.Add(flag);

            var name = new EmojiTextBlock
            {
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(name, 1);
            name.Bind(EmojiTextBlock.SourceTextProperty, new ReflectionBinding("DisplayName"));
            name.Bind(ToolTip.TipProperty, new ReflectionBinding("DisplayName"));
            // The resource observable updates the foreground when the "DalnetoText" resource
            // changes, such as on a theme switch.
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("DalnetoText"));
            grid.Children.Add(name);

            var latency = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
                MaxWidth = 54,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            };
            Grid.SetColumn(latency, 2);
            latency.Bind(TextBlock.TextProperty, new ReflectionBinding("LatencyLabel"));
            latency.Classes.Add("location-ping");
            // The "slow" class is present only while HighLatency is true, letting styles restyle
            // slow pings. MaxWidth and ellipsis keep long labels inside the 54 px column.
            latency.BindClass("slow", new ReflectionBinding("HighLatency"), null);
            latency.Bind(ToolTip.TipProperty, new ReflectionBinding("LatencyLabel"));
            grid.Children.Add(latency);

            var favorite = new Button();
            Grid.SetColumn(favorite, 3);
            favorite.Classes.Add("provider-icon");
            favorite.Classes.Add("favorite-star");
            favorite.BindClass("selected", new ReflectionBinding("IsFavorite"), null);
            // The handler belongs to the window captured above, and the Id bound into Tag gives
            // each button a per-row value.
            favorite.AddHandler(
                Button.ClickEvent,
                rootObject.ToggleRowFavorite,
                RoutingStrategies.Direct | RoutingStrategies.Bubble
            );
            favorite.Bind(Control.TagProperty, new ReflectionBinding("Id"));
            // The accessible name and the tooltip share one localized resource observable, so both
            // update together when it changes.
            favorite.Bind(
                AutomationProperties.NameProperty,
                favorite.GetResourceObservable("Loc_E4C1D01C5C8F2193")
            );
            favorite.Bind(
                ToolTip.TipProperty,
                favorite.GetResourceObservable("Loc_E4C1D01C5C8F2193")
            );

            var star = new DalnetoIcon
            {
                Kind = "star",
                Width = 20,
                Height = 20,
            };
            star.Bind(DalnetoIcon.FilledProperty, new ReflectionBinding("IsFavorite"));
            // The outline follows the button's Foreground, so styles that recolor the button, such
            // as for "selected", also recolor the star.
            star.Bind(DalnetoIcon.StrokeProperty, new ReflectionBinding("Foreground") { Source = favorite });
            favorite.Content = star;
            grid.Children.Add(favorite);

            return grid;
        }
    }
}
