namespace Belrorex.Loft.Intelligence.Cloud.Models;

/// <summary>
/// Reason code explaining why a telemetry batch was rejected during validation.
/// </summary>
public enum BatchRejectionCode
{
    /// <summary>No rejection - batch was valid.</summary>
    None = 0,
    /// <summary>The batch payload could not be parsed.</summary>
    MalformedPayload = 1,
    /// <summary>Required fields (BatchId, InstallationId, etc.) are missing or empty.</summary>
    MissingRequiredFields = 2,
    /// <summary>The InstallationId does not match the expected format or was not found.</summary>
    InvalidInstallationId = 3,
    /// <summary>The installation has exceeded its rate limit for batch submissions.</summary>
    RateLimitExceeded = 4,
    /// <summary>A batch with the same BatchId was already received.</summary>
    DuplicateBatch = 5,
    /// <summary>Protected Health Information was detected in the payload.</summary>
    PhiDetected = 6,
    /// <summary>The batch uses an incompatible schema version.</summary>
    VersionIncompatible = 7
}
