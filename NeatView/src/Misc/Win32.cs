/*
 * Declares LocalAlloc and LocalFree from kernel32 and a user32 SendMessage that takes a
 * COPYDATASTRUCT by reference. The struct's Dispose frees lpData with LocalFree and zeroes it, so
 * a second Dispose on the same variable does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace NeatView.Misc
{
    /// <summary>
    /// Native calls for passing a string to another process's window with WM_COPYDATA.
    /// </summary>
    public static class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct : IDisposable
        {
            public IntPtr dwData;
            /// <summary>
            /// The size in bytes of the buffer lpData points to.
            /// </summary>
            public int cbData;
            public IntPtr lpData;

            public void Dispose()
            {
                if (lpData != IntPtr.Zero)
                {
                    LocalFree(lpData);
                    lpData = IntPtr.Zero;
                }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalAlloc(int flag, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr p);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyDataStruct lParam);
    }
}
