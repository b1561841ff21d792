namespace Belrorex.Loft.Intelligence.Recognition;

/// <summary>
/// Recognition status for one observed Belrorex-Loft channel.
/// </summary>
public enum ChannelRecognitionStatus
{
    /// <summary>Not enough observations have been accumulated yet.</summary>
    Learning,

    /// <summary>Channel profile confidence meets the recognized threshold.</summary>
    Recognized,

    /// <summary>Observations exist, but the signal is weak or mixed.</summary>
    Ambiguous,

    /// <summary>Enough observations exist, but no profile match was found.</summary>
    Unknown
}

/// <summary>
/// Thresholds for channel recognition lifecycle.
/// </summary>
public static class ChannelRecognitionThresholds
{
    /// <summary>Confidence threshold for a channel to become Recognized.</summary>
    public const double RecognizedConfidence = 0.80;

    /// <summary>Confidence threshold below which an observed channel is Ambiguous.</summary>
    public const double AmbiguousConfidence = 0.30;

    /// <summary>Minimum observations before a weak signal can become Unknown.</summary>
    public const int MinObservationsBeforeUnknown = 5;
}
