/*
 * Holds recovery details as a checkpoint-availability flag, a strategy string and a message.
 */
namespace Belrorex.Migrate.Execution;

public sealed record MigrateRunRecovery(
    bool CheckpointAvailable,
    string Strategy,
    string Message);
