namespace Belrorex.Core.Domain.Validation;

/// <summary>
/// The outcome of validating one message: its issues and the advisory clinical findings. A
/// message is valid when no issue is an error.
/// </summary>
public sealed record ValidationResult
{
    /// <summary>The standard the message was validated against, e.g. <c>HL7v2</c>.</summary>
    public required string Standard { get; init; }

    public IReadOnlyList<ValidationIssue> Issues { get; init; } = [];

    /// <summary>Advisory findings of the clinical checks; they never make a message invalid.</summary>
    public IReadOnlyList<SemanticFinding> SemanticFindings { get; init; } = [];

    public bool IsValid => ErrorCount == 0;

    public int ErrorCount => Issues.Count(i => i.Severity == ValidationSeverity.Error);

    public int WarningCount => Issues.Count(i => i.Severity == ValidationSeverity.Warning);
}
