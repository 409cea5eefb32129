/*
 * Sends named window messages to other running instances of a process by name. A name maps to a
 * message id through the main window's custom-message table, or else through
 * RegisterWindowMessage, and is posted without data. When a parameter is given, the string
 * "name:param" is sent with WM_COPYDATA instead. The first-process path targets the process's main
 * window handle. The all-processes path looks for a window whose title contains "HiddenForm",
 * first among top-level windows, then among each thread's windows.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace NeatView.Misc
{
    public static class WindowProcUtil
    {
        /// <summary>
        /// Maps a string to a message id that is the same in every process of the session that
        /// registers the same string.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        const uint GMEM_MOVEABLE = 0x0002;

        [DllImport("Kernel32", EntryPoint = "GlobalAlloc", SetLastError = true)]
        static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("Kernel32", EntryPoint = "GlobalLock", SetLastError = true)]
        static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("Kernel32", EntryPoint = "GlobalUnlock", SetLastError = true)]
        static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("Kernel32", EntryPoint = "GlobalFree", SetLastError = true)]
        static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        // Declare the GetWindowThreadProcessId function
        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        // Declare the EnumThreadWindows function
        [DllImport("user32.dll")]
        static extern bool EnumThreadWindows(uint dwThreadId, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        public static void RegisterCustomMessages(params string[] messages)
        {
            (Application.Current.MainWindow as Controls.CustomChromeWindow)?.MsgWnd.RegisterCustomMessages(messages);
        }

        /// <summary>
        /// Reverse lookup from name to id in the main window's table. It returns -1 when the main
        /// window is not a CustomChromeWindow, when there is no table, or when nothing matches;
        /// with duplicate names, the first one enumerated wins.
        /// </summary>
        private static int GetCustomMessageId(string msg)
        {
            var window = Application.Current.MainWindow as Controls.CustomChromeWindow;
            if (window?.MsgWnd.CustomMessages == null)
                return -1;
            
            foreach (var kvp in window.MsgWnd.CustomMessages)
            {
                if (kvp.Value == msg)
                    return kvp.Key;
            }
                
            return -1;
        }

        static void SendCustomMessage(string msgName, IntPtr wndPtr) // private
        {
            int msgID = GetCustomMessageId(msgName);
            if (msgID == -1)
            {
                // Falls back to the system-wide registration, so a receiver that registered the
                // same name gets the same id.
                msgID = (int)RegisterWindowMessage(msgName);
            }
            // PostMessage queues the message and returns at once; its result is ignored.
            PostMessage(wndPtr, (uint)msgID, IntPtr.Zero, IntPtr.Zero);
        }

        public static bool SendWndMessageToFirstProcess(string msg, string processName, string p = null)
        {
            int id = Process.GetCurrentProcess().Id;
            // Excludes the current process id; which instance counts as first follows the order
            // GetProcessesByName returns.
            var p2 = Process.GetProcessesByName(processName).FirstOrDefault(c => c.Id != id);
            if (p2 != null)
            {
                var ptr = p2.MainWindowHandle;
                // Without a parameter, a bare posted message is sent; with one, it is "msg:param",
                // so msg "Open" and p "a.txt" send "Open:a.txt".
                if (string.IsNullOrEmpty(p))
                {
                    SendCustomMessage(msg, ptr);
                }
                else
                {
                    SendMessageWithParam(ptr, msg + ":" + p);
                }
                // True means a process was found, not that the message was handled.
                return true;
            }
            return false;
        }

        public static bool SendWndMessageToAllProcesses(string msg, string processName, string p = null, bool includeOwnProcess = false)
        {
            int id = Process.GetCurrentProcess().Id;
            var processes = Process.GetProcessesByName(processName);
            // includeOwnProcess lets this instance receive its own broadcast.
            var p2 = includeOwnProcess ? processes.ToList() : processes.Where(c => c.Id != id).ToList();
            var result = false;
            foreach (var c in p2)
            {
                var ptr = FindHiddenWindow(c.Id);
                if (ptr == IntPtr.Zero)
                {
                    // Thread-level enumeration is the fallback when no top-level window matched.
                    ptr = FindHiddenThreadWindow(c.Id);
                }
                if (ptr != IntPtr.Zero)
                {
                    if (string.IsNullOrEmpty(p))
                    {
                        SendCustomMessage(msg, ptr);
                    }
                    else
                    {
                        SendMessageWithParam(ptr, msg + ":" + p);
                    }
                    // The result is true if at least one target window was found.
                    result = true;
                }
            }
            return result;
        }

        static IntPtr FindHiddenWindow(int processId)
        {
            IntPtr foundWindow = IntPtr.Zero;
            // The callback returns false to stop EnumWindows, and the match is passed out through
            // the captured foundWindow.
            EnumWindows((hWnd, lParam) =>
            {
                uint pid;
                GetWindowThreadProcessId(hWnd, out pid);

                if (pid == processId)
                {
                    var title = new StringBuilder(256);
                    // Titles longer than the 256-character buffer are cut, and the "HiddenForm"
                    // check is a case-sensitive substring match.
                    GetWindowText(hWnd, title, title.Capacity);

                    if (title.ToString().Contains("HiddenForm"))
                    {
                        foundWindow = hWnd;
                        return false; // Stop enumeration
                    }
                }

                return true; // Continue enumeration
            }, IntPtr.Zero);

            return foundWindow;
        }


        /// <summary>
        /// Each failure to reach the process or its threads, including the process exiting midway
        /// or access being denied, returns IntPtr.Zero instead of throwing.
        /// </summary>
        static IntPtr FindHiddenThreadWindow(int processId)
        {
            IntPtr foundWindow = IntPtr.Zero;

            // Get the process by ID
            Process process;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                // Process with the given ID is not running
                return IntPtr.Zero;
            }
            catch (InvalidOperationException)
            {
                // The process has exited or is inaccessible
                return IntPtr.Zero;
            }

            // Get all threads belonging to the process
            ProcessThreadCollection threads;
            try
            {
                threads = process.Threads;
            }
            catch (InvalidOperationException)
            {
                // The process has exited between obtaining the process object and accessing threads
                return IntPtr.Zero;
            }
            catch (Win32Exception)
            {
                // Access was denied due to insufficient permissions
                return IntPtr.Zero;
            }

            try
            {
                // Enumerate windows associated with each thread
                foreach (ProcessThread thread in threads)
                {
                    // EnumThreadWindows walks the windows owned by one thread; the same title test
                    // as the top-level search applies.
                    EnumThreadWindows((uint)thread.Id, (hWnd, lParam) =>
                    {
                        uint pid;
                        GetWindowThreadProcessId(hWnd, out pid);

                        if (pid == processId)
                        {
                            var title = new StringBuilder(256);
                            GetWindowText(hWnd, title, title.Capacity);

                            // Check if the window title contains "HiddenForm"
                            if (title.ToString().Contains("HiddenForm"))
                            {
                                foundWindow = hWnd;
                                return false; // Stop enumeration
                            }
                        }

                        return true; // Continue enumeration
                    }, IntPtr.Zero);

                    // Stop enumerating threads if the window was found
                    if (foundWindow != IntPtr.Zero)
                        break;
                }
            }
            catch (InvalidOperationException)
            {
                // The process has exited while enumerating threads
                return IntPtr.Zero;
            }

            return foundWindow;
        }



        /// <summary>
        /// Sends a string as WM_COPYDATA, which SendMessage delivers synchronously, so the buffer
        /// is still allocated while the receiver reads it.
        /// </summary>
        public static bool SendMessageWithParam(IntPtr targetHWnd, string args)
        {
            Win32.CopyDataStruct copyData = new Win32.CopyDataStruct();
            try
            {
                // UTF-16 uses two bytes per char, plus one extra char: "Open:a" (6 chars) gives 14
                // bytes.
                copyData.cbData = (args.Length + 1) * 2;
                copyData.lpData = Win32.LocalAlloc(0x0040, copyData.cbData);

                // Only args.Length chars are copied; the extra char slot is not written here.
                Marshal.Copy(args.ToCharArray(), 0, copyData.lpData, args.Length);

                copyData.dwData = (IntPtr)1;

                const int WM_COPYDATA = 0x004A;
                Win32.SendMessage(targetHWnd, WM_COPYDATA, IntPtr.Zero, ref copyData);
            }
            finally
            {
                // Runs even if sending throws, so the struct's Dispose is always called.
                copyData.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Callback shape for both enumerations; returning false stops the walk.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }
}
