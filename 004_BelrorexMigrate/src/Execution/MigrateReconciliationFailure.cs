/*
 * Describes one failed row by resource, row key, error, view name and timestamp.
 */
namespace Belrorex.Migrate.Execution;

public sealed record MigrateReconciliationFailure(
    string Resource,
    string RowKey,
    string ErrorCode,
    string ErrorMessage,
    string ViewName,
    DateTimeOffset Timestamp);
