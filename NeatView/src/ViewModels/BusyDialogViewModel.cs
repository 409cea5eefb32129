/*
 * Shows a busy dialog that stays open until a given task ends or the user cancels. OnClosing
 * refuses every close while the guard flag is set, and only Close clears it, so CloseCommand has
 * no effect here. On load the dialog awaits TaskToWait and then closes in a finally block, whether
 * the task completes or faults.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using NeatView.Misc;
using NeatView.Views;

namespace NeatView.ViewModels
{
  public class BusyDialogViewModel : DialogViewModel<BusyDialog>
  {
    private bool _allowToCancel;
    private bool _preventClosing = true;

    public BusyDialogViewModel(string title = null)
    {
      Title = title;
    }

    public ICommand CancelCommand => new DelegateCommand(() => { Close(false); });

    public Task TaskToWait { get; set; }

    protected override async Task OnLoaded()
    {
      if (TaskToWait != null)
      {
        try
        {
          await TaskToWait;
        }
        finally
        {
          await Close();
        }
      }
    }

    public bool AllowToCancel
    {
      get => _allowToCancel;
      set
      {
        if (value == _allowToCancel) return;
        _allowToCancel = value;
        RaisePropertyChanged();
      }
    }


    public override string Title { get; }

    protected internal override Task OnClosing(CancelEventArgs args)
    {
      if (_preventClosing)
      {
        args.Cancel = true;
      }

      base.OnClosing(args);
      return Task.CompletedTask;
    }

    public async Task Close(bool result = true)
    {
      // Cleared first because CloseDialog calls OnClosing, which would otherwise cancel this close
      // as well.
      _preventClosing = false;
      await CloseDialog(result);

      //kind of a hack to let done the closing animation
      await Task.Delay(50);
    }
  }
}
