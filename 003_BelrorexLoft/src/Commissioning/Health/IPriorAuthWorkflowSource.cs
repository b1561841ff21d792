namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// Observes the prior-auth chain's stages from CommunicationRequest state.
/// Reads counts off the server; never touches a payer.
/// </summary>
public interface IPriorAuthWorkflowSource
{
    /// <summary>
    /// Stage counts are read from server state only; no payer is contacted.
    /// </summary>
    Task<IReadOnlyList<PriorAuthStageHealth>> GetStagesAsync(string commissionId, CancellationToken ct = default);

    /// <summary>
    /// The QuestionnaireResponse completeness baseline, measured afresh per pass.
    /// </summary>
    Task<PriorAuthBaseline> GetBaselineAsync(string commissionId, CancellationToken ct = default);
}
