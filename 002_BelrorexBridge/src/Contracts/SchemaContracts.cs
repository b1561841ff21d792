using System.Collections.Generic;
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Generic API response wrapper providing consistent response format across all endpoints
/// </summary>
/// <typeparam name="T">Type of data returned on success</typeparam>
public record ApiResponse<T>
{
    /// <summary>
    /// Indicates whether the request succeeded
    /// </summary>
    public bool Success { get; init; }
    
    /// <summary>
    /// Response data (populated on success)
    /// </summary>
    public T? Data { get; init; }
    
    /// <summary>
    /// Error information (populated on failure)
    /// </summary>
    public ApiError? Error { get; init; }
    
    /// <summary>
    /// Error stays null here, so a response never carries both data and an error.
    /// </summary>
    public static ApiResponse<T> Ok(T data) => new() { Success = true, Data = data };
    /// <summary>
    /// Failure shape: Success is false and Error carries the code and message. Data is left at its
    /// default, which for a value-type T is a value like 0 rather than null, so callers should
    /// check Success instead of testing Data.
    /// </summary>
    public static ApiResponse<T> Fail(string code, string message) => new() 
    { 
        Success = false, 
        Error = new ApiError { Code = code, Message = message }
    };

    /// <summary>
    /// Same failure shape as Fail, but the error also carries the effective AI settings passed in
    /// by the caller.
    /// </summary>
    public static ApiResponse<T> Conflict(string code, string message, Belrorex.Core.Application.Interfaces.Intelligence.EffectiveAISettings current) =>
        new()
        {
            Success = false,
            Error = new ApiError { Code = code, Message = message, CurrentEffectiveSettings = current }
        };
}

/// <summary>
/// Detailed error information for API responses
/// </summary>
public record ApiError
{
    /// <summary>
    /// Error code for programmatic handling (e.g., "RATE_LIMIT", "VALIDATION_FAILED")
    /// </summary>
    public required string Code { get; init; }
    
    /// <summary>
    /// Human-readable error message
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Only the Conflict factory sets this. Errors built through Fail leave it null.
    /// </summary>
    public Belrorex.Core.Application.Interfaces.Intelligence.EffectiveAISettings? CurrentEffectiveSettings { get; init; }
}

/// <summary>
/// Response containing HL7 schema structure
/// </summary>
public record Hl7SchemaResponse
{
    /// <summary>
    /// HL7 standard (e.g., "HL7-v2.4")
    /// </summary>
    public required string Standard { get; init; }
    
    /// <summary>
    /// Schema version
    /// </summary>
    public required string Version { get; init; }
    
    /// <summary>
    /// Message type (e.g., "ADT^A01")
    /// </summary>
    public required string MessageType { get; init; }
    
    /// <summary>
    /// List of segments with resolved field definitions
    /// </summary>
    public required List<Hl7SegmentDto> Segments { get; init; }
}

/// <summary>
/// Information about user's request throttling status
/// </summary>
public record ThrottleInfo
{
    /// <summary>
    /// Throttle status (default: "throttled")
    /// </summary>
    public string Status { get; init; } = "throttled";
    
    /// <summary>
    /// Reason for throttling
    /// </summary>
    public required string Reason { get; init; }
    
    /// <summary>
    /// Number of requests remaining in current window
    /// </summary>
    public required long Remaining { get; init; }
    
    /// <summary>
    /// When the current rate limit window resets
    /// </summary>
    public required System.DateTime ResetsAt { get; init; }
    
    /// <summary>
    /// URL to upgrade subscription for higher limits
    /// </summary>
    public required string UpgradeUrl { get; init; }
}
