namespace Belrorex.Loft.Intelligence.Cloud.Models;

/// <summary>
/// Result of k-anonymity check for a cohort.
/// </summary>
public record KAnonymityResult
{
    /// <summary>
    /// The cohort key being checked.
    /// </summary>
    public required string CohortKey { get; init; }

    /// <summary>
    /// Number of installations in the cohort.
    /// </summary>
    public required int InstallationCount { get; init; }

    /// <summary>
    /// The k threshold used.
    /// </summary>
    public required int KThreshold { get; init; }

    /// <summary>
    /// Whether the cohort satisfies k-anonymity.
    /// </summary>
    public required bool IsSatisfied { get; init; }

    /// <summary>
    /// Whether the profile should be suppressed (not available for benchmark comparison).
    /// </summary>
    public bool IsSuppressed => !IsSatisfied;

    /// <summary>
    /// When this check was performed.
    /// </summary>
    public required DateTime CheckedAt { get; init; }
}

/// <summary>
/// Log entry for k-anonymity check.
/// </summary>
public record KAnonymityLogEntry
{
    /// <summary>
    /// Mirrors KAnonymityResult, except that IsSatisfied has no counterpart here.
    /// </summary>
    public required string CohortKey { get; init; }
    public required int InstallationCount { get; init; }
    public required int KThreshold { get; init; }
    /// <summary>
    /// Stored as a plain value, whereas KAnonymityResult derives IsSuppressed as the negation of
    /// IsSatisfied; nothing in this record ties it to InstallationCount and KThreshold.
    /// </summary>
    public required bool Suppressed { get; init; }
    public required DateTime LoggedAt { get; init; }
}
