using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NeatView.Controls;
using NeatView.Misc;

namespace NeatView.ViewModels
{
  /// <summary>
  /// Base view model of a dialog shown in a <see cref="SubDialogOverlay"/>
  /// </summary>
  public abstract class DialogViewModel : ViewModelBase, INotifyDataErrorInfo, INeatLocListener
  {
    private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();
    private TaskCompletionSource<bool> _handle;
    private bool _isBusy;

    protected DialogViewModel()
    {
      // Registers for language changes so the title is refreshed when the language switches.
      NeatLoc.AddListener(this);
    }

    void INeatLocListener.OnLanguageChanged()
    {
      //Trigger a  property changed event to enforce invalidation of bindigs.
      RaisePropertyChanged(() => Title);
    }

    /// <summary>
    /// The shown <see cref="SubDialogOverlay"/>, may be null if the sub dialog was not shown yet.
    /// </summary>
    public SubDialogOverlay Overlay { get; set; }

    /// <summary>
    /// The shown <see cref="SubDialogOverlayWithPanes"/>, may be null if the sub dialog was not shown yet.
    /// </summary>
    public SubDialogOverlayWithPanes OverlayWithPanes { get; set; }

    /// <summary>
    /// Indicates if the dialog is open.
    /// </summary>
    public bool IsDialogOpen { get; private set; }

    /// <summary>
    /// The used <see cref="UserControl"/> or <see cref="Page"/> for this dialog. 
    /// </summary>
    public UserControl Control { get; private set; }

    /// <summary>
    /// Gets if the <see cref="UserControl"/> or <see cref="Page"/> is loaded. This only happens the first time, when a dialog has been changed we will not unload. 
    /// </summary>
    protected bool IsLoaded { get; private set; }

    /// <summary>
    /// Gets if the dialog was closed (by a call of the <see cref="CloseCommand"/> or <see cref="CloseDialog"/>)
    /// </summary>
    public bool IsClosed { get; private set; }

    public abstract Type DialogControl { get; }

    protected virtual ICommand EscCommand { get; }
    protected virtual ICommand EnterCommand { get; }
    public bool DialogResult { get; private set; }

    /// <summary>
    /// In certain situations the user may not want to close the dialog. If this feature is enabled closing or reset of the dialog will not happen and null will be returned.
    /// </summary>
    public bool PreventClose { get; set; }

    /// <summary>
    /// A dialog which is shown in overlay over a <see cref="SubDialogOverlay"/> may set a related popup, to prevent that the popup will be closed, when the overlay is clicked, if
    /// the dialog should be closed to.e.g: Color picker
    /// </summary>
    public Popup RelatedPopup { get; set; }

    /// <summary>
    /// The visualized Title in the dialog frame.
    /// </summary>

    public virtual string Title => string.Empty;


    /// <summary>
    /// The visualized Icon in the dialog frame.
    /// </summary>

    public virtual object Icon => null;

    /// <summary>
    /// Mvvm Command which executes <see cref="OnLoaded"/>
    /// </summary>
    public ICommand LoadedCommand => new RelayCommand<RoutedEventArgs>(OnLoadedInternal);

    /// <summary>
    /// Command to indicate that the form shall be closed.
    /// This calls <see cref="CloseDialog"/> with a true result.
    /// </summary>
    public ICommand CloseCommand => new RelayCommand(() => CloseDialog(), false);

    private void OnLoadedInternal(RoutedEventArgs args)
    {
      // Loaded events bubble up from nested controls; only the first control, or one of the same
      // type as it, is taken as the dialog's view.
      if (Control == null || Control.GetType() == args.OriginalSource.GetType())
      {
        Control = args.OriginalSource as UserControl;
        if (EnterCommand != null || EscCommand != null)
        {
          // The preview event is used so Enter and Escape reach the dialog before child controls
          // handle them.
          Control?.AddHandler(UserControl.PreviewKeyDownEvent, new KeyEventHandler(ControlOnPreviewKeyDown), false);

          if (Control != null)
          {
            // The control must be focusable and focused, otherwise IsFocused rejects every key
            // press.
            Control.Focusable = true;
            Control.Focus();
          }
        }
      }

      // A control that loads again, such as after switching tabs, gets OnReLoaded, so OnLoaded
      // runs only once.
      if (IsLoaded)
      {
        OnReLoaded();
        return;
      }

      IsLoaded = true;
      // Not awaited; exceptions from an async OnLoaded are not seen here.
      OnLoaded();
    }

    private void ControlOnPreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Runs only when the command is present, the control has focus and CanExecute allows it; the
      // key is then marked handled so it does not go further.
      if (e.Key == Key.Return && EnterCommand != null && IsFocused() && EnterCommand.CanExecute(null))
      {
        e.Handled = true;
        EnterCommand.Execute(null);
      }
      else if (e.Key == Key.Escape && EscCommand != null && IsFocused() && EscCommand.CanExecute(null))
      {
        e.Handled = true;
        EscCommand.Execute(null);
      }
    }

    protected virtual bool IsFocused()
    {
      // Only the root control's own focus counts; a focused child control does not.
      return Control.IsFocused;
    }

    /// <summary>
    /// It's true whenever it's busy.
    /// </summary>
    /// <remarks>Only while the subdialog is open.</remarks>
    public bool IsBusy
    {
      get => _isBusy;
      set
      {
        _isBusy = value;
        RaisePropertyChanged();
        // Makes commands query CanExecute again on the UI thread, so buttons bound to busy state
        // update.
        GuiUtils.Invoke(CommandManager.InvalidateRequerySuggested);
      }
    }

