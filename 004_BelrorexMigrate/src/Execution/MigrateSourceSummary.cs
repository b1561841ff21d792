/*
 * Holds the source kind and connection fingerprint, compared by value as a record.
 */
namespace Belrorex.Migrate.Execution;

public sealed record MigrateSourceSummary(
    string Kind,
    string ConnectionFingerprint);
