namespace Ixvanix.App.ViewModels.Chrome
{
    /// <summary>
    /// Where the radio stands with its stream.
    /// </summary>
    public enum ConnectionState
    {
        Ready,
        Connecting,
        Playing,
        Failed
    }
}
