using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Codes;

namespace Belrorex.Core.Application.Services.Conformance;

/// <summary>
/// Compiles a matrix into one decision per API and payer type: a single cell gives its status;
/// no cell, more than one cell or an unknown status leaves the pair undetermined with a warning.
/// </summary>
public sealed class CmsApplicabilityMatrixCompiler : ICmsApplicabilityMatrixCompiler
{
    /// <inheritdoc />
    public CmsApplicabilityCompilationResult Compile(CmsApplicabilityMatrix matrix)
    {
        var warnings = new List<string>();
        var decisions = new List<CmsApplicabilityDecision>();

        foreach (var cell in matrix.Cells)
        {
            if (matrix.Apis.All(a => a.Id != cell.Api) || matrix.PayerTypes.All(p => p.Id != cell.PayerType))
            {
                warnings.Add($"A cell names an unknown API or payer type: {cell.Api} × {cell.PayerType}.");
            }
        }

        foreach (var api in matrix.Apis)
        {
            foreach (var payer in matrix.PayerTypes)
            {
                var cells = matrix.Cells.Where(c => c.Api == api.Id && c.PayerType == payer.Id).ToList();
                var applicability = CmsApplicability.Undetermined;
                CmsApplicabilityCell? cell = null;

                if (cells.Count == 0)
                {
                    warnings.Add($"No cell for {api.Id} × {payer.Id}.");
                }
                else if (cells.Count > 1)
                {
                    warnings.Add($"{cells.Count} cells for {api.Id} × {payer.Id}; none is taken.");
                }
                else
                {
                    cell = cells[0];
                    applicability = Parse(cell.Status);
                    if (applicability == CmsApplicability.Undetermined)
                    {
                        warnings.Add($"Unknown status '{cell.Status}' for {api.Id} × {payer.Id}.");
                    }
                    else if (applicability != CmsApplicability.NotApplicable && cell.ComplianceDate is null)
                    {
                        warnings.Add($"{api.Id} × {payer.Id} applies but gives no compliance date.");
                    }
                }

                var applies = applicability is CmsApplicability.Required or CmsApplicability.ExceptionAvailable;
                decisions.Add(new CmsApplicabilityDecision
                {
                    ApiId = api.Id,
                    ApiName = api.Name,
                    PayerTypeId = payer.Id,
                    PayerTypeName = payer.Name,
                    Applicability = applicability,
                    ComplianceDate = applies ? cell?.ComplianceDate : null,
                    ImplementationGuides = applies ? api.ImplementationGuides : [],
                    Note = cell?.Note,
                });
            }
        }

        return new CmsApplicabilityCompilationResult
        {
            Version = matrix.Version,
            RuleId = matrix.RuleId,
            Decisions = decisions,
            Warnings = warnings,
        };
    }

    private static CmsApplicability Parse(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "required" => CmsApplicability.Required,
        "not-applicable" => CmsApplicability.NotApplicable,
        "exception-available" => CmsApplicability.ExceptionAvailable,
        _ => CmsApplicability.Undetermined,
    };
}
