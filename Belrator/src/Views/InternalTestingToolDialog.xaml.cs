namespace Views {

	using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for InternalTestingToolDialog.xaml
	/// </summary>
	internal sealed partial class InternalTestingToolDialog : UserControl {

		/// <summary>Initializes the dialog.</summary>
		/// <param name="vm">The view-model.</param>
		public InternalTestingToolDialog(
			TestNotificationsViewModel vm
		) {
			// The view-model is set before InitializeComponent, so bindings see it on their first
			// evaluation.
			this.DataContext = vm;
			this.InitializeComponent();
		}
	}
}
