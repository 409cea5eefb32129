/*
 * Hosts a DialogViewModel in its own window. The constructor makes the main window the owner when
 * it can, hooks the view model's Closed event and the window's Closing event, and shows the view
 * model in SubDialogOverlay. Closing the window passes the cancel arguments to the view model.
 * When the view model raises Closed, the handler unhooks itself, clears DataContext and closes the
 * window. Because DataContext is then null, the Closing pass caused by that close returns early.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using NeatView.Controls;
using NeatView.ViewModels;

namespace NeatView.Views
{
    public partial class Dialog : CustomChromeWindow
    {
        /// <summary>
        /// These values are cast to int and passed by reference to DwmSetWindowAttribute, so their
        /// numbers must stay as listed.
        /// </summary>
        public enum DwmWindowCornerPreference : int
        {
            Default = 0,
            DoNotRound = 1,
            Round = 2,
            RoundSmall = 3
        }

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        public Dialog(DialogViewModel vm)
        {
            DataContext = vm;
            try
            {
                Owner = Application.Current.MainWindow;
            }
            catch (Exception)
            {
                // Models just don't have a parent.
            }

            // window styles depend on whether this dialog has a parent
            Style = (Style)TryFindResource("SecondaryWindowStyle");

            InitializeComponent();

            vm.Closed += VmOnClosed;
            Closing += OnClosing;
            // With no owner there is no parent window to center on, so the dialog is centered on
            // the screen.
            if (Owner is null)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            SubDialogOverlay.ShowStaticDialog(vm, true, null);

            // Corner setup waits for Loaded because the handle from WindowInteropHelper is zero
            // until the window has been created.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SetRoundedCorners();
        }

        private void SetRoundedCorners()
        {
            try
            {
                // Apply rounded corners through DWM for consistency across the app.
                var hwnd = new WindowInteropHelper(this).Handle;
                int corner = (int)DwmWindowCornerPreference.Round;
                DwmSetWindowAttribute(hwnd, 33, ref corner, sizeof(int));
            }
            catch (Exception)
            {
                // Fail silently if the DWM call isn't available.
            }
        }

        #region private methods

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // After VmOnClosed has cleared DataContext, its own Close() call lands here and
            // returns, so CloseDialog is not called a second time.
            if (DataContext is not DialogViewModel vm)
            {
                return;
            }

            vm.CloseDialog(e, false);
        }

        private void VmOnClosed(object? sender, EventArgs e)
        {
            // Don't let this fire again
            ((DialogViewModel)DataContext)!.Closed -= VmOnClosed;

            // clear dependencies
            DataContext = null;

            // actually close the window
            Close();
        }

        #endregion
    }
}
