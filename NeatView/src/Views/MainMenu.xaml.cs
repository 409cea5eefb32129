/*
 * Implements a slide-out menu whose Items, Logo, LogoHeight and footer template are dependency
 * properties. Change callbacks forward Items and the footer template to named child elements.
 * While UseDarkSurface is true, a dark surface resource dictionary is merged into the menu grid
 * and the close button, and it is removed when the property turns false. UseDarkSurface follows
 * the MainMenuUseDarkSurface resource. Three click handlers swap the show button for the close
 * button and shadow overlay and back, and one of them first runs the closing storyboard.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Views
{
    public partial class MainMenu : UserControl
    {
        /// <summary>
        /// Non-null only while the dark surface is merged. ApplySurface uses it as the applied
        /// flag, and both dictionaries are set and cleared together.
        /// </summary>
        ResourceDictionary? _panelSurface;
        ResourceDictionary? _backButtonSurface;

        public MainMenu()
        {
            InitializeComponent();
            // The resource reference makes UseDarkSurface track MainMenuUseDarkSurface as found by
            // resource lookup, so each change of that resource reruns ApplySurface through the
            // property callback.
            SetResourceReference(UseDarkSurfaceProperty, "MainMenuUseDarkSurface");
            // Covers the case where the callback did not run. If the callback already merged the
            // dark surface, this call returns early because _panelSurface is set.
            ApplySurface();
        }

        #region Dependency Properties

        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(MainMenu), new PropertyMetadata(null, ItemsChangedCallback));
        public static readonly DependencyProperty LogoProperty = DependencyProperty.Register(nameof(Logo), typeof(object), typeof(MainMenu), new PropertyMetadata(null));
        public static readonly DependencyProperty LogoHeightProperty = DependencyProperty.Register(nameof(LogoHeight), typeof(double), typeof(MainMenu), new PropertyMetadata(80d));
        public static readonly DependencyProperty FooterDataTemplateProperty = DependencyProperty.Register(nameof(FooterDataTemplate), typeof(DataTemplate), typeof(MainMenu), new PropertyMetadata(null, OnFooterDataTemplateChanged));
        public static readonly DependencyProperty UseDarkSurfaceProperty = DependencyProperty.Register(nameof(UseDarkSurface), typeof(bool), typeof(MainMenu), new PropertyMetadata(false, (o, _) => ((MainMenu)o).ApplySurface()));

        static readonly Uri DarkSurfaceUri = new("pack://application:,,,/NeatView;component/Views/MainMenuDarkSurface.xaml");

        public double LogoHeight
        {
            get => (double)GetValue(LogoHeightProperty);
            set => SetValue(LogoHeightProperty, value);
        }

        private static void OnFooterDataTemplateChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            ((MainMenu)o).Footer.ContentTemplate = args.NewValue as DataTemplate;
        }
        public DataTemplate? FooterDataTemplate
        {
            get => (DataTemplate?)GetValue(FooterDataTemplateProperty);
            set => SetValue(FooterDataTemplateProperty, value);
        }

        public bool UseDarkSurface
        {
            get => (bool)GetValue(UseDarkSurfaceProperty);
            set => SetValue(UseDarkSurfaceProperty, value);
        }

        private void ApplySurface()
        {
            // Guards calls that arrive before InitializeComponent has connected the named
            // elements.
            if (MenuGrid is null)
            {
                return;
            }

            if (UseDarkSurface)
            {
                // Already applied, so returning here keeps repeated true values from merging
                // duplicate dictionaries.
                if (_panelSurface is not null)
                {
                    return;
                }
                // Both dictionaries load from the same pack URI, so the grid and the close button
                // each get their own instance of the same dark resources.
                _panelSurface = new ResourceDictionary { Source = DarkSurfaceUri };
                _backButtonSurface = new ResourceDictionary { Source = DarkSurfaceUri };
                MenuGrid.Resources.MergedDictionaries.Add(_panelSurface);
                CloseMenuButton.Resources.MergedDictionaries.Add(_backButtonSurface);
                return;
            }

            if (_panelSurface is not null)
            {
                MenuGrid.Resources.MergedDictionaries.Remove(_panelSurface);
                CloseMenuButton.Resources.MergedDictionaries.Remove(_backButtonSurface);
                _panelSurface = _backButtonSurface = null;
            }
        }

        public object? Logo
        {
            get => GetValue(LogoProperty);
            set => SetValue(LogoProperty, value);
        }

        public IEnumerable? Items
        {
            get => (IEnumerable?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        private static void ItemsChangedCallback(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            var x = (MainMenu)o;
            // A null value clears the list's ItemsSource.
            x.ItemsList.ItemsSource = (IEnumerable?)args.NewValue;
        }

        #endregion

        private void OnCloseMenuClick(object sender, RoutedEventArgs e)
        {
            ShowMenuButton.Visibility = Visibility.Visible;
            CloseMenuButton.Visibility = Visibility.Collapsed;
            ShadowOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs CloseMenuStoryboard, found through resource lookup from this control, then resets
        /// the buttons and overlay as OnCloseMenuClick does. FindResource throws if the key is not
        /// found.
        /// </summary>
        private void OnMenuButtonClick(object sender, RoutedEventArgs e)
        {
            ((System.Windows.Media.Animation.Storyboard)FindResource("CloseMenuStoryboard")).Begin(this);
            ShowMenuButton.Visibility = Visibility.Visible;
            CloseMenuButton.Visibility = Visibility.Collapsed;
            ShadowOverlay.Visibility = Visibility.Collapsed;
        }

        private void OnShowMenuClick(object sender, RoutedEventArgs e)
        {
            // Opening hides the show button and shows the close button and shadow overlay, and
            // both close handlers reverse exactly these three settings.
            ShowMenuButton.Visibility = Visibility.Collapsed;
            CloseMenuButton.Visibility = Visibility.Visible;
            ShadowOverlay.Visibility = Visibility.Visible;
        }
    }
}
