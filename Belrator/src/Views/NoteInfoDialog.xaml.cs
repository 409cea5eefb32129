namespace Views {
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for NoteInfoDialog.xaml
	/// </summary>
	internal sealed partial class NoteInfoDialogView : UserControl {

		/// <summary>Initialize Info Dialog</summary>
		/// <param name="vm">The view-model.</param>
		internal NoteInfoDialogView(
			NoteInfoDialog vm
		) {
			// The view-model is set before InitializeComponent, so bindings see it on their first
			// evaluation.
			DataContext = vm;
			InitializeComponent();
		}
	}
}
