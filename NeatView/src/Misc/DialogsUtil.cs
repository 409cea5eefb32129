/*
 * Builds dialog view models for errors, warnings and information, and shows a blocking error box
 * on the UI thread. Only ShowErrorMessage displays anything; the other factories return view
 * models for callers to show, which AsTitleDialog can wrap with a title.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using NeatView.ViewModels;
using NeatView.Views;

namespace NeatView.Misc {
	public static class DialogsUtil {
		public static void ShowErrorMessage(string message) {
			// Marshals to the UI thread and blocks until the modal box closes; the result is
			// discarded.
			GuiUtils.Invoke(() => Show(message, MessageBoxButton.OK, MessageBoxImage.Hand));
		}

		private static MessageBoxResult Show(string message, MessageBoxButton msButton, MessageBoxImage msImage) {
			var dlg = new TextMessageDialogViewModel(message, msButton, msImage);
			var box = new Dialog(dlg);
			box.ShowDialog();

			// Read after ShowDialog returns, so it holds the user's choice.
			return dlg.Result;
		}

		/// <summary>
		/// With no module given, the calling member's name is used: a call from Save reports module
		/// "Save".
		/// </summary>
		public static DialogViewModel Error(string content = null, string module = null, [CallerMemberName] string caller = null) {
			return new ErrorMessageDialogViewModel(content, module ?? caller, true);
		}

		public static DialogViewModel ErrorV2(Exception exception = null, string module = null, [CallerMemberName] string caller = null) {
			return new ErrorMessageDialogViewModel(exception, module ?? caller, true);
		}

		/// <summary>
		/// Unlike the error factories, no caller name is filled in, so module can stay null.
		/// </summary>
		public static DialogViewModel Warning(string content, string module = null) {
			return new ErrorMessageDialogViewModel(content, module, false);
		}

		public static DialogViewModel Information(string content) {
			return new TextMessageDialogViewModel(content, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		public static TitledDialogViewModel AsTitleDialog(this DialogViewModel dlg, bool showCloseButton = false) {
			return new TitledDialogViewModel(dlg, showCloseButton);
		}
	}
}
