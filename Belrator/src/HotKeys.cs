using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The in-app actions that take a keyboard shortcut, with their default chords. The names are
/// the ids the input bindings and the stored overrides use.
/// </summary>
public static class HotKeys
{
    public static readonly IReadOnlyList<HotKeyDefinition> DefaultHotKeys = new[]
    {
        new HotKeyDefinition("Nav.GlobalSearch", "Search notes", "Navigation", true, "Ctrl+Shift+F"),
        new HotKeyDefinition("Nav.OpenSettings", "Open settings", "Navigation", true, "Ctrl+,"),
        new HotKeyDefinition("Window.FullScreen", "Full screen", "Window", true, "F11"),
        new HotKeyDefinition("Notes.New", "New note", "Notes", true, "Ctrl+N"),
        new HotKeyDefinition("Notes.Find", "Find in note", "Notes", true, "Ctrl+F"),
        new HotKeyDefinition("Notes.Rename", "Rename note", "Notes", true, "F2"),
    };

    /// <summary>The action with the given id, ignoring case; null when there is none.</summary>
    public static HotKeyDefinition FindHotKey(string key)
    {
        return DefaultHotKeys.FirstOrDefault(h => string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase));
    }
}
