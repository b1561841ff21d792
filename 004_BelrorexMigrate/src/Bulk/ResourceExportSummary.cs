/*
 * Immutable export result: row, resource and failure counts plus the NDJSON output path.
 */
namespace Belrorex.Migrate.Bulk;

public sealed record ResourceExportSummary(long RowsRead, long ResourcesEmitted, long Failures, string NdjsonPath);
