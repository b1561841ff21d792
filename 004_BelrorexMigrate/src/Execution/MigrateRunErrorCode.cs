namespace Belrorex.Migrate.Execution;

/// <summary>Why a migration run did not complete.</summary>
public enum MigrateRunErrorCode
{
    /// <summary>The command was invalid (exit code 1).</summary>
    InvalidCommand,

    /// <summary>The source could not be reached or signed in to (exit code 2).</summary>
    ConnectionFailed,

    /// <summary>The output directory could not be written (exit code 3).</summary>
    OutputUnavailable,

    /// <summary>The run failed while exporting (exit code 5).</summary>
    RunFailed,

    /// <summary>The run was cancelled (exit code 5).</summary>
    Cancelled,
}
