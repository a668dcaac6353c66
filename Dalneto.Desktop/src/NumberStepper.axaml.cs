/*
 * A stepper control that holds an integer Value between Minimum and Maximum, shown as a label
 * between decrease and increase buttons. Any change to the three properties, and each language
 * change while the control is attached, runs Refresh, which clamps the value and then redraws the
 * text, button states and accessible names. Buttons and keys write through SetCurrentValue, so
 * each new value reaches Refresh through OnPropertyChanged.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Dalneto.Core;
namespace Dalneto.Desktop;
public partial class NumberStepper:UserControl
{
public static readonly StyledProperty<int> ValueProperty=AvaloniaProperty.Register<NumberStepper,int>(nameof(Value),1);
public static readonly StyledProperty<int> MinimumProperty=AvaloniaProperty.Register<NumberStepper,int>(nameof(Minimum),1);
public static readonly StyledProperty<int> MaximumProperty=AvaloniaProperty.Register<NumberStepper,int>(nameof(Maximum),100);
public int Value{get=>GetValue(ValueProperty);set=>SetValue(ValueProperty,value);}
public int Minimum{get=>GetValue(MinimumProperty);set=>SetValue(MinimumProperty,value);}
public int Maximum{get=>GetValue(MaximumProperty);set=>SetValue(MaximumProperty,value);}
public NumberStepper(){InitializeComponent();Refresh();KeyDown+=HandleKey;}
protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change){base.OnPropertyChanged(change);if(change.Property==ValueProperty||change.Property==MinimumProperty||change.Property==MaximumProperty)Refresh();}
/// <summary>
/// The subscription lasts only while the control is attached, and this Refresh picks up any
/// language change made while it was detached.
/// </summary>
protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e){base.OnAttachedToVisualTree(e);L10n.Changed+=Refresh;Refresh();}
protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e){L10n.Changed-=Refresh;base.OnDetachedFromVisualTree(e);}
/// <summary>
/// If Maximum is below Minimum, the range collapses to Minimum: with Minimum 5 and Maximum 3 the
/// value becomes 5. When clamping changes Value, that write runs Refresh again, which draws the
/// clamped value, so this pass stops.
/// </summary>
private void Refresh(){if(ValueLabel==null)return;int clamped=Math.Clamp(Value,Minimum,Math.Max(Minimum,Maximum));if(clamped!=Value){SetCurrentValue(ValueProperty,clamped);return;}ValueLabel.Text=Value.ToString(L10n.Culture);DecreaseButton.IsEnabled=Value>Minimum;IncreaseButton.IsEnabled=Value<Maximum;AutomationProperties.SetName(DecreaseButton,L10n.Text("Уменьшить значение"));AutomationProperties.SetName(IncreaseButton,L10n.Text("Увеличить значение"));AutomationProperties.SetName(ValueLabel,L10n.Format("Значение: {0}",Value));}
private void Decrease(object? sender,RoutedEventArgs e){if(Value>Minimum)SetCurrentValue(ValueProperty,Value-1);}
private void Increase(object? sender,RoutedEventArgs e){if(Value<Maximum)SetCurrentValue(ValueProperty,Value+1);}
/// <summary>
/// Keys pressed with modifiers and unlisted keys return without setting Handled, so they stay
/// available to other handlers.
/// </summary>
private void HandleKey(object? sender,KeyEventArgs e){if(e.KeyModifiers!=KeyModifiers.None)return;switch(e.Key){case Key.Up:case Key.Right:Increase(null,new RoutedEventArgs());break;case Key.Down:case Key.Left:Decrease(null,new RoutedEventArgs());break;case Key.Home:SetCurrentValue(ValueProperty,Minimum);break;case Key.End:SetCurrentValue(ValueProperty,Maximum);break;default:return;}e.Handled=true;}
}
