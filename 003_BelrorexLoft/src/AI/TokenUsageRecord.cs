using System;

namespace Belrorex.Loft.AI;

/// <summary>
/// Record of AI API usage for cost tracking.
/// </summary>
public record TokenUsageRecord
{
    /// <summary>
    /// AI provider used for this request.
    /// </summary>
    public required string Provider { get; init; }
    
    /// <summary>
    /// Number of tokens consumed in the request.
    /// </summary>
    public required int TokensUsed { get; init; }
    
    /// <summary>
    /// Estimated cost in USD for this request.
    /// </summary>
    public double EstimatedCost { get; init; }
    
    /// <summary>
    /// When the API request was made.
    /// </summary>
    public required DateTime Timestamp { get; init; }
    
    /// <summary>
    /// Type of operation (hl7-generation, summarization, analysis).
    /// </summary>
    public required string Operation { get; init; }
}
