namespace Belrorex.Migrate.Execution;

/// <summary>Durable active-run snapshot (client visibility only).</summary>
public sealed record MigrateRunSnapshot(
    string RunId,
    MigrateRunState State,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    MigrateRunCommandSummary? Command,
    bool CancellationRequested,
    IReadOnlyList<MigrateRunEvent> Events,
    MigrateRunOutcome? Outcome)
{
    /// <summary>
    /// A run is finished once it completed, with or without row failures, failed or was cancelled; any
    /// other state counts as active.
    /// </summary>
    public bool IsTerminal =>
        State is MigrateRunState.Completed
            or MigrateRunState.CompletedWithFailures
            or MigrateRunState.Failed
            or MigrateRunState.Cancelled;
}
