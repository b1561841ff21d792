using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Policies;

/// <summary>
/// Includes sensitive-chart resources exactly like any other
/// resource. No metaSecurity, no meta.tag, no audit-column carried onto the row.
/// </summary>
public sealed class IncludeWithoutFlagPolicy : ISensitiveChartPolicy
{
    /// <inheritdoc />
    public SensitiveChartDecision Apply(ResourceRow row, Resource candidate)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(candidate);

        // The SENSITIVECHART column is never read, so flagged rows pass through with no decision
        // data beyond inclusion.
        return new SensitiveChartDecision(Include: true);
    }
}
