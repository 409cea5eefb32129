public sealed class StartupMarker {
    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="StartupMarker" /> class.
    /// </summary>

    public StartupMarker() { }

    #endregion Constructors
}
