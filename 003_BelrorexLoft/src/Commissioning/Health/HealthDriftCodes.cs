namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// Local signal types for the three new health drift kinds. These are local
/// Belrorex signals — never declarations, never decoded, never a Belrorex edit.
/// </summary>
public static class HealthDriftCodes
{
    /// <summary>
    /// Prefixed LOFT_HEALTH_ so these never collide with the LOFT_DRIFT_ metadata signals; the
    /// string is the identity, so keep it fixed.
    /// </summary>
    public const string ResourceAbsent = "LOFT_HEALTH_RESOURCE_ABSENT";
    public const string SchemaDrift = "LOFT_HEALTH_SCHEMA_DRIFT";
    public const string SearchRegression = "LOFT_HEALTH_SEARCH_REGRESSION";

    /// <summary>
    /// Bulk-export job health: stuck, expired and errored are distinct from a refused status
    /// endpoint, which is a coverage limit instead.
    /// </summary>
    public const string BulkJobStuck = "LOFT_HEALTH_BULK_JOB_STUCK";
    public const string BulkJobExpired = "LOFT_HEALTH_BULK_JOB_EXPIRED";
    public const string BulkJobErrored = "LOFT_HEALTH_BULK_JOB_ERRORED";

    public const string PriorAuthBacklog = "LOFT_HEALTH_PRIOR_AUTH_BACKLOG";
    public const string PriorAuthDecisionShift = "LOFT_HEALTH_PRIOR_AUTH_DECISION_SHIFT";
    public const string WorkflowStepUnavailable = "LOFT_HEALTH_WORKFLOW_STEP_UNAVAILABLE";

    /// <summary>
    /// Budget exhaustion codes, separate for latency and errors.
    /// </summary>
    public const string LatencyBudgetExhausted = "LOFT_HEALTH_LATENCY_BUDGET_EXHAUSTED";
    public const string ErrorBudgetExhausted = "LOFT_HEALTH_ERROR_BUDGET_EXHAUSTED";
}
