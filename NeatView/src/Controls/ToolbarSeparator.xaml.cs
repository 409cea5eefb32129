/*
 * Code-behind for a toolbar separator that only loads its XAML.
 */
using System.Windows.Controls;

namespace NeatView.Controls;

public partial class ToolbarSeparator : UserControl
{
    public ToolbarSeparator()
    {
        InitializeComponent();
    }
}
