/*
 * Binds named actions to system-wide keyboard shortcuts through the Win32 hotkey API, with a
 * message window's handle as the owner of every registration. Initialize creates a single
 * instance. Static methods then reach it under one shared lock, so calls from different threads
 * run one at a time. Shortcut text such as "Ctrl+Shift+S" is parsed into WPF modifier and key
 * values, converted to Win32 flags and a virtual-key code, and registered under an integer id.
 * That id is kept in two dictionaries so lookup works in both directions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Input;
using NeatView.Controls;

internal class GlobalHotkeyManager : IDisposable
{
    // Win32 API declarations
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;
    /// <summary>
    /// MOD_NOREPEAT stops Windows from sending repeated notifications while the combination is held
    /// down.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;

    private readonly MsgWnd _messageWindow;
    private readonly Dictionary<string, int> _actionToHotkeyId = new Dictionary<string, int>();
    private readonly Dictionary<int, string> _hotkeyIdToAction = new Dictionary<int, string>();
    /// <summary>
    /// Ids start at 1 and are never reused; an id is taken on every registration attempt that
    /// parses, even if Windows then refuses it.
    /// </summary>
    private int _nextId = 1;
    private bool _disposed = false;
    private static GlobalHotkeyManager _instance;
    private static readonly object _lock = new object();

    private GlobalHotkeyManager(MsgWnd messageWindow)
    {
        _messageWindow = messageWindow ?? throw new ArgumentNullException(nameof(messageWindow));
    }

    /// <summary>
    /// A second call throws unless Shutdown ran in between; a null window throws
    /// ArgumentNullException from the constructor.
    /// </summary>
    public static void Initialize(MsgWnd messageWindow)
    {
        lock (_lock)
        {
            if (_instance != null)
                throw new InvalidOperationException("GlobalHotkeyManager is already initialized");
            _instance = new GlobalHotkeyManager(messageWindow);
        }
    }

    public static void RegisterHotKey(string actionId, string shortcutString)
    {
        lock (_lock)
        {
            if (_instance == null)
                throw new InvalidOperationException("GlobalHotkeyManager is not initialized");
            _instance.InternalRegisterHotKey(actionId, shortcutString);
        }
    }

    /// <summary>
    /// Returns null both when no manager is initialized and when the id is not recorded.
    /// </summary>
    internal static string GetActionId(int hotkeyId)
    {
        string actionId = null;
        lock (_lock)
        {
            return _instance?._hotkeyIdToAction.TryGetValue(hotkeyId, out actionId) == true ? actionId : null;
        }
    }

    /// <summary>
    /// Any existing binding for the action is removed first. A new shortcut therefore replaces the
    /// old one, and a blank or unparsable shortcut leaves the action unbound.
    /// </summary>
    private void InternalRegisterHotKey(string actionId, string shortcutString)
    {
        if (string.IsNullOrEmpty(actionId))
            return;

        // Unregister existing hotkey for this action
        if (_actionToHotkeyId.TryGetValue(actionId, out int existingId))
        {
            UnregisterHotKey(_messageWindow.Handle, existingId);
            _actionToHotkeyId.Remove(actionId);
            _hotkeyIdToAction.Remove(existingId);
        }

        // Parse and register new hotkey if shortcutString is not empty
        if (string.IsNullOrEmpty(shortcutString))
            return;

        if (!ParseShortcutString(shortcutString, out ModifierKeys modifiers, out Key key))
            return;

        int hotkeyId = _nextId++;
        uint winModifiers = ConvertToWinModifiers(modifiers);
        // Maps the WPF Key to a Win32 virtual-key code, for example Key.S to 0x53.
        int virtualKey = KeyInterop.VirtualKeyFromKey(key);

        // Resolves to the private user32 overload taking (IntPtr, int, uint, uint). If Windows
        // refuses, for instance because another program holds the combination, neither map is
        // changed and the action stays unbound.
        if (RegisterHotKey(_messageWindow.Handle, hotkeyId, winModifiers, (uint)virtualKey))
        {
            _actionToHotkeyId[actionId] = hotkeyId;
            _hotkeyIdToAction[hotkeyId] = actionId;
        }
    }

    /// <summary>
    /// Every part before the last must be a known modifier, matched trimmed and case-insensitively,
    /// or parsing fails; the last part names the key. "ctrl + shift + s" gives Control|Shift and
    /// Key.S.
    /// </summary>
    private static bool ParseShortcutString(string shortcutString, out ModifierKeys modifiers, out Key key)
    {
        modifiers = ModifierKeys.None;
        key = Key.None;

        if (string.IsNullOrEmpty(shortcutString))
            return false;

        var parts = shortcutString.Split('+');
        if (parts.Length == 0)
            return false;

        // Parse modifiers
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].Trim().ToLower())
            {
                case "ctrl":
                case "control":
                    modifiers |= ModifierKeys.Control;
                    break;
                case "alt":
                    modifiers |= ModifierKeys.Alt;
                    break;
                case "shift":
                    modifiers |= ModifierKeys.Shift;
                    break;
                case "win":
                case "windows":
                    modifiers |= ModifierKeys.Windows;
                    break;
                default:
                    return false; // Unknown modifier
            }
        }

        // Parse key (last part)
        string keyString = parts[parts.Length - 1].Trim();
        // A digit is the number-row key ("5" is Key.D5), not the Key value 5.
        if (int.TryParse(keyString, out _)) keyString = "D" + keyString;
        // Enum.TryParse ignores case. If it fails, the common names below are tried; "10" becomes
        // "D10", which matches neither, so the result is false.
        if (Enum.TryParse(keyString, true, out key))
            return true;

        // Common key names that differ from the Key enum
        switch (keyString.ToLower())
        {
            case "space":
                key = Key.Space;
                break;
            case "enter":
                key = Key.Return;
                break;
            case "backspace":
                key = Key.Back;
                break;
            case "delete":
                key = Key.Delete;
                break;
            case "insert":
                key = Key.Insert;
                break;
            case "home":
                key = Key.Home;
                break;
            case "end":
                key = Key.End;
                break;
            case "pageup":
                key = Key.Prior;
                break;
            case "pagedown":
                key = Key.Next;
                break;
            case "up":
                key = Key.Up;
                break;
            case "down":
                key = Key.Down;
                break;
            case "left":
                key = Key.Left;
                break;
            case "right":
                key = Key.Right;
                break;
            default:
                key = Key.None;
                break;
        }
        return key != Key.None;
    }

    /// <summary>
    /// Every result carries MOD_NOREPEAT; Control|Alt gives 0x4000 | 0x0002 | 0x0001 = 0x4003.
    /// </summary>
    private uint ConvertToWinModifiers(ModifierKeys modifiers)
    {
        uint winModifiers = MOD_NOREPEAT; // Prevent key repeat

        if (modifiers.HasFlag(ModifierKeys.Control))
            winModifiers |= MOD_CONTROL;
        if (modifiers.HasFlag(ModifierKeys.Alt))
            winModifiers |= MOD_ALT;
        if (modifiers.HasFlag(ModifierKeys.Shift))
            winModifiers |= MOD_SHIFT;
        if (modifiers.HasFlag(ModifierKeys.Windows))
            winModifiers |= MOD_WIN;

        return winModifiers;
    }

    /// <summary>
    /// Unregisters each recorded id and empties both maps. If this is the current instance, it also
    /// clears it so Initialize may run again. A second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // Unregister all hotkeys
        if (_messageWindow?.Handle != null && _messageWindow.Handle != IntPtr.Zero)
        {
            foreach (var hotkeyId in _hotkeyIdToAction.Keys)
            {
                UnregisterHotKey(_messageWindow.Handle, hotkeyId);
            }
        }

        _actionToHotkeyId.Clear();
        _hotkeyIdToAction.Clear();
        _disposed = true;

        // When reached from Shutdown, the same thread already holds this lock, and C# lock is
        // re-entrant.
        lock (_lock)
        {
            if (ReferenceEquals(_instance, this))
                _instance = null;
        }
    }

    public static void Shutdown()
    {
        lock (_lock)
        {
            _instance?.Dispose();
        }
    }
}

/// <summary>
/// Public entry point; each method forwards to the matching static method of GlobalHotkeyManager,
/// with the same exceptions.
/// </summary>
public static class HotkeyManager
{
    public static void Initialize(MsgWnd messageWindow)
    {
        GlobalHotkeyManager.Initialize(messageWindow);
    }

    public static void RegisterHotKey(string actionId, string shortcutString)
    {
        GlobalHotkeyManager.RegisterHotKey(actionId, shortcutString);
    }

    public static void Shutdown()
    {
        GlobalHotkeyManager.Shutdown();
    }
}
