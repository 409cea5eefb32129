namespace NeatView.Enum
{
    /// <summary>
    /// The look a button style picks through ButtonExtensions.ButtonType.
    /// </summary>
    public enum ButtonType
    {
        Default
    }
}
