using Belrorex.Core;

namespace Belrorex.Migrate.Execution;

/// <summary>The command surface of a migration run: validation, views, checkpoint inspection, connection test and execution.</summary>
public interface IMigrateRunService
{
    /// <summary>Checks a command before it runs; the failure carries the reason.</summary>
    Result<MigrateRunCommand> Validate(MigrateRunCommand command);

    /// <summary>The source views the export can read.</summary>
    IReadOnlyList<MigrateViewDescriptor> ListViews();

    /// <summary>Reports whether an output directory holds resumable checkpoint state.</summary>
    Result<MigrateCheckpointInspection> InspectCheckpoint(string outputDirectory);

    /// <summary>Probes a source connection string without exporting anything.</summary>
    Task<MigrateConnectionTestResult> TestConnectionAsync(string source, CancellationToken cancellationToken);

    /// <summary>Runs a migration and returns its terminal state, exit code and result or error.</summary>
    Task<MigrateRunOutcome> ExecuteAsync(MigrateRunCommand command, CancellationToken cancellationToken);
}
