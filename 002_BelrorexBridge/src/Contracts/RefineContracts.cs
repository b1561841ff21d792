using System.Collections.Generic;
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Request contract for refining a single HL7 segment
/// </summary>
public record RefineRequest
{
    /// <summary>
    /// Current segment content to be refined
    /// </summary>
    public required string MessageContent { get; init; }
    
    /// <summary>
    /// Original full message for context
    /// </summary>
    public string OriginalMessage { get; init; } = string.Empty;
    
    /// <summary>
    /// User's refinement instructions (comma-separated)
    /// </summary>
    public required string Prompt { get; init; }
    
    /// <summary>
    /// Standard to use (default: hl7)
    /// </summary>
    public string Standard { get; init; } = "hl7";
    
    /// <summary>
    /// Optional vendor profile identifier
    /// </summary>
    public string? VendorProfile { get; init; }
    
    /// <summary>
    /// Segment content alias (for SignalR compatibility)
    /// </summary>
    public string SegmentContent { get; init; } = string.Empty;
    
    /// <summary>
    /// Index of the segment being refined
    /// </summary>
    public int? SegmentIndex { get; init; }
};

/// <summary>
/// Response contract for refined HL7 segments
/// </summary>
public record RefineResponse
{
    /// <summary>
    /// Refined segment content
    /// </summary>
    public required string RefinedContent { get; init; }
    
    /// <summary>
    /// Alias for RefinedContent (for SignalR compatibility)
    /// </summary>
    public string RefinedMessage => RefinedContent;
    
    /// <summary>
    /// Whether the refined content is valid
    /// </summary>
    public bool IsValid { get; init; } = true;
    
    /// <summary>
    /// Alias for IsValid (for SignalR compatibility)
    /// </summary>
    public bool ValidationPassed => IsValid;
    
    /// <summary>
    /// Any validation errors found
    /// </summary>
    public List<string> Errors { get; init; } = [];
    
    /// <summary>
    /// Retry count if refinement needed correction
    /// </summary>
    public int RetryCount { get; init; } = 0;
};
