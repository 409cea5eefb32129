/*
 * Window with a templated caption whose minimize, maximize and close buttons are found by name
 * once the template applies. After the native handle exists, OnSourceInitialized records the
 * display scale and installs a message hook. The hook keeps maximized windows within the monitor
 * work area unless full-screen mode is on. On newer Windows builds it reports the maximize button
 * to the system as a native maximize button so the snap layout flyout appears, and it forwards
 * clicks and hover state back to the WPF button. Setting IsFullScreenMode switches between a
 * captionless maximized state and the state and caption height saved on entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Control = System.Windows.Controls.Control;
using Rect = NeatView.Controls.Native.Rect;

namespace NeatView.Controls;

public class CustomChromeWindow : System.Windows.Window
{
    private Button _closeButton;
    private Button _maximizeButton;
    private Button _minimizeButton;

    /// <summary>
    /// Caption height saved when full-screen mode starts and restored when it ends.
    /// </summary>
    public double PreviousCaptionHeight = 0;

    private WindowState _previousState;
    /// <summary>
    /// Device pixels per device-independent unit, set in OnSourceInitialized; the hook uses it to
    /// scale button sizes into the screen pixels it receives.
    /// </summary>
    private float scaleFactor;
    private HwndSource hwndSource;

    /// <summary>
    /// Private WPF keys fetched through reflection so the hook can set the read-only IsMouseOver
    /// and IsPressed properties of the maximize button. WPF gets no client mouse input over that
    /// button once the hook answers its hit tests natively.
    /// </summary>
    static readonly DependencyPropertyKey s_uiElementIsMouseOverPropertyKey = (DependencyPropertyKey)
        typeof(UIElement).GetField("IsMouseOverPropertyKey", System.Reflection.BindingFlags.NonPublic |
                                                             System.Reflection.BindingFlags.Static).GetValue(null);

    static readonly DependencyPropertyKey s_buttonIsPressedPropertyKey = (DependencyPropertyKey)
        typeof(ButtonBase).GetField("IsPressedPropertyKey", System.Reflection.BindingFlags.NonPublic |
                                                            System.Reflection.BindingFlags.Static).GetValue(null);

    public static readonly DependencyProperty IsTitleHiddenProperty = DependencyProperty.Register(
        nameof(IsTitleHidden), typeof(bool), typeof(CustomChromeWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty IsButtonsHiddenProperty = DependencyProperty.Register(
        nameof(IsButtonsHidden), typeof(bool), typeof(CustomChromeWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty DialogIconProperty = DependencyProperty.Register(
        nameof(DialogIcon), typeof(object), typeof(CustomChromeWindow), new PropertyMetadata(null));

    public static readonly DependencyProperty IsFullScreenModeProperty = DependencyProperty.Register(
        nameof(IsFullScreenMode), typeof(bool), typeof(CustomChromeWindow),
        new PropertyMetadata(false, OnFullScrenModeChanged));

    public static readonly DependencyProperty ChromeCaptionHeightProperty = DependencyProperty.Register(
        nameof(ChromeCaptionHeight), typeof(double), typeof(CustomChromeWindow), new PropertyMetadata(0d));

    public static readonly DependencyProperty CaptionForegroundColorProperty = DependencyProperty.Register(
        nameof(CaptionForegroundColor), typeof(Brush), typeof(CustomChromeWindow), new PropertyMetadata(null));

    public static readonly DependencyProperty CustomShadowProperty = DependencyProperty.Register(
        nameof(CustomShadow), typeof(bool), typeof(CustomChromeWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty PromoContentProperty = DependencyProperty.Register(
        nameof(PromoContent), typeof(object), typeof(CustomChromeWindow),
        new PropertyMetadata(null));

    /// <summary>
    /// Stays false unless the DPI lookup in OnSourceInitialized succeeds; the hook's snap layout
    /// handling runs only while it is true.
    /// </summary>
    public bool _attemptApplySnapLayout { get; set; }

    public bool CustomShadow
    {
        get => (bool)GetValue(CustomShadowProperty);
        set => SetValue(CustomShadowProperty, value);
    }

    public object PromoContent
    {
        get => GetValue(PromoContentProperty);
        set => SetValue(PromoContentProperty, value);
    }

    /// <summary>
    /// TryFindResource returns null when the style key isn't found, in which case Style is set to
    /// null.
    /// </summary>
    public CustomChromeWindow()
    {
        Style = (Style)TryFindResource("CustomChromeWindowStyle");
    }

    public MsgWnd MsgWnd { get; protected set; }

    public Grid AdditionalButtonsContainer { get; private set; }

    public bool IsTitleHidden
    {
        get => (bool)GetValue(IsTitleHiddenProperty);
        set => SetValue(IsTitleHiddenProperty, value);
    }

    public bool IsButtonsHidden
    {
        get => (bool)GetValue(IsButtonsHiddenProperty);
        set => SetValue(IsButtonsHiddenProperty, value);
    }

    public object DialogIcon
    {
        get => GetValue(DialogIconProperty);
        set => SetValue(DialogIconProperty, value);
    }

    public bool IsFullScreenMode
    {
        get => (bool)GetValue(IsFullScreenModeProperty);
        set => SetValue(IsFullScreenModeProperty, value);
    }

    public Brush CaptionForegroundColor
    {
        get => (Brush)GetValue(CaptionForegroundColorProperty);
        set => SetValue(CaptionForegroundColorProperty, value);
    }

    public double ChromeCaptionHeight
    {
        get => (double)GetValue(ChromeCaptionHeightProperty);
        set => SetValue(ChromeCaptionHeightProperty, value);
    }

    /// <summary>
    /// Needs an existing window handle, so it is called from OnSourceInitialized; each call adds
    /// another hook.
    /// </summary>
    public void CompatibilityMaximizedNoneWindow()
    {
        var hwndSource = new WindowInteropHelper(this);
        var source = HwndSource.FromHwnd(hwndSource.Handle);
        source.AddHook(CompatibilityMaximizedNoneWindowProc);
    }

    /// <summary>
    /// The buttons are wired here because template parts exist only after the template is applied.
    /// A template lacking one of the named buttons makes the matching Register method throw when it
    /// attaches Click.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        RegisterMinimizeButton();
        RegisterMaximizeButton();
        RegisterCloseButton();

        AdditionalButtonsContainer = GetTemplateChild("PART_AdditionalChromeContentContainer") as Grid;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // If the presentation source or its target is unavailable, the exception is swallowed,
        // leaving scaleFactor at 0 and snap layout handling off.
        try
        {
            var source = PresentationSource.FromVisual(this);
            // M11 is the horizontal device-pixels-per-unit factor, so at 150% scaling it is 1.5,
            // dpi is 144 and scaleFactor is 1.5.
            double dpi = 96 * source.CompositionTarget.TransformToDevice.M11;
            scaleFactor = (float)(dpi / 96.0);
            _attemptApplySnapLayout = true;
        }
        catch (Exception)
        {
        }

        CompatibilityMaximizedNoneWindow();
        UpdateLayout();
    }

    private static void OnFullScrenModeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        ((CustomChromeWindow)obj).ToggleFullScreen();
    }

    private void RegisterCloseButton()
    {
        // Get the close button from our style by name
        _closeButton = (Button)GetTemplateChild("PART_WindowCaptionCloseButton");
        _closeButton.Click += (sender, args) => Close();
    }

    private void RegisterMaximizeButton()
    {
        // Get the maximize button from our style by name
        _maximizeButton = (Button)GetTemplateChild("PART_WindowCaptionMaximizeButton");

        // When the maximize button is clicked, toggle between maximized and normal
        _maximizeButton.Click += (sender, args) =>
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        };
    }

    private void RegisterMinimizeButton()
    {
        // Get the minimize button from our style by name
        _minimizeButton = (Button)GetTemplateChild("PART_WindowCaptionMinimizeButton");

        // When the minimize button is clicked, minimize the window
        _minimizeButton.Click += (sender, args) => { WindowState = WindowState.Minimized; };
    }

    private void ToggleFullScreen()
    {
        // Entering full screen saves the current state and caption height first; leaving restores
        // them.
        if (IsFullScreenMode)
        {
            _previousState = WindowState;
            PreviousCaptionHeight = ChromeCaptionHeight;
            ResizeMode = ResizeMode.NoResize;
        }

        // Reset it back to something the WindowChrome can respond to for resizing.
        WindowState = WindowState.Normal;
        // Passing through Normal makes this assignment a real state change even when the window
        // was already maximized, so the maximized bounds are applied anew.
        WindowState = IsFullScreenMode ? WindowState.Maximized : _previousState;
        ResizeMode = ResizeMode.CanResize;
        // A zero caption height removes the caption in full screen; leaving restores the saved
        // value.
        ChromeCaptionHeight = IsFullScreenMode ? 0 : PreviousCaptionHeight;
    }

    /// <summary>
    /// Returns IntPtr.Zero unless it answers a hit test itself; handled is set only for the
    /// maximize-button hit test and for WM_GETMINMAXINFO.
    /// </summary>
    private IntPtr CompatibilityMaximizedNoneWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (Environment.OSVersion.Version.Build >= 22000)
        {
            // Hit tests over the button are answered as nonclient, so a press arrives as
            // WM_NCLBUTTONDOWN instead of reaching WPF; raising Click keeps the button working.
            if (msg == WM_NCLBUTTONDOWN && _attemptApplySnapLayout)
            {
                if (IsMouseOverFromHook(lParam, _maximizeButton))
                {
                    _maximizeButton.RaiseEvent(
                        new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            }


            // Answering HTMAXBUTTON tells Windows the pointer is over a maximize button, which
            // lets it show its snap layout flyout. The hover flag is set by hand because WPF no
            // longer tracks the pointer there. Off the button, hover and pressed are cleared and
            // the message passes on.
            if (msg == WM_NCHITTEST && _attemptApplySnapLayout)
            {
                if (IsMouseOverFromHook(lParam, _maximizeButton))
                {
                    _maximizeButton.SetValue(s_uiElementIsMouseOverPropertyKey, true);
                    handled = true;
                    return new IntPtr(HTMAXBUTTON);
                }

                _maximizeButton.SetValue(s_uiElementIsMouseOverPropertyKey, false);
                _maximizeButton?.SetValue(s_buttonIsPressedPropertyKey, false);
            }
        }

        // Skipped in full-screen mode, so maximizing then covers the whole monitor; otherwise the
        // maximized bounds are limited to the work area.
        if (msg == WM_GETMINMAXINFO && !IsFullScreenMode)
        {
            Minmaxinfo mmi = (Minmaxinfo)Marshal.PtrToStructure(lParam, typeof(Minmaxinfo));
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                var monitorInfo = new Monitorinfo();

                GetMonitorInfo(monitor, monitorInfo);

                Rect rcWorkArea = monitorInfo.rcWork;
                Rect rcMonitorArea = monitorInfo.rcMonitor;
                // The maximized position is relative to the monitor, so a 40-pixel taskbar along
                // the top yields y = 40 and a height 40 less than the monitor's.
                mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
                mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
                mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
                mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
                // The maximum track size is set to the same values, so dragging a border cannot
                // make the window larger than the work area.
                mmi.ptMaxTrackSize.x = mmi.ptMaxSize.x;
                mmi.ptMaxTrackSize.y = mmi.ptMaxSize.y;
            }

            // Written back even when no monitor was found, in which case the structure is
            // unchanged; handled stops default processing.
            Marshal.StructureToPtr(mmi, lParam, true);
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// lParam packs screen x in the low word and y in the high word; casting to short keeps the
    /// negative coordinates of monitors left of or above the primary one. The button's size in
    /// units is multiplied by scaleFactor to match the pixel coordinates from PointToScreen, e.g.
    /// 46 units wide at 1.5 gives 69 pixels.
    /// </summary>
    private bool IsMouseOverFromHook(IntPtr lparam, FrameworkElement button)
    {
        var point = new Point((short)(lparam.ToInt64() & 0xFFFF), (short)(lparam.ToInt64() >> 16 & 0xFFFF));
        var buttonTopLeft = button.PointToScreen(new Point());

        return point.X >= buttonTopLeft.X && point.X <= buttonTopLeft.X + button.ActualWidth * scaleFactor &&
               point.Y >= buttonTopLeft.Y && point.Y <= buttonTopLeft.Y + button.ActualHeight * scaleFactor;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);

    [DllImport("user32", CharSet = CharSet.Auto)]
    public static extern bool GetMonitorInfo(IntPtr hMonitor, Monitorinfo lpmi);

    [DllImport("user32", CharSet = CharSet.Auto)]
    public static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

    private const int WM_NCHITTEST = 0x0084;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HTMAXBUTTON = 9;
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// Locks the global memory block and reads a null-terminated UTF-16 string from it. The unlock
    /// sits in finally, so it runs even if reading fails, and a null result becomes an empty
    /// string.
    /// </summary>
    private string ReadStringFromGlobalMemory(IntPtr hGlobal)
    {
        var pGlobal = GlobalLock(hGlobal);
        try
        {
            return Marshal.PtrToStringUni(pGlobal) ?? string.Empty;
        }
        finally
        {
            GlobalUnlock(hGlobal);
        }
    }
}
