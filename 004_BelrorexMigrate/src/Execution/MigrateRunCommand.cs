/*
 * Immutable options for one migration run, compared by value.
 */
namespace Belrorex.Migrate.Execution;

/// <summary>
/// Omitted RunId becomes an empty string and Parallelism becomes 1.
/// </summary>
public sealed record MigrateRunCommand(
    string Source,
    string OutputDirectory,
    IReadOnlyList<string> Resources,
    DateTimeOffset? Since,
    int BatchSize,
    bool Deidentify,
    string? DeidentificationSalt,
    string? DeidentificationDateShift,
    bool Resume,
    bool DryRun,
    string SourceAdapter,
    string RunId = "",
    int Parallelism = 1);
