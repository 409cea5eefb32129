/*
 * Dialog that opens the context's WizardViewModel in its sub-dialog overlay and closes itself once
 * that sub-dialog completes. WizardContext carries the wizard view model into the dialog.
 */
using GalaSoft.MvvmLight;
using NeatView.Misc;
using NeatView.ViewModels;
using NeatView.Views;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace NeatView.ViewModels
{
    public abstract class WizardContext : ViewModelBase
    {
        public WizardViewModel WizardDialog { get; set; }
    }

    public class WizardDialogViewModel : DialogViewModel<WizardDialog>
    {
        private readonly WizardContext _context;

        public WizardDialogViewModel(WizardContext context)
        {
            _context = context;
        }

        protected override Task OnLoaded()
        {
            // Not awaited, so OnLoaded completes while the wizard is still open.
            ShowDialog();
            return base.OnLoaded();
        }

        private async Task ShowDialog()
        {
            await Dialog.SubDialogOverlay.ShowDialog(_context.WizardDialog);

            // Runs after the overlay's ShowDialog task completes.
            await CloseDialog(true);
        }

        /// <summary>
        /// Escape closes the whole dialog through CloseCommand.
        /// </summary>
        protected override ICommand EscCommand => CloseCommand;

        protected override bool IsFocused()
        {
            return Dialog.IsKeyboardFocusWithin;
        }
    }
}
