using System;
using System.Collections.Generic;
using System.Linq;
using Ixvanix.Common;
using Ixvanix.Common.Implementation;
using Ixvanix.Models.Settings;
using Autofac;

/// <summary>
///     Keeps the user's keyboard-shortcut overrides and persists them to the hotkey settings.
/// </summary>
public static class HotkeyOverrides
{
    /// <summary>
    /// Resolved from the container on first use and then cached for the process.
    /// </summary>
    private static SettingsHotkeys _settings;

    /// <summary>
    ///     Raised after a chord override is added, replaced, reset, or cleared.
    /// </summary>
    private static event EventHandler OverridesChanged;

    public static void AddChangedHandler(EventHandler handler)
    {
        OverridesChanged += handler;
    }

    public static void RemoveChangedHandler(EventHandler handler)
    {
        OverridesChanged -= handler;
    }

    private static SettingsHotkeys Settings
    {
        get { return _settings ?? (_settings = ContainerService.GetContainer().Resolve<ISettingService>().GetSettings<SettingsHotkeys>()); }
    }

    /// <summary>
    ///     Returns every effective chord for an action: its full default set by default, or the single replacement chord if the
    ///     user rebound it. Empty if the action is unknown.
    /// </summary>
    public static IReadOnlyList<ParsedKeyGesture> GetBindings(string actionKey)
    {
        var action = HotKeys.FindHotKey(actionKey);
        if (action == null)
        {
            return Array.Empty<ParsedKeyGesture>();
        }

        // An override replaces all default chords with one. An unparsable or empty stored value
        // leaves the action unbound.
        if (Settings.Overrides.TryGetValue(actionKey, out var serialized))
        {
            var key = ParsedKeyGesture.Parse(serialized);
            return key != null ? new[] { key } : Array.Empty<ParsedKeyGesture>();
        }

        return action.GetHotKeys();
    }

    /// <summary>Display text for every effective chord joined by ", ".</summary>
    public static string GetDisplayText(string actionKey)
    {
        return string.Join(", ", GetBindings(actionKey).Select(k => k.ToString()));
    }

    /// <summary>True when the user has rebound this action.</summary>
    public static bool HasOverride(string actionKey)
    {
        return Settings.Overrides.ContainsKey(actionKey);
    }

    /// <summary>Sets the shortcut override for an action; null <paramref name="chord"/> means unbound.</summary>
    public static void SetBinding(string actionKey, ParsedKeyGesture chord)
    {
        var action = HotKeys.FindHotKey(actionKey);
        // Only actions for which IsRequired returns true can be rebound.
        if (action == null || !action.IsRequired())
        {
            return;
        }

        // An unbound action is stored as an empty string.
        var serialized = chord?.ToString() ?? string.Empty;
        // A chord equal to the defaults removes the entry instead of storing a redundant override.
        if (AppliesAllDefaults(action, chord))
        {
            Settings.Overrides.Remove(actionKey);
        }
        else
        {
            Settings.Overrides[actionKey] = serialized;
        }

        Settings.Save();
        OverridesChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Resets one action to its defaults.</summary>
    public static void ClearOverride(string actionKey)
    {
        if (!Settings.Overrides.Remove(actionKey))
        {
            return;
        }

        Settings.Save();
        OverridesChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Resets every action to its defaults; no-op when nothing was customized.</summary>
    public static void ClearAllOverrides()
    {
        if (Settings.Overrides.Count == 0)
        {
            return;
        }

        Settings.Overrides.Clear();
        Settings.Save();
        OverridesChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Reports what binding <paramref name="chord"/> would overwrite, or <c>null</c> if free.</summary>
    public static HotKeyDefinition FindDefinition(string actionKey, ParsedKeyGesture chord)
    {
        if (chord == null)
        {
            return null;
        }

        // Keys are compared case-insensitively, and against every effective binding, including user
        // overrides.
        return HotKeys.DefaultHotKeys.FirstOrDefault(other =>
            !string.Equals(other.Key, actionKey, StringComparison.OrdinalIgnoreCase)
            && GetBindings(other.Key).Any(k => k.Equals(chord)));
    }

    /// <summary>True when <paramref name="chord"/> matches the action's default chords exactly (no defaults for a <c>null</c> chord).</summary>
    private static bool AppliesAllDefaults(HotKeyDefinition action, ParsedKeyGesture chord)
    {
        if (chord == null)
        {
            // Null matches only an action with no default chords. Actions with several defaults
            // never match any single chord.
            return action.GetHotKeys().Count == 0;
        }

        return action.GetHotKeys().Count == 1 && action.GetHotKeys()[0].Equals(chord);
    }
}
