/*
 * Pairs an error code and its message with a flag saying whether recovery is possible.
 */
namespace Belrorex.Migrate.Execution;

public sealed record MigrateRunError(
    MigrateRunErrorCode Code,
    string Message,
    bool Recoverable);
