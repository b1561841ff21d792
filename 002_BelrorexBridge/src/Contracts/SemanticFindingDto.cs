namespace Belrorex.Bridge.Contracts;

/// <summary>
/// One clinical-sense finding as the API sends it: the fault class's taxonomy id and title, what
/// looks wrong, how sure the check is and the fields it rests on.
/// </summary>
public record SemanticFindingDto
{
    /// <summary>The taxonomy id of the fault class, e.g. <c>F02</c>.</summary>
    public required string FaultClass { get; init; }

    public required string Title { get; init; }

    public required string Finding { get; init; }

    /// <summary>Between 0 and 1.</summary>
    public double Confidence { get; init; }

    public IReadOnlyList<string> EvidenceFields { get; init; } = [];

    public required string Source { get; init; }

    public required string Severity { get; init; }
}
