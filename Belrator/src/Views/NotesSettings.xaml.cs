/*
 * Settings view with no logic of its own; all of its behaviour comes from bindings to the
 * NotesSettingsViewModel given as DataContext.
 */
using System.Windows.Controls;
using Views;

namespace Views {
        internal sealed partial class NotesSettingsView : System.Windows.Controls.UserControl
        {
            internal NotesSettingsView(NotesSettingsViewModel viewModel)
            {
                DataContext = viewModel;
                InitializeComponent();
            }
        }
    }
