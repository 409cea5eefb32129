/*
 * Four shortcut display formats; Standard is 0, so it is the default value.
 */
namespace NeatView.Extent
{
    public enum ShortcutDisplayFormat
    {
        Standard,
        Compact,
        Spaced,
        Symbolic
    }
}
