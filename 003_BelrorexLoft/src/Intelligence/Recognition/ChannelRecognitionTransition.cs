/*
 * Immutable record of one interface's recognition status change, with optional vendor, profile and
 * confidence details and the time the change was observed.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belrorex.Loft.Intelligence.Recognition;

/// <summary>
/// Records when an interface's recognition status changes.
/// </summary>
public record ChannelRecognitionTransition
{
    public required string InterfaceId { get; init; }
    public required ChannelRecognitionStatus FromStatus { get; init; }
    public required ChannelRecognitionStatus ToStatus { get; init; }
    /// <summary>
    /// These three optional values stay null unless set at creation.
    /// </summary>
    public string? DetectedVendor { get; init; }
    public string? MatchedProfile { get; init; }
    public double? Confidence { get; init; }
    public required DateTimeOffset ObservedAt { get; init; }
}
