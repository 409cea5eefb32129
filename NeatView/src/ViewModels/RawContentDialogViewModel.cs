/*
 * Hosts any UI element in a dialog by adding it to the dialog's content grid on load and emptying
 * the grid when closing.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NeatView.Views;

namespace NeatView.ViewModels
{
  public class RawContentDialogViewModel : DialogViewModel<RawContentDialog>
  {
    private readonly UIElement _content;

    public RawContentDialogViewModel(UIElement content, bool stretchContent)
    {
      _content = content;
      StretchContent = stretchContent;
    }

    public bool StretchContent { get; private set; }

    protected override Task OnLoaded()
    {
      Dialog.ContentGrid.Children.Add(_content);
      return base.OnLoaded();
    }

    protected internal override Task OnClosing(CancelEventArgs args)
    {
      (_content as UserControl)?.SetValue(UserControl.BackgroundProperty, null);
      // Closing is never cancelled here. The content's background is cleared first when it is a
      // UserControl.
      Dialog.ContentGrid.Children.Clear();
      return Task.CompletedTask;
    }
  }
}
