/*
 * Exposes POST /clinical-checks on the given route group. A blank message is rejected with 400 and
 * the INVALID_REQUEST code. Any other message goes to the injected ISemanticCheckRunner, and its
 * findings are mapped to DTOs. The findings come back with 200 inside the ApiResponse envelope.
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Semantic;
using Belrorex.Core.Domain.Validation;

namespace Belrorex.Bridge;

/// <summary>
/// Runs the known-code clinical checks over a message and returns the
/// findings in their fault-class taxonomy. Read-only.
/// </summary>
public record ClinicalCheckRequest
{
    public required string Message { get; init; }
}

public record ClinicalChecksResponse
{
    public required IReadOnlyList<SemanticFindingDto> Findings { get; init; }
}

public static class ClinicalChecksEndpoints
{
    public static RouteGroupBuilder MapClinicalChecksEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/clinical-checks", (
            ClinicalCheckRequest request,
            ISemanticCheckRunner runner) =>
        {
            // Whitespace-only text counts as missing, so a message of spaces never reaches the
            // runner.
            if (string.IsNullOrWhiteSpace(request.Message))
            {
                return Results.BadRequest(ApiResponse<ClinicalChecksResponse>.Fail(
                    "INVALID_REQUEST", "message is required."));
            }

            var findings = runner.Run(request.Message)
                .Select(f =>
                {
                    // Each finding's fault class is resolved through the taxonomy, so the response
                    // carries the definition's Id and Title rather than the raw class; Source and
                    // Severity are sent as their enum names.
                    var definition = SemanticFaultTaxonomy.GetDefinition(f.FaultClass);
                    return new SemanticFindingDto
                    {
                        FaultClass = definition.Id,
                        Title = definition.Title,
                        Finding = f.Finding,
                        Confidence = f.Confidence,
                        EvidenceFields = f.EvidenceFields,
                        Source = f.Source.ToString(),
                        Severity = f.Severity.ToString()
                    };
                })
                .ToList();

            return Results.Ok(ApiResponse<ClinicalChecksResponse>.Ok(new ClinicalChecksResponse
            {
                Findings = findings
            }));
        });

        // The same group is returned so further Map calls can be chained.
        return group;
    }
}
