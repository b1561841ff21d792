/*
 * Record with one required boolean, which must be assigned at creation even when false.
 */
namespace Belrorex.Bridge;
public record PrivateTargetRevealRequest
{
    public required bool AcknowledgePrivateTarget { get; init; }
}
