using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Policies;

/// <summary>
/// Preserves sensitive-chart resources and stamps each one with the FHIR-native
/// restriction tag (<c>meta.security</c> with <c>http://terminology.hl7.org/CodeSystem/v3-Confidentiality#R</c>)
/// so EHR-side consent enforcement can treat them restricted by default
/// (the consent-posture alternative).
/// </summary>
/// <remarks>
/// This implementation is intentionally category-agnostic: every sensitive-chart row
/// gets the same RESTRICTED tag.
/// </remarks>
public sealed class RestrictedMetaSecurityPolicy : ISensitiveChartPolicy
{
    private const string ConfidentialitySystem = "http://terminology.hl7.org/CodeSystem/v3-Confidentiality";
    /// <summary>
    /// Code R with display "restricted" from the v3 Confidentiality system; every sensitive row
    /// gets this same tag regardless of category.
    /// </summary>
    private const string RestrictedCode = "R";
    private const string RestrictedDisplay = "restricted";

    /// <inheritdoc />
    public SensitiveChartDecision Apply(ResourceRow row, Resource candidate)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(candidate);

        // Non-sensitive rows get an include decision with no security coding, so the transformer
        // leaves Meta untouched for them.
        if (!IsSensitive(row))
        {
            return new SensitiveChartDecision(Include: true);
        }

        // A new Coding is built per call, so each sensitive resource owns its tag and adding it to
        // one resource's meta.security never shares an instance with another.
        var tag = new Coding(ConfidentialitySystem, RestrictedCode, RestrictedDisplay);
        return new SensitiveChartDecision(Include: true, MetaSecurity: tag);
    }

    /// <summary>
    /// Centricity's <c>SENSITIVECHART</c> integral is the consent-restriction
    /// signal; a value of 1 marks the row as sensitive.
    /// </summary>
    private static bool IsSensitive(ResourceRow row)
        => row.Get<int?>("SENSITIVECHART") == 1;
}
