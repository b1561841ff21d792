using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.Evidence;

/// <summary>
/// Estimates USD cost-avoidance per prevention event.
/// </summary>
public interface ICatchCostModel
{
    /// <summary>
    /// Cost in whole US cents, so totals add up without rounding drift.
    /// </summary>
    long EstimateCents(CatchCategory category, ValidationResult validation);
    
    /// <summary>
    /// Same estimate as EstimateCents, with the detail an evidence artifact shows.
    /// </summary>
    CatchCostEstimate Estimate(CatchCategory category, ValidationResult validation);
}
