/*
 * Base for a single-line text prompt dialog. OnLoaded binds the dialog's text box to Text and
 * hooks typing, key, change and paste handlers. Restricted characters are blocked when typed; a
 * paste that contains them is undone after it lands. Each text change reruns GetErrorDescription,
 * and that result, together with IsBusy, gates OK. OK runs the subclass's OnAction and then closes
 * the dialog. If OnAction fails, the error is shown in a sub-dialog overlay and the prompt stays
 * open.
 */
using GalaSoft.MvvmLight.Command;
using NeatView.Misc;
using NeatView.ViewModels;
using NeatView.Views;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using static NeatView.Misc.DialogsUtil;

namespace NeatView.ViewModels
{
    public abstract class PromptDialogViewModel : DialogViewModel<PromptDialog>
    {
        /// <summary>
        /// The same set is checked for both typed input and pasted text.
        /// </summary>
        private readonly char[] _restrictedSymbols = ['[', ']', '/', '\\', '&', '~', '?', '*', '|', '<', '>', '"', ';', ':', ',', '+'];
        /// <summary>
        /// Set by OnPaste and consumed by the next TextChanged, which restores _previousText.
        /// </summary>
        private bool _restrictedCharsPasted;
        private string _previousText = "";
        private string _statusMessage;
        private string _text;
        private string _validationErrorMessage;
        private TextBox _textBox;

        protected PromptDialogViewModel()
        {
        }

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public string ValidationErrorMessage
        {
            get => _validationErrorMessage;
            set
            {
                _validationErrorMessage = value;
                RaisePropertyChanged(() => ValidationErrorMessage);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                 RaisePropertyChanged(() => StatusMessage);
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                RaisePropertyChanged(() => Text);
            }
        }

        public override Type DialogControl => typeof(Views.PromptDialog);

        public virtual string Header => "Please enter a value";

        public virtual string Watermark => NeatLoc.Get("NeatView.Prompt.Watermark");

        private bool IsError => !string.IsNullOrEmpty(ValidationErrorMessage);

        protected abstract Task OnAction();

        public ICommand CancelCommand => new RelayCommand(OnCancelCommand);

        /// <summary>
        /// OK is enabled only for non-whitespace text with no validation error while no action is
        /// running. For example, "  " keeps it disabled.
        /// </summary>
        public ICommand OkCommand => new DelegateCommand(async () =>
                                                {
                                                    await OnOkCommand();
                                                }, () => !string.IsNullOrWhiteSpace(Text) && !IsError && !IsBusy);

        /// <summary>
        /// A null return means valid. Any non-empty string becomes ValidationErrorMessage and
        /// disables OK.
        /// </summary>
        protected virtual string GetErrorDescription()
        {
            if (string.IsNullOrEmpty(Text?.Trim()))
            {
                return NeatLoc.Get("NeatView.Prompt.ValidationEmpty");
            }

            return null;
        }

        /// <summary>
        /// The handlers stay attached from the first load, so a reload only restores focus.
        /// </summary>
        protected override Task OnReLoaded()
        {
            _textBox?.Focus();
            return Task.CompletedTask;
        }

        protected override async Task OnLoaded()
        {
            var dlg = (PromptDialog)Control;
            dlg.Focusable = true;
            dlg.Focus();
            _textBox = dlg.NameTextBox;
            // The PropertyChanged trigger updates Text on every keystroke, so validation and OK's
            // CanExecute see the current text rather than the text at focus loss.
            _textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Text))
            {
                Source = this,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            _textBox.PreviewTextInput += NameTextBoxOnPreviewTextInput;
            _textBox.PreviewKeyDown += NameTextBoxOnPreviewKeyDown;
            _textBox.TextChanged += NameTextBoxOnTextChanged;
            DataObject.AddPastingHandler(_textBox, OnPaste);
            // Selecting all prefilled text lets the first keystroke replace it.
            _textBox.SelectAll();
            _textBox.Focus();
            await Task.CompletedTask;
        }

        private void NameTextBoxOnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // When OK is not allowed, the Return key is left unhandled and reaches the text
                // box as usual.
                if (OkCommand.CanExecute(null))
                {
                    OkCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                if (CancelCommand.CanExecute(null))
                {
                    CancelCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        private void NameTextBoxOnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any restricted character rejects the whole input chunk; for example, typing "/"
            // inserts nothing.
            if (e.Text.Any(c => _restrictedSymbols.Contains(c)))
            {
                e.Handled = true;
            }
        }

        private void NameTextBoxOnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The entire paste is rolled back, not just the bad characters. For example, with Text
            // "ab", pasting "c/d" restores "ab".
            if (_restrictedCharsPasted)
            {
                Text = _previousText;
                _restrictedCharsPasted = false;
            }
            
            // Runs after any rollback, so validation sees the restored text.
            ValidationErrorMessage = GetErrorDescription();
        }

        private void OnCancelCommand()
        {
            CloseDialog(false);
        }

        private async Task OnOkCommand()
        {
            // IsBusy disables OK, so a second Return or click cannot start OnAction again while it
            // runs.
            IsBusy = true;

            try
            {
                await OnAction();

                // The dialog closes only if OnAction completes without throwing.
                await CloseDialog(true);

            }
            catch (Exception e)
            {
                // Errors are shown only while the dialog is still open; the prompt stays open with
                // the user's text for another try.
                if (IsDialogOpen)
                {
                    GuiUtils.Invoke(() =>
                    {
                        var err = ErrorV2(e);

                        Dialog.SubDialogOverlay.ShowDialog(err);
                    }, true);
                }
            }
            finally
            {
                // Runs on both success and failure, so OK becomes available again after an error.
                StatusMessage = null;
                IsBusy = false;
            }
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Clipboard data with no text cancels the paste entirely.
            if (!ClipboardUtils.TryGetText(e.SourceDataObject, out var text))
            {
                e.CancelCommand();
                return;
            }

            if (text.Any(c => _restrictedSymbols.Contains(c)))
            {
                // The paste itself goes ahead; the text before it is saved so TextChanged can put
                // it back.
                _previousText = Text;
                _restrictedCharsPasted = true;
            }
        }
    }
}
