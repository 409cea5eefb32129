/*
 * Provides an invisible window that receives cross-process messages and global hotkeys for its
 * owner and raises them as events. Senders either post a message registered by name, which
 * CustomMessages maps back to that name, or send WM_COPYDATA carrying 'name:param' text. Hotkey
 * ids are turned into action ids through GlobalHotkeyManager. The hook is attached once the window
 * handle exists, and the window closes when its owner closes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using NeatView.Misc;

namespace NeatView.Controls
{
    /// <summary>
    /// Hidden message window of a main window. Other instances find it by its "HiddenForm" title and
    /// post registered messages or send WM_COPYDATA ("name:param") to it; global hotkeys arrive here too.
    /// </summary>
    public class MsgWnd : Window, IDisposable
    {
        private const int WM_COPYDATA = 0x004A;
        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string lpString);

        private readonly Window _owner;
        /// <summary>
        /// Set by the Closed event, so Dispose closes the window at most once, whether the owner or
        /// the window itself closed first.
        /// </summary>
        private bool _closed;

        public MsgWnd(Window owner)
        {
            _owner = owner;
            Title = "HiddenForm";
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;
            ShowActivated = false;
            // Zero size, no taskbar button and no activation keep the window out of sight and out
            // of focus.
            Width = 0;
            Height = 0;
            // Closes with its owner, so the hidden window never keeps the application running.
            Closed += (_, __) => _closed = true;
            _owner.Closed += (_, __) => Dispose();
        }

        /// <summary>
        /// Registered message id -> message name.
        /// </summary>
        public Dictionary<int, string> CustomMessages { get; } = new Dictionary<int, string>();

        /// <summary>
        /// Zero until the window's HWND has been created.
        /// </summary>
        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        public event EventHandler<CustomMessageArgs> CustomMessage;

        public event EventHandler<HotkeyActionArgs> HotkeyAction;

        public void RegisterCustomMessages(params string[] messages)
        {
            foreach (var message in messages)
            {
                // RegisterWindowMessage returns the same id for the same string system-wide, so a
                // sender registering the name posts an id this map can translate; registering a
                // name again stores the same id.
                CustomMessages[(int)RegisterWindowMessage(message)] = message;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // OnSourceInitialized is the first point where the HWND exists, so the hook is added
            // here.
            HwndSource.FromHwnd(Handle)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                // wParam carries the hotkey id; ids GlobalHotkeyManager does not know are left
                // unhandled.
                var actionId = GlobalHotkeyManager.GetActionId(wParam.ToInt32());
                if (actionId != null)
                {
                    HotkeyAction?.Invoke(this, new HotkeyActionArgs(actionId));
                    handled = true;
                }
            }
            else if (msg == WM_COPYDATA)
            {
                // lpData is read as a null-terminated UTF-16 string and split at the first colon,
                // so 'go:a:b' gives name 'go' and parameter 'a:b', while text without a colon has
                // no parameter.
                var data = (Win32.CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(Win32.CopyDataStruct));
                var text = Marshal.PtrToStringUni(data.lpData) ?? string.Empty;
                var separator = text.IndexOf(':');
                var args = separator < 0
                    ? new CustomMessageArgs(text)
                    : new CustomMessageArgs(text.Substring(0, separator)) { Parameter = text.Substring(separator + 1) };
                CustomMessage?.Invoke(this, args);
                handled = true;
            }
            else if (CustomMessages.TryGetValue(msg, out var name))
            {
                CustomMessage?.Invoke(this, new CustomMessageArgs(name));
                handled = true;
            }

            // Zero is returned whether or not the message was handled; handled alone tells WPF to
            // stop passing the message on.
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (!_closed)
                Close();
        }
    }

    /// <summary>
    /// Carries the action id that GlobalHotkeyManager mapped from the pressed hotkey.
    /// </summary>
    public class HotkeyActionArgs : EventArgs
    {
        public HotkeyActionArgs(string actionId)
        {
            ActionId = actionId;
        }

        public string ActionId { get; }
    }
}
