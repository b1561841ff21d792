namespace Belrorex.Migrate.Bulk;

/// <summary>
/// One bulk export: where rows come from, where the NDJSON files go, which resource families are
/// exported and how.
/// </summary>
/// <param name="ConnectionString">Source database connection string (never logged).</param>
/// <param name="OutputDirectory">Directory that receives the NDJSON files and the manifest.</param>
/// <param name="Resources">Resource families to export, for example <c>Patient</c>.</param>
/// <param name="BatchSize">Resources buffered per file write, and rows per checkpoint.</param>
/// <param name="Since">Delta boundary; <see langword="null"/> for a full export.</param>
/// <param name="DryRun">When true, rows are read and transformed but no file is written.</param>
/// <param name="SourceAdapter">Adapter key to run; blank runs the single registered adapter.</param>
/// <param name="Parallelism">How many source views are read at the same time.</param>
public sealed record ExportRequest(
    string ConnectionString,
    string OutputDirectory,
    IReadOnlyList<string> Resources,
    int BatchSize,
    DateTimeOffset? Since,
    bool DryRun,
    string? SourceAdapter,
    int Parallelism = 1);
