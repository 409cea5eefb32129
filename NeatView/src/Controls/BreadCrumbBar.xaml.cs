/*
 * Hosts a BreadCrumbs panel and connects it to bindable properties. A new Path string rebuilds the
 * crumbs, and a click on a crumb runs CrumbClickedCommand with that crumb's zero-based index.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NeatView.Controls
{
  public partial class BreadCrumbBar : UserControl
  {
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.Register("Path", typeof(string), typeof(BreadCrumbBar), new PropertyMetadata(null));

    /// <summary>
    /// Receives the clicked crumb's index, boxed as an int, as its parameter.
    /// </summary>
    public static readonly DependencyProperty CrumbClickedCommandProperty =
        DependencyProperty.Register("CrumbClickedCommand", typeof(ICommand), typeof(BreadCrumbBar), new PropertyMetadata(null));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register("Icon", typeof(Object), typeof(BreadCrumbBar), new PropertyMetadata(null));

    public ICommand CrumbClickedCommand
    {
      get { return (ICommand)GetValue(CrumbClickedCommandProperty); }
      set { SetValue(CrumbClickedCommandProperty, value); }
    }

    public BreadCrumbBar()
    {
      InitializeComponent();
      BreadCrumbs.CrumbClicked += OnCrumbClicked;
    }

    public string Path
    {
      get { return (string)GetValue(PathProperty); }
      set { SetValue(PathProperty, value); }
    }

    public object Icon
    {
      get { return GetValue(IconProperty); }
      set { SetValue(IconProperty, value); }
    }
    private void OnCrumbClicked(int index)
    {
      // With no command set, or when CanExecute refuses the index, the click does nothing.
      if (CrumbClickedCommand != null && CrumbClickedCommand.CanExecute(index))
      {
        CrumbClickedCommand.Execute(index);
      }
    }

    /// <summary>
    /// Path changes are caught here instead of in a metadata callback. Any change, including to
    /// null, rebuilds the crumbs, and base is still called for every property.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      if (e.Property == PathProperty)
      {
        BreadCrumbs.BuildPath(this.Path);
      }

      base.OnPropertyChanged(e);
    }
  }
}
