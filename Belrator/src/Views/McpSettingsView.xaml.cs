namespace Views {
	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using NeatView.Controls;

	/// <summary>MCP settings view.</summary>
	internal sealed partial class McpSettingsView : UserControl {

		/// <summary>Initializes the control.</summary>
		/// <param name="vm">The view-model.</param>
		internal McpSettingsView(McpSettingsViewModel vm) {
			// The view-model is set before InitializeComponent, so bindings resolve against it on
			// their first evaluation.
			DataContext = vm;
			InitializeComponent();

			this.PasswordInput.PreviewTextInput += OnPasswordPreviewTextInput;
			this.PasswordInput.PreviewKeyDown += OnPasswordPreviewKeyDown;
			DataObject.AddPastingHandler(this.PasswordInput, OnPasswordPasting);
		}

		/// <summary>Lets only Tab and caret navigation keys through.</summary>
		private static void OnPasswordPreviewKeyDown(object sender, KeyEventArgs e) {
			Key key = e.Key;
			bool allowed = key == Key.Tab
				|| key == Key.End
				|| key == Key.Home
				|| key == Key.Left
				|| key == Key.Right;
			// Every other key, including Back, Delete, Space and Enter, is swallowed, so only Tab
			// and caret moves can reach the box.
			if (!allowed) {
				e.Handled = true;
			}
		}

		/// <summary>The token is shown, not edited, so typed text never reaches the box.</summary>
		private static void OnPasswordPreviewTextInput(object sender, TextCompositionEventArgs e) {
			e.Handled = true;
		}

		/// <summary>Pasting would replace the token in the box, so it is cancelled.</summary>
		private static void OnPasswordPasting(object sender, DataObjectPastingEventArgs e) {
			e.CancelCommand();
		}

	}
}
