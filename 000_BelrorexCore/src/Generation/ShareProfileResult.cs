namespace Belrorex.Core.Generation;

/// <summary>One reason a run may not be shared.</summary>
public sealed record ShareViolation(string RuleId, string Message);

/// <summary>Whether a run may be shared, and if not why.</summary>
public sealed record ShareProfileResult
{
    public bool IsShareable => Violations.Count == 0;

    public IReadOnlyList<ShareViolation> Violations { get; init; } = [];
}
