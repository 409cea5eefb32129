/*
 * Declaration order fixes each colour's underlying integer, starting from zero.
 */
namespace NeatView.Controls
{
    public enum BadgeColor
    {
        Green,
        Red,
        Blue,
        Yellow,
        Violet,
        Orange,
        Amber,
        Gray,
        LightGray,
        DarkGray
    }
}
