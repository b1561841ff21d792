namespace Belrorex.Core.Domain.Codes;

/// <summary>A matrix version compiled into one decision per API and payer type.</summary>
public sealed record CmsApplicabilityCompilationResult
{
    /// <summary>The dataset version compiled.</summary>
    public required string Version { get; init; }

    /// <summary>The rule.</summary>
    public required string RuleId { get; init; }

    /// <summary>One decision per API and payer type, in matrix order.</summary>
    public required IReadOnlyList<CmsApplicabilityDecision> Decisions { get; init; }

    /// <summary>Problems in the matrix (missing, conflicting or unreadable cells).</summary>
    public required IReadOnlyList<string> Warnings { get; init; }
}
