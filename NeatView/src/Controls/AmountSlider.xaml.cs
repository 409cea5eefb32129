/*
 * Turns a templated Slider into a percentage picker whose Value is exposed as decimal but stored
 * as a double dependency property. Setting Value pushes the number into the inner Slider. Each
 * change to the Slider's value or size runs Refresh, which moves the tooltip, recolors the preset
 * buttons and writes the value back into the bound source. Clicking a preset button jumps the
 * Slider to the number in that button's Tag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using NeatView.Misc;

namespace NeatView.Controls
{
  public partial class AmountSlider : UserControl
  {
    /// <summary>
    /// Template part that shows the current percentage; Refresh rewrites its text and its
    /// Canvas.Left on each change.
    /// </summary>
    readonly TextBlock _tooltipTextBlock;
    /// <summary>
    /// Preset buttons from the template; each Tag must parse as a double, since both the click
    /// handler and Refresh read it that way.
    /// </summary>
    readonly List<Button> _buttons;

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(double), typeof(AmountSlider), new PropertyMetadata(0.0, OnValuePropertyChanged));

    /// <summary>
    /// Decimal view of a double-backed property; each get and set converts, so precision is that of
    /// double.
    /// </summary>
    public decimal Value
    {
      get { return (decimal)(double)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, (double)value); }
    }

    /// <summary>
    /// Only forwards the value to the inner Slider; the Slider's ValueChanged then triggers
    /// Refresh.
    /// </summary>
    static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as AmountSlider).Slider.Value = (double)e.NewValue;
    }

    public AmountSlider()
    {
      InitializeComponent();

      // Forces the template to be built so FindName can return the named parts; before this they
      // come back null.
      Slider.ApplyTemplate();
      _buttons = new List<Button>();
      _tooltipTextBlock = Slider.Template.FindName("PART_Tooltip", Slider) as TextBlock;
      _buttons.Add(Slider.Template.FindName("PART_Button0", Slider) as Button);
      _buttons.Add(Slider.Template.FindName("PART_Button25", Slider) as Button);
      _buttons.Add(Slider.Template.FindName("PART_Button50", Slider) as Button);
      _buttons.Add(Slider.Template.FindName("PART_Button75", Slider) as Button);
      _buttons.Add(Slider.Template.FindName("PART_Button100", Slider) as Button);

      PreviewMouseDown += AmountSlider_PreviewMouseDown;

      Slider.SizeChanged += (_, __) => Refresh();
      Slider.ValueChanged += (_, __) => Refresh();
    }

    private void AmountSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      var sliderButtonBorder = e.OriginalSource as Border;
      // Only clicks on a button's inner border count; the code walks up to the Button and checks
      // its name prefix before reading the Tag.
      if (sliderButtonBorder?.Name == "SliderButtonBorder")
      {
        var thumbButton = GuiUtils.FindParent<Button>(sliderButtonBorder);
        if (thumbButton != null)
        {
          bool? validName = thumbButton.Name?.StartsWith("PART_Button");
          if (validName == true)
          {
            var newValue = double.Parse(thumbButton.Tag.ToString());
            if (Slider.Value != newValue)
            {
              Slider.Value = newValue;
              // Marked handled only when the value changes, so clicking the button for the current
              // value still reaches the Slider.
              e.Handled = true;
            }
          }
        }
      }
    }


    private void Refresh()
    {
      // Pixels per unit of value; for example, a 200-wide Slider with Maximum 100 gives 2.
      var oneSliderPiece = Slider.ActualWidth / Slider.Maximum;

      _tooltipTextBlock.Text = $"{(int)Slider.Value}%";
      // Centers the tooltip over the thumb: value 50 gives 100 minus half the tooltip width. The
      // next two lines clamp it between 0 and ActualWidth minus its width.
      var left = Slider.Value * oneSliderPiece - (_tooltipTextBlock.ActualWidth / 2);
      var width = _tooltipTextBlock.ActualWidth;
      left = (left + width) > Slider.ActualWidth ? Slider.ActualWidth - width : left;
      left = left < 0 ? 0 : left;
      _tooltipTextBlock.SetValue(Canvas.LeftProperty, left);

      foreach (var button in _buttons)
      {
        var buttonValue = double.Parse(button.Tag.ToString());
        if (buttonValue <= Slider.Value)
        {
          button.SetResourceReference(BackgroundProperty, "SliderForegroundColor");
          button.SetResourceReference(BorderBrushProperty, "SliderBackgroundColorBrush");
        }
        else
        {
          // Clearing the local values lets the style's default colors show again.
          button.SetValue(BackgroundProperty, DependencyProperty.UnsetValue);
          button.SetValue(BorderBrushProperty, DependencyProperty.UnsetValue);
        }
        // Buttons within 3 of the value are hidden, so at 24 a button tagged 25 gives way to the
        // thumb.
        button.Visibility = Math.Abs(buttonValue - Slider.Value) < 3 ? Visibility.Hidden : Visibility.Visible;
      }

      // Writes the value straight into the binding source. The path is looked up as a single
      // property name on DataItem, so a dotted path finds no property and nothing is written.
      var bindingExpression = BindingOperations.GetBindingExpression(this, ValueProperty);
      if (bindingExpression != null)
      {
        var prop = bindingExpression.DataItem.GetType().GetProperty(bindingExpression.ParentBinding.Path.Path);
        if (prop != null)
        {
          decimal value = (decimal)Slider.Value;
          prop.SetValue(bindingExpression.DataItem, value);
        }
      }
    }
  }
}
