using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping;

/// <summary>
/// Decides what happens to a resource built from a row that may carry the source's
/// sensitive-chart flag: drop it, keep it, or keep it with a <c>meta.security</c> label.
/// </summary>
public interface ISensitiveChartPolicy
{
    /// <summary>Decides for one row and the resource built from it.</summary>
    SensitiveChartDecision Apply(ResourceRow row, Resource candidate);
}
