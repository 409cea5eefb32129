/*
 * Shows a prompt view whose bindings use the given view model, which is set as data context before
 * the XAML loads.
 */
using NeatView.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Views
{
    public partial class PromptDialog : UserControl
    {
        public PromptDialog (PromptDialogViewModel vm)
        {
            DataContext = vm;
            InitializeComponent();
        }
    }
}
