/// <summary>
///     Base parameters for all scheduled jobs in Belrator.
/// </summary>
internal sealed class DefaultScheduledJobParameters: Ixvanix.Common.Jobs.BaseScheduledJobParameters {
    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="DefaultScheduledJobParameters" /> class.
    /// </summary>
    public DefaultScheduledJobParameters() { }

    #endregion Constructors
}
