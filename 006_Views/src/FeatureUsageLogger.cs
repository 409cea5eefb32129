using System;
using System.Globalization;
using System.IO;

/// <summary>
/// Notes which features were used in the app's usage log, and builds the payload sent with user
/// feedback.
/// </summary>
internal sealed class FeatureUsageLogger
{
    public static FeatureUsageLogger Instance { get; } = new FeatureUsageLogger();

    private readonly object _lock = new object();

    private FeatureUsageLogger()
    {
    }

    /// <summary>
    /// Records that feedback was sent (its length, not its text) and returns the ratings to send
    /// with it; the rating dialog asks for none, so each is left unset.
    /// </summary>
    public FeedbackPayload LogUserFeedback(string text)
    {
        try
        {
            var line = string.Format(CultureInfo.InvariantCulture, "{0:o}\tfeedback\t{1}{2}", DateTime.UtcNow, (text ?? string.Empty).Length, Environment.NewLine);
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(DirectoryConfigurationProvider.GetLogsDir(), "Usage.txt"), line);
            }
        }
        catch
        {
        }

        return new FeedbackPayload(null, null, null);
    }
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
