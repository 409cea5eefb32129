/*
 * Turns a TextBox into a shortcut recorder: with EnableShortcutCapture true the box is read-only,
 * swallows typed text and every key press, and writes the pressed combination into Text.
 * PreviewKeyDown first lets HandleSpecialKeys clear the box or move focus, then drops lone
 * modifiers and Tab and enforces RequireModifier. It then passes the key and Keyboard.Modifiers to
 * BuildShortcutString, whose words, symbols and separator follow DisplayFormat. Layout and
 * lifecycle events re-run EnsureTextBoxState to restore the read-only look after templates apply
 * or the box reappears, while the focus handlers set and remove a highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NeatView.Extent
{
    /// <summary>
    /// 快捷键捕获行为，用于 TextBox 附加属性
    /// </summary>
    public static class ShortcutCaptureBehavior
    {
        /// <summary>
        /// Keeps the exact PreviewKeyDown delegate attached to each TextBox so that disabling can
        /// detach it. An entry is removed only when EnableShortcutCapture goes back to false, not
        /// on Unloaded.
        /// </summary>
        private static readonly Dictionary<TextBox, KeyEventHandler> _eventHandlers = new Dictionary<TextBox, KeyEventHandler>();
        /// <summary>
        /// These keys never produce a shortcut: lone modifiers, lock and print keys, and Tab. They
        /// are checked after HandleSpecialKeys, so Escape, Backspace, Delete and Enter are
        /// unaffected. Because the test is on the key itself, Ctrl+Tab is dropped as well.
        /// </summary>
        private static readonly HashSet<Key> _ignoredKeys = new HashSet<Key>
        {
            Key.LeftCtrl, Key.RightCtrl, Key.LeftShift, Key.RightShift,
            Key.LeftAlt, Key.RightAlt, Key.LWin, Key.RWin, Key.Tab,
            Key.Capital, Key.NumLock, Key.Snapshot, Key.Pause
        };

        /// <summary>
        /// 是否启用快捷键捕获
        /// </summary>
        public static readonly DependencyProperty EnableShortcutCaptureProperty =
            DependencyProperty.RegisterAttached(
                "EnableShortcutCapture",
                typeof(bool),
                typeof(ShortcutCaptureBehavior),
                new PropertyMetadata(false, OnEnableShortcutCaptureChanged));

        public static bool GetEnableShortcutCapture(DependencyObject obj) => 
            (bool)obj.GetValue(EnableShortcutCaptureProperty);

        public static void SetEnableShortcutCapture(DependencyObject obj, bool value) => 
            obj.SetValue(EnableShortcutCaptureProperty, value);

        /// <summary>
        /// 是否允许清空（按 Esc 或 Backspace 清空）
        /// </summary>
        public static readonly DependencyProperty AllowClearProperty =
            DependencyProperty.RegisterAttached(
                "AllowClear",
                typeof(bool),
                typeof(ShortcutCaptureBehavior),
                new PropertyMetadata(true));

        public static bool GetAllowClear(DependencyObject obj) => 
            (bool)obj.GetValue(AllowClearProperty);

        public static void SetAllowClear(DependencyObject obj, bool value) => 
            obj.SetValue(AllowClearProperty, value);

        /// <summary>
        /// 是否要求组合键必须包含修饰键
        /// </summary>
        public static readonly DependencyProperty RequireModifierProperty =
            DependencyProperty.RegisterAttached(
                "RequireModifier",
                typeof(bool),
                typeof(ShortcutCaptureBehavior),
                new PropertyMetadata(false));

        public static bool GetRequireModifier(DependencyObject obj) => 
            (bool)obj.GetValue(RequireModifierProperty);

        public static void SetRequireModifier(DependencyObject obj, bool value) => 
            obj.SetValue(RequireModifierProperty, value);

        /// <summary>
        /// 快捷键显示格式
        /// </summary>
        public static readonly DependencyProperty DisplayFormatProperty =
            DependencyProperty.RegisterAttached(
                "DisplayFormat",
                typeof(ShortcutDisplayFormat),
                typeof(ShortcutCaptureBehavior),
                new PropertyMetadata(ShortcutDisplayFormat.Standard));

        public static ShortcutDisplayFormat GetDisplayFormat(DependencyObject obj) => 
            (ShortcutDisplayFormat)obj.GetValue(DisplayFormatProperty);

        public static void SetDisplayFormat(DependencyObject obj, ShortcutDisplayFormat value) => 
            obj.SetValue(DisplayFormatProperty, value);

        /// <summary>
        /// Runs only when the value actually changes, and only for a TextBox; setting the property
        /// on any other element has no effect. Enabling subscribes every handler and applies the
        /// captured state at once. Disabling detaches the handlers and resets IsReadOnly, the
        /// cursor and the background to fixed values rather than to what they were before.
        /// </summary>
        private static void OnEnableShortcutCaptureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = d as TextBox;
            if (textBox == null)
                return;

            if ((bool)e.NewValue)
            {
                // 启用时添加事件处理
                var handler = new KeyEventHandler(TextBox_PreviewKeyDown);
                // The indexer assignment overwrites any earlier entry for the same box instead of
                // throwing.
                _eventHandlers[textBox] = handler;
                textBox.PreviewKeyDown += handler;
                textBox.GotFocus += TextBox_GotFocus;
                textBox.LostFocus += TextBox_LostFocus;
                textBox.PreviewTextInput += TextBox_PreviewTextInput;
                
                // 添加 Loaded 事件处理，确保模板加载后正确设置样式
                textBox.Loaded += TextBox_Loaded;
                
                // 添加可见性变化事件处理（用于 TabItem 切换）
                textBox.IsVisibleChanged += TextBox_IsVisibleChanged;
                
                // 添加布局更新事件处理（用于延迟渲染）
                textBox.LayoutUpdated += TextBox_LayoutUpdated;
                
                // 添加 Unloaded 事件处理（用于重置状态）
                textBox.Unloaded += TextBox_Unloaded;
                
                // The state is applied here as well as from Loaded, since the property may be set
                // on a box that is already loaded.
                EnsureTextBoxState(textBox);
            }
            else
            {
                // 禁用时移除事件处理并还原状态
                if (_eventHandlers.TryGetValue(textBox, out var handler))
                {
                    textBox.PreviewKeyDown -= handler;
                    _eventHandlers.Remove(textBox);
                }
                textBox.GotFocus -= TextBox_GotFocus;
                textBox.LostFocus -= TextBox_LostFocus;
                textBox.PreviewTextInput -= TextBox_PreviewTextInput;
                textBox.Loaded -= TextBox_Loaded;
                textBox.IsVisibleChanged -= TextBox_IsVisibleChanged;
                textBox.LayoutUpdated -= TextBox_LayoutUpdated;
                textBox.Unloaded -= TextBox_Unloaded;

                textBox.IsReadOnly = false;
                textBox.Cursor = Cursors.IBeam;
                textBox.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Re-reads the attached flag, so it changes nothing once capture is off. Each call forces
        /// read-only, the hand cursor and a transparent background, which also wipes any focus
        /// highlight set earlier.
        /// </summary>
        private static void EnsureTextBoxState(TextBox textBox)
        {
            if (GetEnableShortcutCapture(textBox))
            {
                textBox.IsReadOnly = true;
                textBox.Cursor = Cursors.Hand;
                textBox.Background = Brushes.Transparent;
            }
        }

        private static void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                EnsureTextBoxState(textBox);
            }
        }

        /// <summary>
        /// LayoutUpdated is raised after any layout pass, not only passes involving this box, so
        /// this handler runs often. Each run reapplies EnsureTextBoxState, background included.
        /// </summary>
        private static void TextBox_LayoutUpdated(object sender, EventArgs e)
        {
            // 布局更新时持续确保状态正确
            // 这会捕获延迟渲染和模板重新应用的情况
            if (sender is TextBox textBox)
            {
                EnsureTextBoxState(textBox);
            }
        }

        /// <summary>
        /// Only the change to visible matters; becoming hidden does nothing here.
        /// </summary>
        private static void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // 当可见性改变时，确保状态正确
            if (sender is TextBox textBox && textBox.IsVisible)
            {
                EnsureTextBoxState(textBox);
            }
        }

        private static void TextBox_Unloaded(object sender, RoutedEventArgs e)
        {
            // 当从视觉树移除时，清理状态（TabControl 切换时触发）
            if (sender is TextBox textBox)
            {
                // Unloading only resets the highlight; handlers stay attached so a box that is
                // shown again keeps capturing.
                textBox.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Looks the key up through Application.FindResource, which throws when the key is missing.
        /// That exception, a missing Application, or a resource that is not a Brush each yield
        /// null, so the caller can fall back.
        /// </summary>
        private static Brush? FindResource(string resourceKey)
        {
            try
            {
                return Application.Current?.FindResource(resourceKey) as Brush;
            }
            catch
            {
                return null;
            }
        }

        private static void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                EnsureTextBoxState(textBox);
                // EnsureTextBoxState runs first because it resets Background. The highlight then
                // comes from the application's HighlightBrush resource or, failing that, the
                // system highlight brush.
                textBox.Background = FindResource("HighlightBrush") ?? SystemColors.HighlightBrush;
                textBox.SelectAll();
            }
        }

        private static void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                EnsureTextBoxState(textBox);
                textBox.Background = Brushes.Transparent;
            }
        }

        private static void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 阻止所有普通文本输入
            e.Handled = true;
        }

        /// <summary>
        /// Every key is marked handled before anything else, so no key, ignored ones included,
        /// reaches the TextBox's own editing or caret handling. Keyboard.Modifiers is read at the
        /// moment of the press, so holding Ctrl and then pressing A gives Ctrl with key A.
        /// </summary>
        private static void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            // 拦截所有按键
            e.Handled = true;

            var modifiers = Keyboard.Modifiers;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            // Without this line, Alt+F4 would be recorded as the key System instead of F4.
            var realKey = e.Key == Key.System ? e.SystemKey : e.Key;

            // 处理特殊键
            if (HandleSpecialKeys(textBox, realKey, modifiers))
                return;

            // 忽略单独的修饰键
            if (_ignoredKeys.Contains(realKey))
                return;

            // 如果要求必须有修饰键，检查是否有修饰键
            if (GetRequireModifier(textBox) && modifiers == ModifierKeys.None)
                return;

            // 构建快捷键字符串
            var format = GetDisplayFormat(textBox);
            // In Standard format, Ctrl+Shift+S gives "Ctrl+Shift+S". With RequireModifier true, a
            // bare S returns earlier and leaves Text unchanged, while Shift+S passes because Shift
            // counts as a modifier.
            var shortcut = BuildShortcutString(realKey, modifiers, format);

            if (!string.IsNullOrEmpty(shortcut))
            {
                // Text is replaced, never appended, so the box holds one combination at a time.
                textBox.Text = shortcut;
                textBox.CaretIndex = textBox.Text.Length;
            }
        }

        /// <summary>
        /// Returns true when the key was fully dealt with and capture must stop. Escape clears only
        /// when AllowClear is true; otherwise it falls through and is recorded as "Escape".
        /// Backspace and Delete clear regardless of AllowClear, but only with no modifier held, so
        /// Ctrl+Back is recorded as "Ctrl+Backspace". Enter, with any modifiers, moves focus to the
        /// next element and is never recorded.
        /// </summary>
        private static bool HandleSpecialKeys(TextBox textBox, Key key, ModifierKeys modifiers)
        {
            switch (key)
            {
                case Key.Escape:
                    if (GetAllowClear(textBox))
                    {
                        textBox.Text = "";
                        return true;
                    }
                    break;

                case Key.Back:
                case Key.Delete:
                    if (modifiers == ModifierKeys.None)
                    {
                        textBox.Text = "";
                        return true;
                    }
                    break;

                case Key.Return:
                    textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Modifiers always come in the fixed order Ctrl, Alt, Shift, Win, whatever the order they
        /// were pressed in. For Ctrl+Shift+A, Standard or Compact give "Ctrl+Shift+A", Spaced gives
        /// "Ctrl + Shift + A" and Symbolic gives "⌃⇧A".
        /// </summary>
        private static string BuildShortcutString(Key key, ModifierKeys modifiers, ShortcutDisplayFormat format)
        {
            var parts = new List<string>();

            // 添加修饰键
            if (modifiers.HasFlag(ModifierKeys.Control))
                parts.Add(GetModifierString("Ctrl", format));
            if (modifiers.HasFlag(ModifierKeys.Alt))
                parts.Add(GetModifierString("Alt", format));
            if (modifiers.HasFlag(ModifierKeys.Shift))
                parts.Add(GetModifierString("Shift", format));
            if (modifiers.HasFlag(ModifierKeys.Windows))
                parts.Add(GetModifierString("Win", format));

            // 添加按键
            var keyString = GetKeyString(key, format);
            if (!string.IsNullOrEmpty(keyString))
                parts.Add(keyString);

            if (parts.Count == 0)
                return "";

            var separator = GetSeparator(format);
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Only Symbolic changes the text; Standard, Compact and any other value keep the plain
        /// name.
        /// </summary>
        private static string GetModifierString(string modifier, ShortcutDisplayFormat format)
        {
            return format switch
            {
                ShortcutDisplayFormat.Compact => modifier,
                ShortcutDisplayFormat.Symbolic => modifier switch
                {
                    "Ctrl" => "⌃",
                    "Alt" => "⌥",
                    "Shift" => "⇧",
                    "Win" => "⊞",
                    _ => modifier
                },
                _ => modifier
            };
        }

        /// <summary>
        /// Letters keep their enum name, top-row digits drop the leading D (D5 gives "5"), and
        /// keypad digits drop the NumPad prefix (NumPad7 gives "Num7"). OEM keys map to fixed
        /// characters without regard to Shift or keyboard layout. Arrows become symbols only in
        /// Symbolic, and any other unlisted key falls back to its enum name, such as "F5" or
        /// "Escape".
        /// </summary>
        private static string GetKeyString(Key key, ShortcutDisplayFormat format)
        {
            return key switch
            {
                >= Key.A and <= Key.Z => key.ToString(),
                >= Key.D0 and <= Key.D9 => key.ToString().Substring(1),
                >= Key.NumPad0 and <= Key.NumPad9 => "Num" + key.ToString().Substring(6),
                Key.Oem1 => ";",
                Key.Oem2 => "/",
                Key.Oem3 => "`",
                Key.Oem4 => "[",
                Key.Oem6 => "]",
                Key.Oem102 => "\\",
                Key.Oem7 => "'",
                Key.OemComma => ",",
                Key.OemPeriod => ".",
                Key.OemMinus => "-",
                Key.OemPlus => "=",

                Key.Up => format == ShortcutDisplayFormat.Symbolic ? "↑" : "Up",
                Key.Down => format == ShortcutDisplayFormat.Symbolic ? "↓" : "Down",
                Key.Left => format == ShortcutDisplayFormat.Symbolic ? "←" : "Left",
                Key.Right => format == ShortcutDisplayFormat.Symbolic ? "→" : "Right",
                Key.Space => "Space",
                Key.Return => "Enter",
                Key.Back => "Backspace",
                Key.Delete => "Delete",
                Key.Insert => "Insert",
                Key.Home => "Home",
                Key.End => "End",
                Key.Prior => "PageUp",
                Key.Next => "PageDown",
                Key.Tab => "Tab",

                _ => key.ToString()
            };
        }

        /// <summary>
        /// Symbolic joins parts with no separator, so the symbols sit directly next to the key, as
        /// in "⌃A"; Standard and unknown values use "+".
        /// </summary>
        private static string GetSeparator(ShortcutDisplayFormat format)
        {
            return format switch
            {
                ShortcutDisplayFormat.Compact => "+",
                ShortcutDisplayFormat.Spaced => " + ",
                ShortcutDisplayFormat.Symbolic => "",
                _ => "+"
            };
        }
    }
}
