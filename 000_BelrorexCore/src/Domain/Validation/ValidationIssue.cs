namespace Belrorex.Core.Domain.Validation;

/// <summary>
/// One finding of a validation run: where it is (e.g. <c>PID.8</c>), how serious, what is wrong
/// and, where known, the value expected, the value found and a suggested fix.
/// </summary>
public sealed record ValidationIssue
{
    /// <summary>The position in the message, as SEGMENT.field[.component], or a segment name.</summary>
    public required string Location { get; init; }

    public required ValidationSeverity Severity { get; init; }

    public required string Message { get; init; }

    /// <summary>The identifier of the rule that raised the issue, e.g. <c>HL7-REQUIRED-FIELD</c>.</summary>
    public string? RuleId { get; init; }

    public string? ExpectedValue { get; init; }

    public string? ActualValue { get; init; }

    /// <summary>A short hint on how to fix the issue.</summary>
    public string? Suggestion { get; init; }
}
