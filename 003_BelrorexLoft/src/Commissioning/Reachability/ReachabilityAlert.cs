using Belrorex.Core.Domain.Conformance.Readiness;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// An upstream edge this commission depends on, anchored to the contract that describes it.
public sealed record DependencyCitation
{
    public required string DependencyId { get; init; }
    public required LoftDependencyKind Kind { get; init; }
    public required string Target { get; init; }
    public string? Description { get; init; }
}

/// <summary>
/// A drift alert enriched with the dependency it concerns and who to contact about it.
/// </summary>
public sealed record ReachabilityAlert
{
    public required string CommissionId { get; init; }
    public required string Family { get; init; }
    public required string Signal { get; init; }
    public required MetadataDriftClassification Classification { get; init; }
    public required CommissionedAssertionSeverity Severity { get; init; }
    public required string Summary { get; init; }
    /// <summary>
    /// Compared by value in record equality, since the citation is itself a record.
    /// </summary>
    public required DependencyCitation Dependency { get; init; }
    public string? PriorValue { get; init; }
    public string? CurrentValue { get; init; }
    public required string Owner { get; init; }
    public required string Contact { get; init; }
    /// <summary>
    /// Optional, unlike Owner and Contact, which every object initializer must set.
    /// </summary>
    public string? EscalationContact { get; init; }
    public required DateTimeOffset DetectedAtUtc { get; init; }
    public required string Fingerprint { get; init; }
    /// <summary>
    /// Record equality includes this count, so two otherwise identical alerts with different repeat
    /// counts compare unequal.
    /// </summary>
    public required int SuppressedRepeats { get; init; }
}
