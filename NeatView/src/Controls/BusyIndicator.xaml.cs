/*
 * Exposes the sizing and backdrop settings of a busy indicator for its XAML to use.
 */
using System.Windows.Controls;
using System.Windows;

namespace NeatView.Controls
{
  public partial class BusyIndicator : UserControl
  {
    public static readonly DependencyProperty InnerWidthProperty =
        DependencyProperty.Register("InnerWidth", typeof(double), typeof(BusyIndicator), new PropertyMetadata(0.0));

    public static readonly DependencyProperty BackgroundVisibilityProperty =
        DependencyProperty.Register("BackgroundVisibility", typeof(Visibility), typeof(BusyIndicator), new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty BackgroundOpacityProperty =
        DependencyProperty.Register("BackgroundOpacity", typeof(double), typeof(BusyIndicator), new PropertyMetadata(0.0));

    public double InnerWidth
    {
      get { return (double)GetValue(InnerWidthProperty); }
      set { SetValue(InnerWidthProperty, value); }
    }

    public double BackgroundOpacity
    {
      get { return (double)GetValue(BackgroundOpacityProperty); }
      set { SetValue(BackgroundOpacityProperty, value); }
    }

    public Visibility BackgroundVisibility
    {
      get { return (Visibility)GetValue(BackgroundVisibilityProperty); }
      set { SetValue(BackgroundVisibilityProperty, value); }
    }

    public BusyIndicator()
    {
      // These are set before InitializeComponent as local values, overriding the registered
      // defaults of 0 for width and opacity. Local values also take precedence over style setters.
      // Attributes on a usage of the control are applied after this constructor and replace them.
      InnerWidth = 64;
      BackgroundOpacity = 0.25;
      BackgroundVisibility = Visibility.Visible; 
      InitializeComponent();
    }
  }
}
