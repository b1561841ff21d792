namespace Belrorex.Loft.Intelligence.Cloud.Models;

/// <summary>
/// Result of batch validation.
/// </summary>
public record BatchValidationResult
{
    /// <summary>
    /// Whether the batch is valid for processing.
    /// </summary>
    public required bool IsValid { get; init; }

    /// <summary>
    /// The batch ID that was validated.
    /// </summary>
    public required string BatchId { get; init; }

    /// <summary>
    /// Human-readable rejection reason (if invalid).
    /// </summary>
    public string? RejectionReason { get; init; }

    /// <summary>
    /// Rejection code for programmatic handling.
    /// </summary>
    public BatchRejectionCode RejectionCode { get; init; }
}
