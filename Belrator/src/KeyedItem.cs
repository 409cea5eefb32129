/// <summary>
/// Read-only holder of a key, a name and three extra strings, all fixed by the constructor; the key
/// and name are properties while the extras are read through getter methods.
/// </summary>
internal sealed class KeyedItem
{
    private readonly string key;
    private readonly string name;
    private readonly string firstExtra;
    private readonly string secondExtra;
    private readonly string thirdExtra;

    public KeyedItem(string key, string name, string firstExtra, string secondExtra, string thirdExtra)
    {
        this.key = key;
        this.name = name;
        this.firstExtra = firstExtra;
        this.secondExtra = secondExtra;
        this.thirdExtra = thirdExtra;
    }

    public string Key => key;

    public string Name => name;

    public string GetFirstExtra() => firstExtra;

    public string GetSecondExtra() => secondExtra;

    public string GetThirdExtra() => thirdExtra;
}
