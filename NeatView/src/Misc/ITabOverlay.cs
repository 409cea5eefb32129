using NeatView.Controls;

namespace NeatView.Misc
{
    /// <summary>
    /// A tab's content that offers the overlay its sub-dialogs are shown in.
    /// </summary>
    public interface ITabOverlay
    {
        SubDialogOverlay Overlay { get; }
    }
}
