/*
 * Repeats some MigrateRunCommand options but omits source, since-date, salt, date shift and run
 * id.
 */
namespace Belrorex.Migrate.Execution;

public sealed record MigrateRunCommandSummary(
    string OutputDirectory,
    IReadOnlyList<string> Resources,
    int BatchSize,
    bool Deidentify,
    bool Resume,
    bool DryRun,
    string SourceAdapter,
    int Parallelism = 1);
