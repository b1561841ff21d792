namespace Belrorex.Loft.Commissioning.Health;

/// <summary>The chain's stage groups, ending at the decision.</summary>
public enum PriorAuthStage
{
    /// <summary>
    /// Order matters: values run along the chain and end at Decision.
    /// </summary>
    Discovery = 0,
    Documentation = 1,
    Submission = 2,
    Status = 3,
    Decision = 4
}
