/*
 * Overlay that holds popup elements in one container, with a closing border that covers the area
 * behind them. HideAll collapses the children without removing them and raises ClosedAll with the
 * element that asked. Add and Remove change what the container holds.
 */
using NeatView.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NeatView.Views
{
    /// <summary>
    /// Interaction logic for PopupOverlay.xaml
    /// </summary>
    public partial class PopupOverlay : UserControl
    {
        public event EventHandler<UIElement> ClosedAll;
        public PopupOverlay()
        {
            InitializeComponent();
       }

        public void Add(UIElement element)
        {
            ChildContainer.Children.Add(element);
        }

        public void Remove(UIElement element)
        {
            // Removes the element only if the container holds it.
            if (ChildContainer.Children.IndexOf(element) != -1)
                ChildContainer.Children.Remove(element);
        }

        public void HideAll(UIElement source = null)
        {
            foreach (var item in ChildContainer.Children.OfType<UIElement>())
            {
                item.Visibility = Visibility.Collapsed;
            }
            InvokeCloseAll(source);
        }
        public void ShowClosingBorder()
        {
            ClosingBorder.Visibility = Visibility.Visible;
        }
        public void HideClosingBorder()
        {
            ClosingBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A click here raises ClosedAll twice with a null source: once directly, then again from
        /// HideAll.
        /// </summary>
        private void ClosingBorderMouseDown(object sender, MouseButtonEventArgs e)
        {
            HideClosingBorder();
            InvokeCloseAll();
            HideAll();
        }

        protected virtual void InvokeCloseAll(UIElement source = null)
        {
            ClosedAll?.Invoke(this, source);
        }
    }
}
