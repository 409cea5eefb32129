/// <summary>
/// Holds a key with its display text; ToString returns the display text.
/// </summary>
internal sealed class KeyDisplayPair
{
    public KeyDisplayPair(string key, string display)
    {
        Key = key;
        Display = display;
    }

    public string Key { get; }
    public string Display { get; }

    public override string ToString()
    {
        return Display;
    }
}
