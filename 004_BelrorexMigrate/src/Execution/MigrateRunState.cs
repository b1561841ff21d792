namespace Belrorex.Migrate.Execution;

/// <summary>The state of a migration run.</summary>
public enum MigrateRunState
{
    /// <summary>The run is in progress.</summary>
    Running,

    /// <summary>Cancellation was requested and the run is stopping.</summary>
    Cancelling,

    /// <summary>The run finished with every row exported.</summary>
    Completed,

    /// <summary>The run finished, but some rows failed to map (exit code 4).</summary>
    CompletedWithFailures,

    /// <summary>The run did not finish.</summary>
    Failed,

    /// <summary>The run was cancelled.</summary>
    Cancelled,
}
