/*
 * Holds per-resource counts as 64-bit longs alongside the NDJSON output path.
 */
namespace Belrorex.Migrate.Execution;

public sealed record MigrateResourceSummary(
    long RowsRead,
    long ResourcesEmitted,
    long Failures,
    string NdjsonPath);