    /// <summary>
    /// Closes this dialog and returns <see cref="OnClosing"/>
    /// </summary>
    /// <param name="result"></param>
    /// <returns></returns>
    public async Task CloseDialog(bool result = true)
    {
      // With PreventClose set, OnClosing is skipped and the dialog stays open.
      if (PreventClose)
      {
        return;
      }
      var args = new CancelEventArgs();

      await OnClosing(args);
      if (args.Cancel)
      {
        return;
      }

      DialogResult = result;
      // Releases WaitUntilClosed; the handle is null when nobody has waited yet, and TrySetResult
      // ignores a second close.
      _handle?.TrySetResult(true);
      OnClosed();

    }

    /// <summary>
    /// Closes this dialog and returns <see cref="OnClosing"/>
    /// </summary>
    /// <param name="result"></param>
    /// <returns></returns>
    public async Task CloseDialog(CancelEventArgs args, bool result = true)
    {
      if (PreventClose)
      {
        return;
      }
      // The caller's args are passed on so a wrapping dialog learns whether this dialog cancelled.
      await OnClosing(args);
      if (args.Cancel)
      {
        return;
      }

      DialogResult = result;
      _handle?.TrySetResult(true);
      OnClosed();
    }

    /// <summary>
    /// This method will be called, whenever the dialog will be closed by the <see cref="CloseDialog(bool)"/>, Up to the dialog implementer, if the dialog has a navigation structure.
    /// If the handing over the closing reason is required <see cref="CloseDialog(CancelEventArgs ,bool)"  /> should be used instead, in example if the user has the possibility to cancel the navigation by feedback.
    /// 
    /// If the dialog shall be kept open the event arguments <see cref="CancelEventArgs.Cancel"/> must be set to true
    /// </summary>
    /// <param name="args">EventArgs</param>
    /// <returns></returns>
    protected internal virtual Task OnClosing(CancelEventArgs args)
    {
      return Task.CompletedTask;
    }

    /// <summary>
    /// Invoked when the dialog's control is loaded again after the first load.
    /// </summary>
    /// <returns></returns>
    protected virtual Task OnReLoaded()
    {
      return Task.CompletedTask;
    }


    /// <summary>
    /// Useful for inital data request of the dialog. This should be used instead of the static Loaded event of a UserControl or Page.
    /// </summary>
    /// <returns></returns>
    protected virtual Task OnLoaded()
    {
      return Task.CompletedTask;
    }

    /// <summary>
    /// Blocks a task until the dialog is closed.
    /// </summary>
    /// <returns></returns>
    public async Task WaitUntilClosed()
    {
      // A new handle on each call, so a dialog can be shown and waited for again.
      _handle = new TaskCompletionSource<bool>();
      IsDialogOpen = true;
      await _handle.Task;
      IsDialogOpen = false;
    }
    /// <summary>
    /// Blocks a task until the dialog is loaded.
    /// </summary>
    /// <returns></returns>
    public async Task WaitUntilLoaded()
    {
      // Polls every 50 ms and never finishes if the control never loads.
      while (!IsLoaded)
      {
        await Task.Delay(50);
      }
    }

    public event EventHandler<EventArgs> Closed;

    private void OnClosed()
    {
      IsClosed = true;
      Closed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
    }

    public virtual bool RefreshErrors()
    {
      return true;
    }

    public virtual IEnumerable GetErrors(string propertyName)
    {
      // Null or empty names, and properties without errors, give an empty sequence rather than
      // null.
      if (string.IsNullOrEmpty(propertyName) || !_errors.ContainsKey(propertyName))
      {
        return Enumerable.Empty<string>();
      }
      return _errors[propertyName];
    }

    public virtual bool HasErrors => _errors.Any(kv => kv.Value?.Count > 0);

    /// <summary>
    /// Raised whenever errors state changes for any property.
    /// </summary>
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    /// <summary>
    /// Adds error in the specified property.
    /// </summary>
    /// <param name="propertyName">Name of the owning property.</param>
    /// <param name="error">Error message.</param>
    protected void AddError(string propertyName, string error)
    {
      // Duplicate messages for a property are stored once and raise no event.
      if (!_errors.ContainsKey(propertyName))
      {
        _errors[propertyName] = new List<string>();
      }

      if (!_errors[propertyName].Contains(error))
      {
        _errors[propertyName].Add(error);
        RaiseErrorsChanged(propertyName);
      }
    }

    /// <summary>
    /// Removes error from the specified property.
    /// </summary>
    /// <param name="propertyName">Name of the owning property.</param>
    /// <param name="error">Error message.</param>
    protected void RemoveError(string propertyName, string error)
    {
      if (_errors.ContainsKey(propertyName) && _errors[propertyName].Contains(error))
      {
        _errors[propertyName].Remove(error);
        // Empty lists are removed so the key set holds only properties that have errors.
        if (_errors[propertyName].Count == 0)
        {
          _errors.Remove(propertyName);
        }
        RaiseErrorsChanged(propertyName);
      }
    }

    /// <summary>
    /// Clears errors from the specified property.
    /// </summary>
    /// <param name="propertyName">Name of the property to clear errors from.</param>
    protected void ClearErrors(string propertyName)
    {
      if (_errors.ContainsKey(propertyName))
      {
        _errors.Remove(propertyName);
        RaiseErrorsChanged(propertyName);
      }
    }

    /// <summary>
    /// Clears all the errors
    /// </summary>
    protected void ClearAllErrors()
    {
      // The keys are copied before clearing so each formerly failing property can still be
      // notified.
      List<string> propertyNames = _errors.Keys.ToList();
      _errors.Clear();
      foreach (string propertyName in propertyNames)
      {
        RaiseErrorsChanged(propertyName);
      }
    }

    private void RaiseErrorsChanged(string propertyName)
    {
      ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
      // HasErrors is computed, so its change must be raised with every error change.
      RaisePropertyChanged(() => HasErrors); 
    }
  }
}
