namespace Belrorex.Loft.Intelligence.Cloud.Models;

/// <summary>
/// Confidence level indicating reliability of aggregated behavior profile data.
/// </summary>
public enum ConfidenceLevel
{
    /// <summary>Low confidence - sample size below 10 observations.</summary>
    Low = 0,
    /// <summary>Medium confidence - sample size 10-100 observations.</summary>
    Medium = 1,
    /// <summary>High confidence - sample size exceeds 100 observations.</summary>
    High = 2
}
