namespace Belrorex.Loft.Intelligence.Recognition;

/// <summary>
/// The monitor's standing conclusion about one interface — what it sends and how
/// recognition of it stands, unlike <see cref="ChannelRecognition"/>, which
/// concludes what a single message is.
/// </summary>
public record ChannelRecognitionState
{
    public required string InterfaceId { get; init; }
    public required ChannelRecognitionStatus Status { get; init; }

    /// <summary>The vendor detected from messages. Null when there isn't one.</summary>
    public string? DetectedVendor { get; init; }

    /// <summary>The standard detected from messages. Null when there isn't one.</summary>
    public string? DetectedStandard { get; init; }

    /// <summary>
    /// How reliable the detection is, when there is one.
    /// </summary>
    public double? Confidence { get; init; }

    /// <summary>
    /// Null when no profile matched, and set independently of the detected vendor and standard.
    /// </summary>
    public string? MatchedProfile { get; init; }

    public required int MessagesObserved { get; init; }
    public required DateTimeOffset FirstObservedAt { get; init; }
    /// <summary>
    /// Nullable unlike LastObservedAt, so an interface can have been observed without any detection
    /// having been made.
    /// </summary>
    public DateTimeOffset? LastDetectedAt { get; init; }
    public required DateTimeOffset LastObservedAt { get; init; }

}
