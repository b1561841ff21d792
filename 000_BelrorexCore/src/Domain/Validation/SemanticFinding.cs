namespace Belrorex.Core.Domain.Validation;

/// <summary>
/// An advisory clinical-sense finding: what looks wrong, in which class, how sure the check is
/// and which fields it rests on.
/// </summary>
public sealed record SemanticFinding
{
    public required SemanticFaultClass FaultClass { get; init; }

    public required string Finding { get; init; }

    /// <summary>Between 0 and 1.</summary>
    public double Confidence { get; init; } = 1.0;

    /// <summary>The fields the finding rests on, e.g. <c>PID.8</c> and <c>DG1.3</c>.</summary>
    public IReadOnlyList<string> EvidenceFields { get; init; } = [];

    public SemanticFindingSource Source { get; init; } = SemanticFindingSource.KnownCodeCheck;

    public ValidationSeverity Severity { get; init; } = ValidationSeverity.Warning;
}
