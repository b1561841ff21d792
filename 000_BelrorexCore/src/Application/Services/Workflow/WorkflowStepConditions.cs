using Belrorex.Core.Domain.Transformation.Entities;
using Belrorex.Core.Generation;
using Belrorex.Core.Generation.Types;

namespace Belrorex.Core.Application.Services.Workflow;

/// <summary>
/// Applies one workflow step's conditions on generation over the run's options: the step's
/// <c>patientType</c>, <c>hl7Version</c> and <c>fields</c> (field path → value) parameters.
/// </summary>
public static class WorkflowStepConditions
{
    /// <summary>The run's options with the step's conditions laid over them; the run's own are kept where the step sets none.</summary>
    public static GenerationOptions OverlayCondition(WorkflowStep step, GenerationOptions options)
    {
        var result = options;
        if (step.Parameters.TryGetValue("patientType", out var type)
            && Enum.TryParse<PatientType>(type?.ToString(), ignoreCase: true, out var patientType))
        {
            result = result with { Type = patientType };
        }

        if (step.Parameters.TryGetValue("hl7Version", out var version) && version?.ToString() is { Length: > 0 } v)
            result = result with { Hl7Version = v, Hl7VersionExplicit = true };

        if (step.Parameters.TryGetValue("fields", out var fields) && fields is IEnumerable<KeyValuePair<string, string>> pairs)
        {
            var merged = new Dictionary<string, string>(options.FieldDefaults ?? [], StringComparer.OrdinalIgnoreCase);
            foreach (var (path, value) in pairs) merged[path] = value;
            result = result with { FieldDefaults = merged };
        }

        return result;
    }
}
