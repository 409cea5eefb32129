/*
 * Turns key presses into a shortcut string such as "Ctrl+Shift+F5", shows it in a read-only text
 * box, and republishes that text as a list of tokens. OnPreviewKeyDown swallows every key and
 * applies the clear, focus-move, ignore and modifier-required rules in turn. It then builds the
 * string with BuildShortcutString and GetKeyString. Writing Text raises OnTextChanged, which
 * rebuilds Keys from the text, so Keys follows Text whether a key press or outside code set it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NeatView.Controls
{
    public class HotkeyBox : TextBox
    {
        /// <summary>
        /// When true, a key pressed with no modifier held is not recorded.
        /// </summary>
        public static readonly DependencyProperty RequireModifierProperty =
            DependencyProperty.Register(
                nameof(RequireModifier),
                typeof(bool),
                typeof(HotkeyBox),
                new PropertyMetadata(false));

        /// <summary>
        /// When true, Escape clears the shortcut; when false, Escape is recorded like any other
        /// key, as "Escape".
        /// </summary>
        public static readonly DependencyProperty AllowClearProperty =
            DependencyProperty.Register(
                nameof(AllowClear),
                typeof(bool),
                typeof(HotkeyBox),
                new PropertyMetadata(true));

        /// <summary>
        /// Keys is read-only to outside code, because only this class holds the key needed to set
        /// it.
        /// </summary>
        private static readonly DependencyPropertyKey KeysPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(Keys),
                typeof(IReadOnlyList<string>),
                typeof(HotkeyBox),
                new PropertyMetadata(null));

        public static readonly DependencyProperty KeysProperty = KeysPropertyKey.DependencyProperty;

        /// <summary>
        /// These keys are never recorded as the main key. The modifier keys appear only as prefixes
        /// read from Keyboard.Modifiers, and Tab, Caps Lock, Num Lock, Print Screen and Pause are
        /// dropped entirely.
        /// </summary>
        private static readonly HashSet<Key> _ignoredKeys = new HashSet<Key>
        {
            Key.LeftCtrl, Key.RightCtrl, Key.LeftShift, Key.RightShift,
            Key.LeftAlt, Key.RightAlt, Key.LWin, Key.RWin,
            Key.Tab, Key.Capital, Key.NumLock, Key.Snapshot, Key.Pause
        };

        /// <summary>
        /// Makes WPF look up a default style keyed by HotkeyBox instead of using TextBox's.
        /// </summary>
        static HotkeyBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HotkeyBox), new FrameworkPropertyMetadata(typeof(HotkeyBox)));
        }

        /// <summary>
        /// The box is read-only with a hidden caret, so its text changes only through the key
        /// handler or through code.
        /// </summary>
        public HotkeyBox()
        {
            IsReadOnly = true;
            IsReadOnlyCaretVisible = false;
        }

        public bool RequireModifier
        {
            get { return (bool)GetValue(RequireModifierProperty); }
            set { SetValue(RequireModifierProperty, value); }
        }

        public bool AllowClear
        {
            get { return (bool)GetValue(AllowClearProperty); }
            set { SetValue(AllowClearProperty, value); }
        }

        public IReadOnlyList<string> Keys
        {
            get { return (IReadOnlyList<string>)GetValue(KeysProperty); }
            private set { SetValue(KeysPropertyKey, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateKeys();
        }

        /// <summary>
        /// Splits Text on '+' into trimmed parts and puts a "+" entry between each pair, so "Ctrl +
        /// Alt+K" becomes ["Ctrl", "+", "Alt", "+", "K"]. Empty or null text gives null. The
        /// capacity n*2-1 is exactly the parts plus the separators.
        /// </summary>
        private void UpdateKeys()
        {
            var value = Text;
            if (string.IsNullOrEmpty(value))
            {
                Keys = null;
                return;
            }

            var split = value.Split('+');
            var list = new List<string>(split.Length * 2 - 1);
            for (int i = 0; i < split.Length; i++)
            {
                if (i > 0)
                {
                    list.Add("+");
                }

                list.Add(split[i].Trim());
            }

            Keys = list;
        }

        /// <summary>
        /// Marking the event handled first stops the TextBox from acting on any key, including
        /// typing and caret movement.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            e.Handled = true;

            var modifiers = Keyboard.Modifiers;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this
            // unwraps it and a combination can be recorded as "Alt+F".
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            switch (key)
            {
                case Key.Escape when AllowClear:
                    Text = string.Empty;
                    return;
                // Backspace and Delete clear the box only when pressed alone; with a modifier they
                // fall through and are recorded, for example as "Ctrl+Backspace".
                case Key.Back when modifiers == ModifierKeys.None:
                case Key.Delete when modifiers == ModifierKeys.None:
                    Text = string.Empty;
                    return;
                // Enter is never recorded; it moves focus to the next control instead.
                case Key.Return:
                    MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    return;
            }

            if (_ignoredKeys.Contains(key))
            {
                return;
            }

            if (RequireModifier && modifiers == ModifierKeys.None)
            {
                return;
            }

            // Text is replaced only by a non-empty result; otherwise the previous shortcut stays.
            string shortcutText = BuildShortcutString(key, modifiers);
            if (!string.IsNullOrEmpty(shortcutText))
            {
                Text = shortcutText;
            }
        }

        /// <summary>
        /// Text input is swallowed as well, so characters produced by a key press never reach the
        /// box.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = true;
            base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// Modifiers come first in the fixed order Ctrl, Alt, Shift, Win, whatever order they were
        /// pressed in. The key name follows, and all parts are joined by "+", so Shift+Ctrl+S
        /// yields "Ctrl+Shift+S".
        /// </summary>
        private static string BuildShortcutString(Key key, ModifierKeys modifiers)
        {
            var parts = new List<string>();

            if (modifiers.HasFlag(ModifierKeys.Control))
            {
                parts.Add("Ctrl");
            }
            if (modifiers.HasFlag(ModifierKeys.Alt))
            {
                parts.Add("Alt");
            }
            if (modifiers.HasFlag(ModifierKeys.Shift))
            {
                parts.Add("Shift");
            }
            if (modifiers.HasFlag(ModifierKeys.Windows))
            {
                parts.Add("Win");
            }

            string keyString = GetKeyString(key);
            if (!string.IsNullOrEmpty(keyString))
            {
                parts.Add(keyString);
            }

            return string.Join("+", parts);
        }

        /// <summary>
        /// Function keys keep their enum name ("F5"), and top-row digits drop the leading D ("D7" →
        /// "7"). Numpad digits become "Num" plus the digit ("NumPad3" → "Num3"). Listed keys get a
        /// fixed name or their punctuation character, and any other key falls back to its enum
        /// name.
        /// </summary>
        private static string GetKeyString(Key key)
        {
            if (key >= Key.F1 && key <= Key.F24)
            {
                return key.ToString();
            }

            if (key >= Key.D0 && key <= Key.D9)
            {
                return key.ToString().Substring(1);
            }

            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                return "Num" + key.ToString().Substring(6);
            }

            switch (key)
            {
                case Key.Up: return "Up";
                case Key.Down: return "Down";
                case Key.Left: return "Left";
                case Key.Right: return "Right";
                case Key.Space: return "Space";
                case Key.Return: return "Enter";
                case Key.Back: return "Backspace";
                case Key.Delete: return "Delete";
                case Key.Insert: return "Insert";
                case Key.Home: return "Home";
                case Key.End: return "End";
                case Key.Prior: return "PageUp";
                case Key.Next: return "PageDown";
                case Key.Tab: return "Tab";
                case Key.Oem1: return ";";  // Semi-Colon
                case Key.Oem2: return "/";  // Forward Slash
                case Key.Oem3: return "`";  // Tilde
                case Key.Oem4: return "[";  // Left Square Bracket
                case Key.Oem6: return "]";  // Right Square Bracket
                case Key.Oem102: return "\\";  // Backslash
                case Key.Oem7: return "'";  // Quotes
                case Key.OemComma: return ",";
                case Key.OemPeriod: return ".";
                case Key.OemMinus: return "-";
                // OemPlus is shown as "=", so no key name here contains the '+' that UpdateKeys
                // splits on.
                case Key.OemPlus: return "=";
                default: return key.ToString();
            }
        }
    }
}
