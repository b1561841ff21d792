using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Policies;

/// <summary>
/// Drops any resource whose source row carries <c>SENSITIVECHART = 1</c>.
/// <see cref="IncludeWithoutFlagPolicy"/>
/// is the alternative and <see cref="RestrictedMetaSecurityPolicy"/> is the alternative
/// that preserves data with a FHIR-native restriction tag.
/// </summary>
public sealed class ExcludePolicy : ISensitiveChartPolicy
{
    /// <inheritdoc />
    public SensitiveChartDecision Apply(ResourceRow row, Resource candidate)
    {
        // Both arguments are checked even though the candidate is never read, keeping the same
        // null contract across every policy.
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(candidate);

        // Only the value 1 counts as sensitive; a null, DBNull-coerced or any other integer keeps
        // the row, so unknown flags default to inclusion.
        var sensitive = row.Get<int?>("SENSITIVECHART") == 1;
        return sensitive
            ? new SensitiveChartDecision(Include: false)
            : new SensitiveChartDecision(Include: true);
    }
}
