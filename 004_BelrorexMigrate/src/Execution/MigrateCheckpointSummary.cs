/*
 * Carries checkpoint state as completion and resume flags plus the last checkpoint path.
 */
namespace Belrorex.Migrate.Execution;

public sealed record MigrateCheckpointSummary(
    bool Completed,
    bool Resumed,
    string LastCheckpointPath);
