using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Loft→Core DTO carrying a commissioned <see cref="CommissionedAssertionSet"/> and wall-clock evaluation time for drift evaluation.
/// </summary>
public readonly record struct MetadataDriftContext(
    CommissionedAssertionSet Artifact,
    DateTimeOffset NowUtc);
