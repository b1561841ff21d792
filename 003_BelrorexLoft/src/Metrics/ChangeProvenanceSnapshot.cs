namespace Belrorex.Loft.Metrics;

/// <summary>
/// Internal sentinels of the change-provenance store.
/// </summary>
public static class ChangeProvenanceSnapshot
{
    /// <summary>
    /// The subject budget a storage entry point passes when the caller's size cannot be
    /// represented as a budget: no subject is recorded, only the marker budget is enforced.
    /// Any other negative budget is refused.
    /// </summary>
    public const int UnrepresentableSizeObservation = -1;
}
