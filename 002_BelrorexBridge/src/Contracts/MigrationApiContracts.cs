/*
 * Init-only records hold the inputs for each migration bridge operation. Members marked required
 * must be set when an instance is created, while the adapter names may stay null, and the records
 * add no fallback of their own.
 */
namespace Belrorex.Bridge.Contracts;

public sealed record MigrateAnalystContextRequest
{
    public required string Source { get; init; }
    public required string OutputDirectory { get; init; }
    public required IReadOnlyList<string> Resources { get; init; }
    public string? SourceAdapter { get; init; }
}

public sealed record MigrateAssessmentBridgeRequest
{
    public required string Source { get; init; }
    public required IReadOnlyList<string> Resources { get; init; }
    /// <summary>
    /// Defaults to 25 when an initializer leaves it out; the record stores any value as given, zero
    /// or negative included.
    /// </summary>
    public int RowsPerResource { get; init; } = 25;
    public string? SourceAdapter { get; init; }
}

public sealed record MigrateMappingPlanBridgeRequest
{
    public required IReadOnlyList<string> Resources { get; init; }
    public string? SourceAdapter { get; init; }
}

public sealed record MigrateSampleBridgeRequest
{
    public required string Source { get; init; }
    public required IReadOnlyList<string> Resources { get; init; }
    /// <summary>
    /// Defaults to 10 when left out, and is not checked here against the number of entries in
    /// Resources.
    /// </summary>
    public int MaximumResources { get; init; } = 10;
    public string? SourceAdapter { get; init; }
}

public sealed record MigrateReconciliationBridgeRequest
{
    /// <summary>
    /// The reconciliation, exceptions and cutover readiness requests each carry only a required
    /// output directory.
    /// </summary>
    public required string OutputDirectory { get; init; }
}

public sealed record MigrateExceptionsBridgeRequest
{
    public required string OutputDirectory { get; init; }
}

public sealed record MigrateCutoverReadinessBridgeRequest
{
    public required string OutputDirectory { get; init; }
}
