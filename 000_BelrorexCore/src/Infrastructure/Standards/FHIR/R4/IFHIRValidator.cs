namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4;

/// <summary>
/// Validates FHIR R4 resources given as JSON.
/// </summary>
public interface IFHIRValidator
{
    /// <summary>
    /// Validates one resource. A resource that breaks the specification is a successful call
    /// with <see cref="FhirValidationResult.IsValid"/> false; a failed call means validation
    /// could not run.
    /// </summary>
    /// <param name="resourceJson">The resource as FHIR JSON.</param>
    /// <param name="resourceType">The resource type expected (for example <c>Patient</c>).</param>
    Task<Result<FhirValidationResult>> ValidateResourceAsync(string resourceJson, string resourceType);
}
