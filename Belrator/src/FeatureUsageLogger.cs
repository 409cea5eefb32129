/// <summary>
/// Builds the payload sent with user feedback.
/// </summary>
internal sealed class FeatureUsageLogger
{
    public static FeatureUsageLogger Instance { get; } = new FeatureUsageLogger();

    private FeatureUsageLogger()
    {
    }

    /// <summary>
    /// The ratings to send with the feedback text: the stars given in the rating dialog, null
    /// where none was given.
    /// </summary>
    public FeedbackPayload LogUserFeedback(string text, int design, int performance, int functionality)
    {
        return new FeedbackPayload(Stars(design), Stars(performance), Stars(functionality));
    }

    private static int? Stars(int rating) => rating > 0 ? rating : null;
}

/// <summary>
/// The ratings sent with a feedback message: design, performance and functionality.
/// </summary>
internal sealed class FeedbackPayload
{
    private readonly int? _design;
    private readonly int? _performance;
    private readonly int? _functionality;

    public FeedbackPayload(int? design, int? performance, int? functionality)
    {
        _design = design;
        _performance = performance;
        _functionality = functionality;
    }

    public int? tt() => _design;

    public int? tv() => _performance;

    public int? tu() => _functionality;
}
