/*
 * Builds two pieces of the main window: an elevated restart of the app and the button template for
 * quick palette options. RestartElevatedAsync saves preferences (forcing Tun mode when asked to
 * connect) and then runs Elevator.TryElevate off the UI thread. On success it closes the modal and
 * may connect or switch; on failure it restores the earlier preferences. BuildQuickPaletteOption
 * builds a button whose parts all bind by reflection to the data context item, and it routes
 * clicks to ChooseQuickPalette.
 */
namespace Dalneto.Desktop;

using Grid = Avalonia.Controls.Grid;
using Path = Avalonia.Controls.Shapes.Path;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;

public partial class MainWindow : Window {
    async Task RestartElevatedAsync(bool connect)
    {
        // Re-entry guard: elevating is set below and cleared in finally, so a second click during
        // an elevation attempt does nothing.
        if(busy || closing || elevating) return;
        // Kept so the catch block can roll back to the preferences that were in effect before this
        // attempt.
        var before = saved;
        // With connect true, Tun mode is committed before elevating; otherwise the current saved
        // preferences are committed unchanged.
        var wanted = connect ? saved with { Mode = ConnectionMode.Tun } : saved;
        if(!CommitPreferences(wanted)) return;
        elevating = true;
        ModalRestartButton.IsEnabled = ModalAcknowledge.IsEnabled = false;
        try
        {
            // A false result is turned into an exception so that refusal and real errors both take
            // the same rollback path in catch.
            var restarted = await Task.Run(() => Elevator.TryElevate());
            if(!restarted) throw new InvalidOperationException();
            CloseModal();
            AdminButton.IsVisible = !isAdministrator();
            Notice.Text = L10n.Text("Сетевая служба готова. Можно подключаться.");
            // Connection goes ahead only if the process now reports administrator rights. A live
            // connection with a selection is switched to Tun in place; anything else goes through
            // the normal toggle.
            if(connect && isAdministrator())
            {
                if(engine.State == ConnectionState.Connected && Selected != null)
                    await SwitchAsync(Selected, ConnectionMode.Tun, true,true);
                else await ToggleConnectionAsync();
            }
        }
        catch
        {
            CommitPreferences(before);
            if(!closing)
            {
                // Redraws the mode controls from saved after the rollback.
                ModeUi(saved.Mode);
                ModalStatus.Text = L10n.Text("Установка отменена. Можно повторить или продолжить в режиме прокси.");
                Notice.Text = ModalStatus.Text;
            }
        }
        finally
        {
            elevating = false;
            // While the window is closing, the modal buttons stay disabled.
            if(!closing) ModalRestartButton.IsEnabled = ModalAcknowledge.IsEnabled = true;
        }
    }

    static FlagConverter CreateFlagConverter() => new FlagConverter();

    Button BuildQuickPaletteOption()
    {
        var option = new Button();
        option.Classes.Add("palette-option");
        // Every ReflectionBinding here resolves against the data context item, so it must expose
        // Selected, Value, Name, Canvas, Color and Surface.
        option.BindClass("selected", new ReflectionBinding("Selected"), null);
        option.Bind(Control.TagProperty, new ReflectionBinding("Value"));
        // Tag carries the item's Value, which is what the click handler receives via the sender.
        option.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(ChooseQuickPalette), RoutingStrategies.Bubble | RoutingStrategies.Direct, false);
        option.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Name"));

        // The fixed columns match the swatch width of 34 and the checkmark width of 16, and the
        // star column gives the name the rest.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(34d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(16d, GridUnitType.Pixel)),
            },
            ColumnSpacing = 12d,
        };
        option.Content = layout;

        var swatch = new Border
        {
            BorderThickness = new Thickness(1d),
            Width = 34d,
            Height = 24d,
            CornerRadius = new CornerRadius(4d),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
        };
        swatch.Bind(Border.BackgroundProperty, new ReflectionBinding("Canvas"));
        swatch.Bind(Border.BorderBrushProperty, new ReflectionBinding("Color"));
        layout.Children.Add(swatch);

        var swatchContent = new Grid();
        swatch.Child = swatchContent;

        // The 34-wide swatch has a 1-pixel border, which leaves 32 inside. This strip fills the
        // right 14 with Surface, and Canvas shows through on the left.
        var surface = new Border
        {
            Width = 14d,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        surface.Bind(Border.BackgroundProperty, new ReflectionBinding("Surface"));
        swatchContent.Children.Add(surface);

        // A 2-pixel bar along the bottom. Inset 5 on each side, it is 32 minus 10, or 22, wide.
        var accent = new Border
        {
            Height = 2d,
            Margin = new Thickness(5d, 0d, 5d, 5d),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        accent.Bind(Border.BackgroundProperty, new ReflectionBinding("Color"));
        swatchContent.Children.Add(accent);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        layout.Children.Add(name);

        var check = new Path
        {
            Data = Geometry.Parse("M2 8L6 12L14 4"),
            StrokeThickness = 1.8d,
            Width = 16d,
            Height = 16d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(check, 2);
        // Bound to the resource rather than set once, so the stroke follows changes to
        // DalnetoAccent.
        check.Bind(Shape.StrokeProperty, check.GetResourceObservable("DalnetoAccent"));
        check.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Selected"));
        layout.Children.Add(check);

        return option;
    }
}
