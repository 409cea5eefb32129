/*
 * Holds an immutable description of one action's hotkey: the name used as its key, a display name,
 * a category, a required flag and its default gestures. The gestures are parsed once, in the
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;

public sealed class HotKeyDefinition
{
    private readonly string _name;
    private readonly string _displayName;
    private readonly string _category;
    private readonly bool _isRequired;
    private readonly IReadOnlyList<ParsedKeyGesture> _hotKeys;

    public HotKeyDefinition(string name, string displayName, string category, bool isRequired, params string[] hotKeys)
    {
        _name = name;
        _displayName = displayName;
        _category = category;
        _isRequired = isRequired;
        // Gestures that parse as invalid are dropped, so the list can be shorter than the input or
        // empty.
        _hotKeys = hotKeys.Select(ParsedKeyGesture.Parse).Where(x => x.IsValid()).ToList();
    }

    /// <summary>The action id the overrides are stored under.</summary>
    public string Key => _name;

    public string GetName()
    {
        return _name;
    }

    public string GetDisplayName()
    {
        return _displayName;
    }

    public string GetCategory()
    {
        return _category;
    }

    public bool IsRequired()
    {
        return _isRequired;
    }

    public IReadOnlyList<ParsedKeyGesture> GetHotKeys()
    {
        return _hotKeys;
    }
}
