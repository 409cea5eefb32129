namespace NeatView.Enum
{
    /// <summary>
    /// The colour a button or menu item style picks; None keeps the default.
    /// </summary>
    public enum ButtonColor
    {
        None
    }
}
