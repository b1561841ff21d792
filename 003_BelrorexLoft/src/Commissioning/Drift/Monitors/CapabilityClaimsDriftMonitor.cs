/*
 * Builds the capability-claim findings for one endpoint by comparing the CapabilityStatement
 * claims in a baseline observation with those in a fresh one. Compare first settles whether there
 * is anything to compare. It then checks the FHIR version and the software identity, then resource
 * types by set difference. For each type present both times it checks interactions and search
 * parameters, and it finishes with security services. Every set-valued check sorts ordinally, so
 * the same pair of observations always yields findings in the same order.
 */
namespace Belrorex.Loft.Commissioning.Drift.Monitors;

/// <summary>
/// Compares the capability assertions a commissioning run graded — the declared FHIR version, the software identity,
/// each declared resource type, each of its declared interactions and search parameters, and the declared security
/// services — against what the fresh CapabilityStatement claims now. A withdrawal or a changed version is Breaking;
/// a newly declared type or a changed software identity is Benign. Its covered assertion kinds are <c>capability</c>,
/// <c>interaction</c>, and <c>search</c>.
/// </summary>
public sealed class CapabilityClaimsDriftMonitor : IMetadataDriftMonitor
{
    /// <inheritdoc />
    public string Family => "capability-claims";

    /// <inheritdoc />
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = ["capability", "interaction", "search"];

    /// <inheritdoc />
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.Capability is not null;

    /// <inheritdoc />
    public IReadOnlyList<MetadataDriftFinding> Compare(
        EndpointMetadataObservation baseline,
        EndpointMetadataObservation current,
        MetadataDriftContext context)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        List<MetadataDriftFinding> findings = new();
        CapabilityClaimsObservation? before = baseline.Capability;
        CapabilityClaimsObservation? after = current.Capability;
        // With no capability claims at baseline nothing was graded, so an empty list is returned
        // whatever the current observation holds.
        if (before is null)
        {
            return findings;
        }

        // When the baseline had claims but the current observation has none, Compare adds exactly
        // one Breaking finding and stops, because none of the later comparisons can run against
        // missing claims. The subject is the endpoint id rather than a claim path.
        if (after is null)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_CAPABILITY_UNREADABLE",
                Classification = MetadataDriftClassification.Breaking,
                Summary = "The CapabilityStatement is no longer readable, so no capability claim can be checked.",
                Subject = context.Artifact.Endpoint.EndpointId,
                PriorValue = "readable",
                CurrentValue = "unreadable",
            });
            return findings;
        }

        // The comparison is ordinal and case-sensitive, so two nulls count as the same while a
        // casing difference counts as a change. Show only affects the summary text, rendering null
        // or empty as (undeclared).
        if (!Same(before.FhirVersion, after.FhirVersion))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_FHIR_VERSION_CHANGED",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The declared FHIR version changed from {Show(before.FhirVersion)} " +
                          $"to {Show(after.FhirVersion)}; the commissioned assertions were graded against the former.",
                Subject = "fhirVersion",
                PriorValue = before.FhirVersion,
                CurrentValue = after.FhirVersion,
            });
        }

        // Name and version are folded into one Benign finding. A change to either or both produces
        // a single entry, whose values read like "(undeclared) 4.1" when the name is absent.
        if (!Same(before.SoftwareName, after.SoftwareName) || !Same(before.SoftwareVersion, after.SoftwareVersion))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SOFTWARE_CHANGED",
                Classification = MetadataDriftClassification.Benign,
                Summary = $"The server software changed from {Software(before)} to {Software(after)}.",
                Subject = "software",
                PriorValue = Software(before),
                CurrentValue = Software(after),
            });
        }

        // Resources are keyed by resource type with ordinal comparison, and ToDictionary throws if
        // the same type appears twice in one observation's resource list.
        Dictionary<string, CapabilityResourceClaim> priorResources = before.Resources.ToDictionary(
            resource => resource.ResourceType, StringComparer.Ordinal);
        Dictionary<string, CapabilityResourceClaim> currentResources = after.Resources.ToDictionary(
            resource => resource.ResourceType, StringComparer.Ordinal);

        // These are types present at baseline but gone now; each is reported here once, which is
        // why the per-type loop below skips them.
        foreach (string type in priorResources.Keys.Except(currentResources.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_RESOURCE_TYPE_WITHDRAWN",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The endpoint no longer declares the {type} resource type.",
                Subject = type,
                PriorValue = "declared",
                CurrentValue = "not declared",
            });
        }

        // Types declared only now are reported as Benign. Their interactions and search parameters
        // are not examined, because no baseline claim exists to compare them with.
        foreach (string type in currentResources.Keys.Except(priorResources.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_RESOURCE_TYPE_ADDED",
                Classification = MetadataDriftClassification.Benign,
                Summary = $"The endpoint now declares the {type} resource type, which it did not at baseline.",
                Subject = type,
                PriorValue = "not declared",
                CurrentValue = "declared",
            });
        }

        // Baseline types are walked in ordinal order, so per-type findings come out grouped by
        // type and stay stable across runs.
        foreach ((string type, CapabilityResourceClaim priorClaim) in priorResources.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (!currentResources.TryGetValue(type, out CapabilityResourceClaim? currentClaim))
            {
                continue;
            }

            // Only withdrawals are reported for interactions and search parameters; anything added
            // since baseline produces no finding. Subjects read like Patient.read or Patient?name.
            foreach (string interaction in Removed(priorClaim.Interactions, currentClaim.Interactions))
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_INTERACTION_WITHDRAWN",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"{type} no longer declares the {interaction} interaction.",
                    Subject = $"{type}.{interaction}",
                    PriorValue = "declared",
                    CurrentValue = "not declared",
                });
            }

            foreach (string parameter in Removed(priorClaim.SearchParameters, currentClaim.SearchParameters))
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_SEARCH_PARAMETER_WITHDRAWN",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"{type} no longer declares the {parameter} search parameter.",
                    Subject = $"{type}?{parameter}",
                    PriorValue = "declared",
                    CurrentValue = "not declared",
                });
            }
        }

        // Security services are compared across the whole statement rather than per resource type,
        // and again only withdrawals count.
        foreach (string service in Removed(before.SecurityServices, after.SecurityServices))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SECURITY_SERVICE_WITHDRAWN",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The endpoint no longer declares the {service} security service.",
                Subject = service,
                PriorValue = "declared",
                CurrentValue = "not declared",
            });
        }

        return findings;
    }

    /// <summary>
    /// This is a set difference, so duplicates collapse: before [read, vread, read] and after
    /// [read] yields just vread, sorted ordinally.
    /// </summary>
    private static IEnumerable<string> Removed(IReadOnlyList<string> before, IReadOnlyList<string> after) =>
        before.Except(after, StringComparer.Ordinal).Order(StringComparer.Ordinal);

    private static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.Ordinal);

    private static string Show(string? value) => string.IsNullOrEmpty(value) ? "(undeclared)" : value!;

    private static string Software(CapabilityClaimsObservation observation) =>
        $"{Show(observation.SoftwareName)} {Show(observation.SoftwareVersion)}";
}
