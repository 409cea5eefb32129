/*
 * Message-box-style dialog. What each button means depends on ButtonsType: a button handler sets
 * Result to the matching MessageBoxResult and then closes the dialog. The icon is chosen from the
 * given MessageBoxImage. The Loaded event fires when the dialog loads, which gives callers a point
 * where Dialog exists, for example to call OverrideButtonTitles.
 */
using GalaSoft.MvvmLight.Command;
using NeatView.Controls;
using NeatView.Views;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace NeatView.ViewModels
{
    public class TextMessageDialogViewModel : DialogViewModel<TextMessageBoxDialog>
    {
        private readonly MessageBoxImage _image;


        public TextMessageDialogViewModel(string message, MessageBoxButton buttonsType, MessageBoxImage image)
        {
            Message = message;
            ButtonsType = buttonsType;
            _image = image;
        }

        public event EventHandler Loaded;

        public ICommand FirstButtonCommand => new RelayCommand(OnFirstButtonClicked);

        public ICommand SecondButtonCommand => new RelayCommand(OnSecondButtonClicked);

        public ICommand ThirdButtonCommand => new RelayCommand(OnThirdButtonClicked);

        /// <summary>
        /// Stays MessageBoxResult.None if the dialog closes without a button click.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        public MessageBoxButton ButtonsType { get; }

        public string Message { get; private set; }

        public override object Icon => GetDefaultImage(_image);

        public override Type DialogControl => typeof(Views.TextMessageBoxDialog);

        private object GetDefaultImage(MessageBoxImage msImage)
        {
            return msImage switch
            {
                MessageBoxImage.Hand => FlatIcon.Get("ExclamationMarkIcon"),
                MessageBoxImage.Asterisk => FlatIcon.Get("InfoIcon"),
                MessageBoxImage.Question => FlatIcon.Get("QuestionIcon"),
                MessageBoxImage.Exclamation => FlatIcon.Get("WarningIcon"),
                _ => FlatIcon.Get("InfoIcon")
            };
        }

        protected override Task OnLoaded()
        {
            Loaded?.Invoke(this, EventArgs.Empty);
            return base.OnLoaded();
        }

        private void OnFirstButtonClicked()
        {
            // OK and OKCancel give OK for the first button, while YesNo and YesNoCancel give Yes.
            Result = ButtonsType == MessageBoxButton.OK || ButtonsType == MessageBoxButton.OKCancel ?
                MessageBoxResult.OK : MessageBoxResult.Yes;
            CloseDialog(true);
        }

        private void OnSecondButtonClicked()
        {
            // OKCancel gives Cancel for the second button, while YesNo and YesNoCancel give No.
            Result = ButtonsType == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.No;
            CloseDialog(true);
        }

        /// <summary>
        /// Null or empty titles keep the current button content. Dialog must already exist, for
        /// example from a Loaded handler.
        /// </summary>
        public void OverrideButtonTitles(string firstButtonTitle = null, string secondButtonTitle = null, string thirdButtonTitle = null)
        {
            if (!string.IsNullOrEmpty(firstButtonTitle))
            {
                Dialog.FirstButton.Content = firstButtonTitle;
            }
            if (!string.IsNullOrEmpty(secondButtonTitle))
            {
                Dialog.SecondButton.Content = secondButtonTitle;
            }
            if (!string.IsNullOrEmpty(thirdButtonTitle))
            {
                Dialog.ThirdButton.Content = thirdButtonTitle;
            }
        }

        protected internal override Task OnClosing(CancelEventArgs args)
        {
            // Never cancels the close.
            return Task.CompletedTask;
        }

        private void OnThirdButtonClicked()
        {
            // The third button always means Cancel, as in YesNoCancel.
            Result = MessageBoxResult.Cancel;
            CloseDialog(true);
        }
    }
}
