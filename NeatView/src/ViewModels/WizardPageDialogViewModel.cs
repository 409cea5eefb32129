using System.Collections.Generic;
using System.Windows.Controls;
using NeatView.Misc;

namespace NeatView.ViewModels
{
  /// <summary>
  /// A wizard page dialog with a typed view.
  /// </summary>
  /// <typeparam name="T">View type of the dialog.</typeparam>
  public abstract class WizardPageDialogViewModel<T> : WizardPageDialogViewModel where T : UserControl
  {
    /// <summary>
    /// Provides the view for this dialog.
    /// </summary>
    protected T Dialog => (T) Control;

    /// <summary>
    /// Tells the overlay which view type to create, and Dialog casts Control to it, so they must
    /// match.
    /// </summary>
    public override System.Type DialogControl => typeof(T);
  }

  /// <summary>
  /// A dialog view model with a typed view.
  /// </summary>
  /// <typeparam name="T">View type of the dialog.</typeparam>
  public abstract class DialogViewModel<T> : DialogViewModel where T : UserControl
  {
    /// <summary>
    /// Provides the view for this dialog.
    /// </summary>
    protected T Dialog => (T)Control;

    /// <summary>
    /// The overlay creates this view type, and Dialog relies on Control being an instance of T.
    /// </summary>
    public override System.Type DialogControl => typeof(T);
  }

  /// <summary>
  /// An expandable accordion page dialog with a typed view.
  /// </summary>
  /// <typeparam name="T">View type of the dialog.</typeparam>
  public abstract class AccordionPageDialogViewModel<T> : AccordionPageDialogViewModel where T : UserControl
  {
    protected T Dialog => (T) Control;

    public override System.Type DialogControl => typeof(T);
  }

  /// <summary>
  /// An expandable accordion page dialog.
  /// </summary>
  public abstract class AccordionPageDialogViewModel : DialogViewModel
  {
    private bool _isExpanded;
    private string _tooltip;


    public bool IsExpanded
    {
      get => _isExpanded;
      set
      {
        if (value == _isExpanded) return;
        _isExpanded = value;
        RaisePropertyChanged();
      }
    }

    public string Tooltip
    {
      get => _tooltip;
      set
      {
        if (value == _tooltip) return;
        _tooltip = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    /// Always true here; derived pages override it to report their own state.
    /// </summary>
    public virtual bool IsValid => true;
  }

  /// <summary>
  /// A dialog used as a page of a wizard.
  /// </summary>
  public abstract class WizardPageDialogViewModel : DialogViewModel, IWizardPage
  {
    /// <summary>
    /// The page that follows this one in the wizard.
    /// </summary>
    public abstract IWizardPage NextPage { get; set; }


    /// <summary>
    /// Buttons that will be added to the dialog's footer row.
    /// </summary>
    public abstract List<Misc.MenuItem> Buttons { get; }
  }
}
