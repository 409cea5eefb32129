/*
 * Runs a multi-page wizard inside its own dialog. Each page is shown modally in the dialog's
 * sub-dialog overlay. A true result pushes the page onto a history stack and moves to its
 * NextPage. A false result either pops back to the previous page, when the back command set the
 * flag, or ends the wizard with false. The wizard closes with true once a page has no next page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NeatView.Misc;
using NeatView.Views;

namespace NeatView.ViewModels {
	public class WizardViewModel : DialogViewModel<WizardView> {
		private readonly WizardPageDialogViewModel _initialPage;
		private WizardPageDialogViewModel _currentPage;
		/// <summary>
		/// Pages already accepted, most recent on top; back navigation pops from here.
		/// </summary>
		private readonly Stack<WizardPageDialogViewModel> _historyPages;
		private bool _navigateBack;
		private bool _disableNavigateBack;
		private bool _disableCancel;
		private bool _hideTitle = false;

		public WizardViewModel(WizardPageDialogViewModel initialPage) {
			_initialPage = initialPage;
			_historyPages = new Stack<WizardPageDialogViewModel>();
		}

		/// <summary>
		/// Each get builds a new command; back is enabled only when there is history and back
		/// navigation hasn't been disabled.
		/// </summary>
		public ICommand NavigateBackCommand => new DelegateCommand(OnNavigateBack, OnCanNavigateBack);
		public ICommand CancelCommand => new DelegateCommand(OnCancel, () => !_disableCancel);
		public bool HideTitle { 
			get => _hideTitle;
			set { 
				if (value == _hideTitle) return;

				_hideTitle = value;
				RaisePropertyChanged(nameof(HideTitle));
			}
		}

		public WizardPageDialogViewModel CurrentPage {
			get => _currentPage;
			set {
				_currentPage = value;
				RaisePropertyChanged(nameof(CurrentPage));
			}
		}

		protected override Task OnLoaded() {
			ShowPage(_initialPage);
			return Task.CompletedTask;
		}

		protected internal override Task OnClosing(CancelEventArgs args) {
			// Closes an open page with false so the awaiting page loop is released.
			if (CurrentPage?.IsDialogOpen == true) {
				CurrentPage.CloseDialog(false);
			}
			return Task.CompletedTask;
		}

		private async Task ShowPage(WizardPageDialogViewModel page) {
			CurrentPage = page;
			// Runs until CurrentPage is null: cancel sets it to null explicitly, and finishing
			// leaves it null through NextPage.
			while (CurrentPage != null) {
				await Dialog.SubDialogOverlay.ShowDialog(CurrentPage);
				if (!CurrentPage.DialogResult && _navigateBack) {
					CurrentPage = _historyPages.Pop();
					_navigateBack = false;
				} else if (!CurrentPage.DialogResult) {
					CurrentPage = null;
					CloseDialog(false);
				} else {
					_historyPages.Push(CurrentPage);
					// NextPage is cast to a wizard page, so a non-null value of another type
					// throws here.
					CurrentPage = (WizardPageDialogViewModel)CurrentPage.NextPage;
					if (CurrentPage == null) {
						CloseDialog(true);
					}
				}
			}
		}

		public void DisableNavigateBack() => _disableNavigateBack = true;
		public void DisableCancel() => _disableCancel = true;

		private void OnCancel() {
			CurrentPage.CloseDialog(false);
		}

		/// <summary>
		/// Back is signalled as a false page result plus the _navigateBack flag, which the loop
		/// reads to pop history instead of closing.
		/// </summary>
		private void OnNavigateBack() {
			CurrentPage.CloseDialog(false);
			_navigateBack = true;
		}

		private bool OnCanNavigateBack() {
			return _historyPages.Count > 0 && !_disableNavigateBack;
		}
	}
}
