using System.Runtime.InteropServices;

namespace NeatView.Controls
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// The MINMAXINFO structure of WM_GETMINMAXINFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Minmaxinfo
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }
}

namespace NeatView.Controls.Native
{
    /// <summary>
    /// The Win32 RECT. Kept in its own namespace so it does not hide System.Windows.Rect in NeatView.Controls;
    /// Monitorinfo.cs and CustomChromeWindow.cs import it with a using alias.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
