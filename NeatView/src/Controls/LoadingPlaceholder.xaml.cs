/*
 * Code-behind that only initializes the XAML-defined content and adds no properties or behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalaSoft.MvvmLight.Ioc;
using NeatView.Misc;

namespace NeatView.Controls
{
    public partial class LoadingPlaceholder
    {
        public LoadingPlaceholder()
        {
            InitializeComponent();
        }
    }
}
