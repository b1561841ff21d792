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
    VendorDefaultMatrix,

    /// <summary>
    /// Org-tunable cost matrix overriding vendor defaults with customer-specific figures.
    /// </summary>
    CustomerTunedMatrix,

    /// <summary>
    /// Labor cost model based on org's fully-loaded labor rates (FTE × blended rate).
    /// </summary>
    Labor,

    /// <summary>
    /// The basis is not recorded (a catch stored before the basis column existed, or an unknown
    /// value).
    /// </summary>
    Unknown
}
