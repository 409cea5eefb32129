/*
 * Hosts one dialog view at a time. ShowDialog records the view model and builds the view from the
 * given type or the view model's DialogControl. It places the view either stretched or centred
 * inside a bordered grid, then awaits the view model's close before clearing the content and
 * restoring keyboard focus. ContentMargin is swapped for the dialog's duration and put back in a
 * finally block. A click on the background grid closes the recorded dialog, and Dispose only hands
 * the overlay to DisposeCallback.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NeatView.Misc;
using NeatView.ViewModels;
using NeatView.Views;

namespace NeatView.Controls
{
    /// <summary>
    /// Interaction logic for SubDialogOverlay.xaml
    /// </summary>
    public partial class SubDialogOverlay : UserControl, IDisposable
    {
        public static readonly DependencyProperty IsBackgroundBorderVisibleProperty =
            DependencyProperty.Register(nameof(IsBackgroundBorderVisible), typeof(bool),
                typeof(SubDialogOverlay), new PropertyMetadata(false));
        public bool IsBackgroundBorderVisible
        {
            get => (bool) GetValue(IsBackgroundBorderVisibleProperty);
            set => SetValue(IsBackgroundBorderVisibleProperty, value);
        }

        public static readonly DependencyProperty ContentBackgroundProperty =
            DependencyProperty.Register(nameof(ContentBackground), typeof(SolidColorBrush),
                typeof(SubDialogOverlay), new PropertyMetadata(null));
        public SolidColorBrush ContentBackground
        {
            get => (SolidColorBrush) GetValue(ContentBackgroundProperty);
            set => SetValue(ContentBackgroundProperty, value);
        }

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius),
                typeof(SubDialogOverlay), new PropertyMetadata(default(CornerRadius)));
        public CornerRadius CornerRadius
        {
            get => (CornerRadius) GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public static readonly DependencyProperty BackgroundResourceKeyProperty =
            DependencyProperty.Register(nameof(BackgroundResourceKey), typeof(string),
                typeof(SubDialogOverlay), new PropertyMetadata("BackgroundBrush"));
        public string BackgroundResourceKey
        {
            get => (string) GetValue(BackgroundResourceKeyProperty);
            set => SetValue(BackgroundResourceKeyProperty, value);
        }
        
        public static readonly DependencyProperty IsAnimationEnabledProperty =
            DependencyProperty.Register(nameof(IsAnimationEnabled), typeof(bool), typeof(SubDialogOverlay),
                new PropertyMetadata(true));

        public bool IsAnimationEnabled
        {
            get => (bool) GetValue(IsAnimationEnabledProperty);
            set => SetValue(IsAnimationEnabledProperty, value);
        }
        
        public SubDialogOverlay()
        {
            InitializeComponent();
        }

        public Action<SubDialogOverlay> DisposeCallback { get; set; }

        /// <summary>
        /// Both return null when the main window is not a TabbedWindow.
        /// </summary>
        public static SubDialogOverlay GetGlobalOverlay() => (Application.Current.MainWindow as TabbedWindow)?.SubDialogOverlay;
        public static DialogsControl GetDialogsOverlay() => (Application.Current.MainWindow as TabbedWindow)?.DialogsOverlay;

        public static readonly DependencyProperty ContentMarginProperty =
            DependencyProperty.Register(nameof(ContentMargin), typeof(Thickness),
                typeof(SubDialogOverlay), new PropertyMetadata(default(Thickness)));

        public Thickness ContentMargin
        {
            get => (Thickness) GetValue(ContentMarginProperty);
            set => SetValue(ContentMarginProperty, value);
        }

        /// <summary>
        /// Being async void, callers cannot await the close. It passes fillBackground false, so no
        /// background resource is applied.
        /// </summary>
        public async void ShowStaticDialog(DialogViewModel dialogVm, bool stretchContent = true, Type dialogControlType = null)
        {
            await ShowDialog(dialogVm, stretchContent, dialogControlType, false);
        }
        
        public async Task ShowDialog(DialogViewModel dialogVm, bool stretchContent = false, Type dialogControlType = null,
            bool fillBackground = true, bool preventBackgroundGrid = false, Thickness contentMargin = default)
        {
            // Recorded before the checks below; the background-grid click handler closes whichever
            // dialog was recorded last.
            _currentDialog = dialogVm;
            _setContentBackground = fillBackground;
            dialogVm.Overlay = this;

            // With no explicit control type, the view model must supply DialogControl; otherwise
            // the method returns before ContentMargin is touched.
            if (dialogControlType == null)
            {
                if (dialogVm?.DialogControl == null)
                    return;
            }

            var prevContentMargin = ContentMargin;

            ContentMargin = contentMargin;

            try
            {
                UserControl control = Utils.Instantiate<UserControl>(dialogControlType ?? dialogVm.DialogControl, dialogVm);
                // Every dialog view is created here, so its view model learns of the load here
                // (Control, Dialog and OnLoaded come from LoadedCommand).
                if (dialogVm != null)
                    control.Loaded += (s, e) => dialogVm.LoadedCommand.Execute(e);
                // Focus is captured only for centred dialogs, before SetContent can move it, and
                // is restored once the dialog closes.
                IInputElement focusedElement = stretchContent ? null : Keyboard.FocusedElement;

                SetContent(control, stretchContent, preventBackgroundGrid);
            
                // Suspends here until the view model reports the dialog closed; the content stays
                // shown until then.
                if (dialogVm != null)
                    await dialogVm.WaitUntilClosed();

                ClearContent();

                // Restore keyboard focus to the element that had it before the dialog opened
                if (focusedElement != null)
                {
                    // The earlier element may no longer accept focus; any failure is ignored so
                    // closing still completes.
                    try { Keyboard.Focus(focusedElement); } catch (Exception) { }
                }
            }
            finally
            {
                // Runs even if building or showing the view throws, so the caller's margin is put
                // back.
                ContentMargin = prevContentMargin;
            }
        }

        /// <summary>
        /// The most recently shown dialog, closed with false by a click on the background grid.
        /// </summary>
        private DialogViewModel _currentDialog = null;
        /// <summary>
        /// Set on each ShowDialog call and read by SetContent to decide whether the background
        /// resource is applied.
        /// </summary>
        private bool _setContentBackground = false;

        private void BackgroundGrid_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _currentDialog.CloseDialog(false);
        }

        public void ClearContent()
        {
            GuiUtils.Invoke(() =>
            {
                ContentGrid.Children.Clear();
                IsBackgroundBorderVisible = false;
            }, true);
        }

        private void SetContent(UserControl control, bool stretchContent = false, bool preventBackgroundGrid = false)
        {
            if (_setContentBackground)
            {
                // Resource references rather than fixed brushes, so the overlay and the view both
                // follow the resource named by BackgroundResourceKey if it is replaced.
                this.SetResourceReference(ContentBackgroundProperty, BackgroundResourceKey);
                control.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, BackgroundResourceKey);
            }
            
            // Removes any earlier dialog's content first, so the grid holds one dialog at a time.
            ClearContent();

            if (stretchContent)
            {
                control.HorizontalAlignment = HorizontalAlignment.Stretch;
                control.VerticalAlignment = VerticalAlignment.Stretch;
            }
            else
            {
                control.HorizontalAlignment = HorizontalAlignment.Center;
                control.VerticalAlignment = VerticalAlignment.Center;
            }

            // Only centred dialogs get the container. The styled border sits behind the view in
            // the same grid cell, and the view is inset by 3 on each side.
            if (!stretchContent && !preventBackgroundGrid)
            {
                IsBackgroundBorderVisible = true;

                Grid grid = new Grid() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center};
                Border border = new Border() { Style = Application.Current.FindResource("DialogContainerBorderStyle") as Style };

                control.Margin = new Thickness(3);

                grid.Children.Add(border);
                grid.Children.Add(control);

                ContentGrid.Children.Add(grid);
            }
            else
                ContentGrid.Children.Add(control);

            // PopupStoryboard must exist in this control's resources, or the cast fails; it plays
            // for each new content while animation is enabled.
            if (IsAnimationEnabled)
                ((Storyboard) this.Resources["PopupStoryboard"]).Begin();
        }

        public void Dispose()
        {
            DisposeCallback?.Invoke(this);
        }
    }
}
