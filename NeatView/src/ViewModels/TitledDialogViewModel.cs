/*
 * Wraps another dialog view model in a frame that shows its title and icon, and shows it as a
 * static sub-dialog on load. When the inner dialog closes, its result closes the frame as well.
 * Closing the frame first asks the inner dialog to close with a false result, and PreventClose on
 * the inner dialog keeps the frame open.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using NeatView.Views;

namespace NeatView.ViewModels
{
  public class TitledDialogViewModel : DialogViewModel<TitledDialog>
  {
    private readonly DialogViewModel _dialogViewModel;

    public TitledDialogViewModel(DialogViewModel dialogToShow, bool showCloseButton = false)
    {
      _dialogViewModel = dialogToShow;

      _dialogViewModel.Closed += DialogViewModelOnClosed;
      ShowCloseButton = showCloseButton;
    }

    public override string Title => _dialogViewModel.Title;

    public override object Icon => _dialogViewModel.Icon;

    public bool ShowCloseButton { get; }

    private void DialogViewModelOnClosed(object sender, EventArgs e)
    {
      CloseDialog(_dialogViewModel.DialogResult);
    }

    protected internal override Task OnClosing(CancelEventArgs args)
    {
      if (_dialogViewModel.PreventClose)
      {
        args.Cancel = true;
        return Task.CompletedTask;
      }

      // This is skipped when the inner dialog closed itself, since it already ran its own closing
      // steps before raising Closed.
      if (!_dialogViewModel.IsClosed)
      {
        return _dialogViewModel.CloseDialog(args, false);
      }

      return Task.CompletedTask;
    }

    protected override Task OnLoaded()
    {
      Dialog.SubDialog.ShowStaticDialog(_dialogViewModel);
      if (Icon == null)
      {
        Dialog.Icon.Visibility = System.Windows.Visibility.Collapsed;
      }

      return base.OnLoaded();
    }
  }
}
