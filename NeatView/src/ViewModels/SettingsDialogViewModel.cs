/*
 * Adds an IsVisible flag that raises change notifications to a typed dialog view model; setting
 * the same value raises nothing.
 */
using System.Windows.Controls;

namespace NeatView.ViewModels
{
  public class SettingsDialogViewModel<T> : DialogViewModel<T> where T : UserControl
  {
    private bool _isVisible;


    public bool IsVisible
    {
      get => _isVisible;
      set
      {
        if (value == _isVisible)
        {
          return;
        }

        _isVisible = value;
        RaisePropertyChanged();
      }
    }
  }
}
