namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4;

/// <summary>How serious a FHIR validation issue is.</summary>
public enum FhirValidationSeverity
{
    Information,
    Warning,
    Error
}

/// <summary>One issue found in a FHIR resource.</summary>
/// <param name="Severity">How serious it is.</param>
/// <param name="Code">The validator's issue code.</param>
/// <param name="Message">What is wrong, for people.</param>
/// <param name="Path">Where in the resource (FHIRPath-style), when known.</param>
public sealed record FhirValidationIssue(FhirValidationSeverity Severity, string Code, string Message, string? Path);

/// <summary>The issues found in one FHIR resource.</summary>
public sealed record FhirValidationResult(IReadOnlyList<FhirValidationIssue> Issues)
{
    /// <summary>The issues of error severity.</summary>
    public IReadOnlyList<FhirValidationIssue> Errors => Issues.Where(i => i.Severity == FhirValidationSeverity.Error).ToList();

    /// <summary>The issues of warning severity.</summary>
    public IReadOnlyList<FhirValidationIssue> Warnings => Issues.Where(i => i.Severity == FhirValidationSeverity.Warning).ToList();

    /// <summary>True when no issue is an error.</summary>
    public bool IsValid => Issues.All(i => i.Severity != FhirValidationSeverity.Error);
}
