namespace Belrorex.Loft.Evidence;

/// <summary>
/// Declares the provenance of a dollar figure shown in an evidence artifact.
/// Every cost must declare its basis so users know whether they are viewing
/// vendor-default presets, a customer-tuned matrix, or true labor cost.
/// </summary>
public enum CostBasis
{
    /// <summary>
    /// Built-in per-category USD cost model based on industry
    /// wrong-patient/wrong-medication cost studies.
    /// </summary>
    AnchorVendorDefault,

    /// <summary>
    /// Org-tunable cost matrix overriding vendor defaults with customer-specific figures.
    /// </summary>
    AnchorConfigured,

    /// <summary>
    /// Labor cost model based on org's fully-loaded labor rates (FTE × blended rate).
    /// </summary>
    Labor,

    /// <summary>
    /// The basis was not recorded or could not be read back.
    /// </summary>
    Unknown
}
