/*
 * Immutable record contracts for request and response bodies: seed results that pair per-table row
 * counts with foreign-key check outcomes, requests to approve or reject a rule, a compliance
 * report request, and an investigation local binding request.
 */
namespace Belrorex.Bridge.Contracts;

public record FlockTableRowCount
{
    public required string TableName { get; init; }
    public int Rows { get; init; }
}

public record FlockFkIntegrity
{
    public required string ConstraintName { get; init; }
    public required string FromTable { get; init; }
    public required string ToTable { get; init; }
    public bool Passed { get; init; }
    public int ViolationCount { get; init; }
}

public record FlockSeedResponse
{
    public required string Message { get; init; }
    /// <summary>
    /// Both lists default to an empty collection, so an omitted value reads as no entries rather
    /// than null.
    /// </summary>
    public IReadOnlyList<FlockTableRowCount> TableRowCounts { get; init; } = [];
    public IReadOnlyList<FlockFkIntegrity> FkIntegrity { get; init; } = [];
}

public record FlockSeedDryRunResponse
{
    /// <summary>
    /// The dry-run shape returns SQL text where the seed response has a message, with the same
    /// count and integrity lists.
    /// </summary>
    public required string Sql { get; init; }
    public IReadOnlyList<FlockTableRowCount> TableRowCounts { get; init; } = [];
    public IReadOnlyList<FlockFkIntegrity> FkIntegrity { get; init; } = [];
}

public record ApproveRuleRequest
{
    public required string ApprovedBy { get; init; }
}

public record RejectRuleRequest
{
    public required string RejectedBy { get; init; }
    public required string Reason { get; init; }
}

public record GenerateComplianceReportRequest
{
    public required string Period { get; init; }
    /// <summary>
    /// Unlike the read-only lists above, this is a mutable List that starts empty.
    /// </summary>
    public List<string> ReportTypes { get; init; } = [];
}

public sealed record InvestigationLocalBindingRequest
{
    public required string BundleId { get; init; }
    public required string SafeLabel { get; init; }
    /// <summary>
    /// ProfileId and ProfileVersion are the only optional strings here; every other string must be
    /// set when the record is created.
    /// </summary>
    public string? ProfileId { get; init; }
    public string? ProfileVersion { get; init; }
    public required string EnvironmentLabel { get; init; }
    public required string Endpoint { get; init; }
    public required string CredentialReference { get; init; }
    public required string RawArtifactPath { get; init; }
    public required string RawArtifactDigest { get; init; }
    /// <summary>
    /// Defaults to 480 minutes, which is 8 hours, when the caller leaves it unset.
    /// </summary>
    public int TtlMinutes { get; init; } = 480;
}
