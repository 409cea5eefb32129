/*
 * Managed layout of the Win32 MONITORINFO structure for interop. cbSize is prefilled with the
 * marshaled size, as the native call expects.
 */
using System.Runtime.InteropServices;
using Rect = NeatView.Controls.Native.Rect;

namespace NeatView.Controls;

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
public class Monitorinfo
{
    public int cbSize = Marshal.SizeOf(typeof(Monitorinfo));
    public Rect rcMonitor;
    public Rect rcWork;
    public int dwFlags = 0;
}
