using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

/// <summary>
/// One keyboard chord: a key plus an exact modifier set (or a bare key,
/// where <see cref="GetModifiers"/> is <see cref="ModifierKeys.None"/>).
/// Plugs into WPF command bindings and element input bindings alike.
/// </summary>
public sealed class ParsedKeyGesture : InputGesture, System.IEquatable<ParsedKeyGesture>
{
    /// <param name="key">Primary key.</param>
    /// <param name="modifiers">Required modifier set; <see cref="ModifierKeys.None"/> means unmodified.</param>
    public ParsedKeyGesture(Key key, ModifierKeys modifiers)
    {
        Key = key;
        _modifierSet = modifiers;
    }

    /// <summary>
    /// Lookup ignores case, so "enter", "ESC" and "PageUp" all resolve; aliases such as "Del" and
    /// "Delete" map to the same key.
    /// </summary>
    private static readonly Dictionary<string, Key> NameLookup = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Enter"] = Key.Return,
        ["Return"] = Key.Return,
        ["Backspace"] = Key.Back,
        ["Back"] = Key.Back,
        ["Delete"] = Key.Delete,
        ["Del"] = Key.Delete,
        ["Esc"] = Key.Escape,
        ["Escape"] = Key.Escape,
        ["Space"] = Key.Space,
        ["Tab"] = Key.Tab,
        ["Insert"] = Key.Insert,
        ["Home"] = Key.Home,
        ["End"] = Key.End,
        ["PageUp"] = Key.Prior,
        ["PageDown"] = Key.Next,
        ["Up"] = Key.Up,
        ["Down"] = Key.Down,
        ["Left"] = Key.Left,
        ["Right"] = Key.Right,
        [";"] = Key.Oem1,
        ["/"] = Key.Oem2,
        ["`"] = Key.Oem3,
        ["["] = Key.Oem4,
        ["]"] = Key.Oem6,
        ["\\"] = Key.Oem5,
        ["'"] = Key.Oem7,
        [","] = Key.OemComma,
        ["."] = Key.OemPeriod,
        ["-"] = Key.OemMinus,
        ["="] = Key.OemPlus,
    };

    private readonly ModifierKeys _modifierSet;

    /// <summary>The primary (non-modifier) key.</summary>
    public Key Key { get; }
    public ModifierKeys GetModifiers() => _modifierSet;

    /// <summary>
    /// True for a letter, digit or space bound without Control, Alt or Windows.
    /// </summary>
    public bool IsPlainCharacterKey()
    {
        // D0..D9 are the top-row digits; numpad digits are not counted as plain.
        var isPlainKey = (Key >= Key.A && Key <= Key.Z) || (Key >= Key.D0 && Key <= Key.D9) || Key == Key.Space;
        // Shift alone still counts as plain, so Shift+A is treated as a plain character key.
        return isPlainKey && (this.GetModifiers() & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == ModifierKeys.None;
    }

    /// <summary>Gesture matching: fires only on a matching key-down event.</summary>
    public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
    {
        var key = inputEventArgs as KeyEventArgs;
        if (key is null)
            return false;

        // Only key-down events count.
        if (!ReferenceEquals(key.RoutedEvent, Keyboard.KeyDownEvent) &&
            !ReferenceEquals(key.RoutedEvent, Keyboard.PreviewKeyDownEvent))
        {
            return false;
        }

        // Resolve the real key (`Key.System` arrives with the Alt modifier),
        // then require an exact modifier match — `Control+Z` must not
        // trigger `Control+Shift+Z`, and neither must fire with Alt held.
        var key1 = key.Key == Key.System ? key.SystemKey : key.Key;
        // Under an IME the event reports ImeProcessed, so the real key has to be read from
        // ImeProcessedKey.
        if (key1 == Key.ImeProcessed)
            key1 = key.ImeProcessedKey;

        // Modifiers must match exactly; extra held modifiers make the match fail.
        if (key1 != Key || key.KeyboardDevice.Modifiers != this.GetModifiers())
            return false;

        // A bare editing or navigation key stands down while a text input has
        // focus so typing still works normally.
        return !this.IsNavigationKey() || !IsTextInputFocused();
    }

    /// <summary>True for an editing or navigation key bound without Control, Alt or Windows.</summary>
    private bool IsNavigationKey()
    {
        // Once Control, Alt or Windows is part of the chord, the key is never treated as a bare
        // editing key.
        if ((this.GetModifiers() & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None)
            return false;

        switch (Key)
        {
            case Key.Back:
            case Key.Tab:
            case Key.Return:
            case Key.Prior:
            case Key.Next:
            case Key.End:
            case Key.Home:
            case Key.Left:
            case Key.Up:
            case Key.Right:
            case Key.Down:
            case Key.Insert:
            case Key.Delete:
                return true;
            default:
                return false;
        }
    }

    /// <summary>True when keyboard focus sits in a text-input control.</summary>
    private static bool IsTextInputFocused()
    {
        var focused = Keyboard.FocusedElement;
        // The browser type is compared by name, so this check needs no reference to CefSharp
        // types.
        return focused is System.Windows.Controls.Primitives.TextBoxBase ||
            focused is System.Windows.Controls.PasswordBox ||
            // Embedded CEF browser (CefSharp.Wpf.ChromiumWebBrowser).
            focused?.GetType().FullName == "CefSharp.Wpf.ChromiumWebBrowser";
    }

    /// <summary>
    /// Parses a string like <c>Control+Shift+Z</c>, <c>S</c>, or <c>Enter</c>.
    /// Missing modifiers are simply absent; malformed strings return <c>null</c>.
    /// </summary>
    public static ParsedKeyGesture Parse(string text)
    {
        return TryParse(text, out var gesture) ? gesture : null;
    }

    /// <summary>Try-variant of <see cref="Parse(string)"/>.</summary>
    public static bool TryParse(string text, out ParsedKeyGesture gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Modifiers may arrive in any order; the final token is the key.
        var segments = text.Split(new[] { '+' });
        var lastIndex = segments.Length - 1;
        var modifiers = ModifierKeys.None;

        // Every segment except the last must be a modifier; duplicates OR into the same flag, and
        // empty segments, as in "Ctrl++Z", are skipped.
        for (var index = 0; index < lastIndex; index++)
        {
            switch (segments[index].Trim().ToLowerInvariant())
            {
                case "":
                    break;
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
                case "windows":
                case "win":
                    modifiers |= ModifierKeys.Windows;
                    break;
                default:
                    return false;
            }
        }

        var keyToken = segments[lastIndex].Trim();
        if (!TryParseKey(keyToken, out var key))
            return false;

        gesture = new ParsedKeyGesture(key, modifiers);
        return true;
    }

    private static bool TryParseKey(string token, out Key key)
    {
        key = Key.None;
        if (string.IsNullOrEmpty(token))
            return false;

        // Named keys and punctuation first.
        if (NameLookup.TryGetValue(token, out key))
            return true;

        // Single letters and digits map straight onto the A–Z and D0–D9 ranges.
        if (token.Length == 1)
        {
            var upper = char.ToUpperInvariant(token[0]);
            if (upper >= 'A' && upper <= 'Z')
            {
                // Key.A..Key.Z are consecutive, so 'C' gives Key.A + 2.
                key = (Key)((int)Key.A + (upper - 'A'));
                return true;
            }

            if (upper >= '0' && upper <= '9')
            {
                // Key.D0..Key.D9 are consecutive, so "7" gives Key.D7.
                key = (Key)((int)Key.D0 + (upper - '0'));
                return true;
            }
        }

        // Numpad digits: "Num0".."Num9".
        if (token.StartsWith("Num", System.StringComparison.OrdinalIgnoreCase) && token.Length == 4 &&
            token[3] >= '0' && token[3] <= '9')
        {
            key = (Key)((int)Key.NumPad0 + (token[3] - '0'));
            return true;
        }

        // Anything else: WPF enum syntax (F1..F24, PageUp, NumLock, ...).
        return System.Enum.TryParse(token, true, out key) && key != Key.None;
    }

    /// <summary>Human-readable chord text, e.g. <c>Ctrl+Shift+Z</c>.</summary>
    public override string ToString()
    {
        // Capacity five covers four modifiers plus the key.
        var parts = new List<string>(5);
        if ((this.GetModifiers() & ModifierKeys.Control) == ModifierKeys.Control)
            parts.Add("Ctrl");
        if ((this.GetModifiers() & ModifierKeys.Alt) == ModifierKeys.Alt)
            parts.Add("Alt");
        if ((this.GetModifiers() & ModifierKeys.Shift) == ModifierKeys.Shift)
            parts.Add("Shift");
        if ((this.GetModifiers() & ModifierKeys.Windows) == ModifierKeys.Windows)
            parts.Add("Win");

        parts.Add(KeyToken(Key));
        return string.Join("+", parts);
    }

    private static string KeyToken(Key key)
    {
        // Same naming as the parser, so ToString round-trips through Parse.
        if (key >= Key.F1 && key <= Key.F24)
            return key.ToString(); // F1..F24

        if (key >= Key.D0 && key <= Key.D9)
            return key.ToString().Substring(1); // "D0" prints as "0"

        if (key >= Key.NumPad0 && key <= Key.NumPad9)
            return "Num" + key.ToString().Substring("NumPad".Length);

        switch (key)
        {
            case Key.Return:
                return "Enter";
            case Key.Back:
                return "Backspace";
            case Key.Delete:
                return "Delete";
            case Key.Escape:
                return "Esc";
            case Key.Oem1:
                return ";";
            case Key.Oem2:
                return "/";
            case Key.Oem3:
                return "`";
            case Key.Oem4:
                return "[";
            case Key.Oem6:
                return "]";
            case Key.Oem5:
                return "\\";
            case Key.Oem7:
                return "'";
            case Key.OemComma:
                return ",";
            case Key.OemPeriod:
                return ".";
            case Key.OemMinus:
                return "-";
            case Key.OemPlus:
                return "=";
            default:
                return key.ToString();
        }
    }

    /// <summary>Value equality on the chord ("Ctrl+Z").</summary>
    public bool Equals(ParsedKeyGesture other)
    {
        return other != null && other.Key == Key && other.GetModifiers() == this.GetModifiers();
    }

    /// <summary>Value equality on the chord.</summary>
    public override bool Equals(object obj)
    {
        return Equals(obj as ParsedKeyGesture);
    }

    public override int GetHashCode()
    {
        // 397 is an odd multiplier that spreads the key bits before the modifier flags are XORed
        // in.
        return ((int)Key * 397) ^ (int)this.GetModifiers();
    }

    /// <summary>True when <paramref name="text"/> parses to this same chord.</summary>
    public bool IsShortcut(string text)
    {
        return Equals(Parse(text));
    }
}

public static class ParsedKeyGestureExtensions
{
    /// <summary>False for a gesture that did not parse (null).</summary>
    public static bool IsValid(this ParsedKeyGesture gesture)
    {
        return gesture != null;
    }
}
