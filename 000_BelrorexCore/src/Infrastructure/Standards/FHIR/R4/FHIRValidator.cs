using System.Text.Json;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Hl7.Fhir.Utility;
using Hl7.Fhir.Validation;
using Task = System.Threading.Tasks.Task;

namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4;

/// <summary>
/// Validates FHIR R4 JSON by strict deserialisation into the R4 model: unknown elements,
/// missing required elements, codes outside required bindings and malformed primitives are
/// all reported, with their paths.
/// </summary>
public sealed class FHIRValidator : IFHIRValidator
{
    private static readonly FhirJsonDeserializer Deserializer =
        new(new DeserializerSettings().UsingMode(DeserializationMode.Strict));

    public Task<Result<FhirValidationResult>> ValidateResourceAsync(string resourceJson, string resourceType)
    {
        if (string.IsNullOrWhiteSpace(resourceJson))
        {
            return Task.FromResult(Result<FhirValidationResult>.Failure(
                Error.Validation("The resource JSON is empty.")));
        }

        var issues = new List<FhirValidationIssue>();
        Resource? resource = null;
        try
        {
            resource = Deserializer.DeserializeResource(resourceJson);
        }
        catch (DeserializationFailedException failed)
        {
            resource = failed.PartialResult as Resource;
            issues.AddRange(failed.Exceptions.Select(ToIssue));
        }
        catch (JsonException malformed)
        {
            issues.Add(new FhirValidationIssue(FhirValidationSeverity.Error, "INVALID_JSON", malformed.Message, null));
        }

        if (resource is not null && !string.IsNullOrWhiteSpace(resourceType) &&
            !string.Equals(resource.TypeName, resourceType, StringComparison.Ordinal))
        {
            issues.Add(new FhirValidationIssue(
                FhirValidationSeverity.Error,
                "RESOURCE_TYPE_MISMATCH",
                $"Expected a {resourceType} resource but found {resource.TypeName}.",
                resource.TypeName));
        }

        return Task.FromResult(Result<FhirValidationResult>.Success(new FhirValidationResult(issues)));
    }

    private static FhirValidationIssue ToIssue(CodedException exception) => exception switch
    {
        CodedValidationException validation => new FhirValidationIssue(
            FhirValidationSeverity.Error, validation.ErrorCode, validation.Message, validation.InstancePath),
        FhirJsonException json => new FhirValidationIssue(
            Severity(json.IssueSeverity), json.ErrorCode, json.Message, json.InstancePath),
        _ => new FhirValidationIssue(FhirValidationSeverity.Error, exception.ErrorCode, exception.Message, null),
    };

    private static FhirValidationSeverity Severity(OperationOutcome.IssueSeverity severity) => severity switch
    {
        OperationOutcome.IssueSeverity.Information => FhirValidationSeverity.Information,
        OperationOutcome.IssueSeverity.Warning => FhirValidationSeverity.Warning,
        _ => FhirValidationSeverity.Error,
    };
}
