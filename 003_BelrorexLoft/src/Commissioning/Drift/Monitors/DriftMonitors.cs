/*
 * Holds three drift monitors. Each compares a baseline endpoint metadata observation with a
 * current one and returns a list of findings graded Breaking or Benign. Each class states its
 * family and the assertion kinds it covers, and says through ObservesSurface whether an
 * observation carries its surface. Compare builds a new list on each call, and the classes share
 * no state. The SMART and OIDC monitors return nothing when the baseline had no discovery, and
 * stop after a single finding when discovery is lost. The package monitor checks the artifact's
 * locked packages against those now installed.
 */
using System.Linq;
using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift.Monitors;

/// <summary>
/// Compares SMART-on-FHIR discovery as published: the authorization, token,
/// and introspection endpoints the client will actually use.
/// </summary>
public sealed class SmartDiscoveryDriftMonitor : IMetadataDriftMonitor
{
    /// <inheritdoc/>
    public string Family => "smart-discovery";

    /// <inheritdoc/>
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = new[] { "security", "protocol", "capability" };

    /// <inheritdoc/>
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.Smart is not null;

    /// <inheritdoc/>
    public IReadOnlyList<MetadataDriftFinding> Compare(EndpointMetadataObservation baseline, EndpointMetadataObservation current, MetadataDriftContext context)
    {
        // Only baseline and current are guarded here; context is first read on the lost-discovery
        // path below.
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        var findings = new List<MetadataDriftFinding>();
        SmartDiscoveryObservation? before = baseline.Smart;
        SmartDiscoveryObservation? after = current.Smart;
        if (before is null || !before.Discovered)
        {
            // Nothing to regress against. An absent baseline says the endpoint
            // published no SMART discovery when it was commissioned, and
            // claiming otherwise now would manufacture findings out of history
            // that was never asserted.
            return findings;
        }

        // Returning early here means the endpoint and set comparisons never run against a document
        // that did not resolve. The Subject comes from the commissioned artifact rather than from
        // the missing discovery.
        if (after is null || !after.Discovered)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SMART_DISCOVERY_LOST",
                Classification = MetadataDriftClassification.Breaking,
                Summary = "SMART discovery no longer resolves, so a client cannot learn where to authorize.",
                Subject = context.Artifact.Endpoint.EndpointId,
                PriorValue = before.Source,
                CurrentValue = "not discoverable",
            });
            return findings;
        }

        // The comparison is ordinal, so a source that differs only in letter case still counts as
        // a change. A changed source does not stop the endpoint and set comparisons that follow.
        if (!string.Equals(before.Source, after.Source, StringComparison.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SMART_DISCOVERY_SOURCE_CHANGED",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The SMART configuration now comes from {Show(after.Source)}, " +
                          $"where it came from {Show(before.Source)} at baseline.",
                Subject = "discovery source",
                PriorValue = before.Source,
                CurrentValue = after.Source,
            });
        }

        // Each call adds at most one finding, in this fixed order, so findings for the three
        // endpoints always appear authorization first.
        AddEndpointMove(findings, "authorization_endpoint", before.AuthorizationEndpoint, after.AuthorizationEndpoint);
        AddEndpointMove(findings, "token_endpoint", before.TokenEndpoint, after.TokenEndpoint);
        AddEndpointMove(findings, "introspection_endpoint", before.IntrospectionEndpoint, after.IntrospectionEndpoint);

        // Capabilities and grant types produce the same signal names. Only the noun in the summary
        // text tells the two apart.
        AddSetChange(findings, "capability", before.Capabilities, after.Capabilities);
        AddSetChange(findings, "grant type", before.GrantTypesSupported, after.GrantTypesSupported);

        return findings;
    }

    /// <summary>
    /// Two nulls compare equal, so an endpoint absent on both sides yields nothing. A value that
    /// disappears still yields a finding, and its summary reads "to (none)" through Show.
    /// </summary>
    private void AddEndpointMove(List<MetadataDriftFinding> findings, string name, string? before, string? after)
    {
        if (string.Equals(before, after, StringComparison.Ordinal))
        {
            return;
        }

        findings.Add(new MetadataDriftFinding
        {
            Family = Family,
            Signal = "LOFT_DRIFT_SMART_ENDPOINT_MOVED",
            Classification = MetadataDriftClassification.Breaking,
            Summary = $"The advertised {name} moved from {Show(before)} to {Show(after)}; " +
                      "clients configured against the former will fail.",
            Subject = name,
            PriorValue = before,
            CurrentValue = after,
        });
    }

    /// <summary>
    /// Except treats both lists as sets, so duplicates collapse, and the ordinal comparer makes the
    /// match case-sensitive. Example: before [A, B, B] and after [B, C] give one Breaking
    /// withdrawal for A and then one Benign addition for C. "X" against "x" gives one of each.
    /// </summary>
    private void AddSetChange(List<MetadataDriftFinding> findings, string noun, IReadOnlyList<string> before, IReadOnlyList<string> after)
    {
        foreach (string removed in before.Except(after, StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SMART_CAPABILITY_WITHDRAWN",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The advertised SMART {noun} {removed} was withdrawn.",
                Subject = removed,
                PriorValue = "advertised",
                CurrentValue = "not advertised",
            });
        }

        // Additions are only Benign, and they are listed after all withdrawals, each group sorted
        // ordinally.
        foreach (string added in after.Except(before, StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SMART_CAPABILITY_ADDED",
                Classification = MetadataDriftClassification.Benign,
                Summary = $"The advertised SMART {noun} {added} appeared, which was not advertised at baseline.",
                Subject = added,
                PriorValue = "not advertised",
                CurrentValue = "advertised",
            });
        }
    }

    /// <summary>
    /// Null and empty both render as "(none)" in summaries. PriorValue and CurrentValue still keep
    /// the raw value.
    /// </summary>
    private static string Show(string? value) => string.IsNullOrEmpty(value) ? "(none)" : value;
}

/// <summary>
/// Compares OpenID Connect discovery: the JWKS URL, the signing algorithms,
/// and the response types. A JWKS URL that moved strands every validator
/// holding the old one, and a dropped signing algorithm fails tokens outright.
/// </summary>
public sealed class OidcDiscoveryDriftMonitor : IMetadataDriftMonitor
{
    /// <inheritdoc/>
    public string Family => "oidc-discovery";

    /// <inheritdoc/>
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = new[] { "security", "protocol" };

    /// <inheritdoc/>
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.Oidc is not null;

    /// <inheritdoc/>
    public IReadOnlyList<MetadataDriftFinding> Compare(EndpointMetadataObservation baseline, EndpointMetadataObservation current, MetadataDriftContext context)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        var findings = new List<MetadataDriftFinding>();
        OidcDiscoveryObservation? before = baseline.Oidc;
        OidcDiscoveryObservation? after = current.Oidc;
        if (before is null || !before.Discovered)
        {
            return findings;
        }

        // The Subject is the baseline issuer, because the current discovery may be entirely
        // absent.
        if (after is null || !after.Discovered)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_OIDC_DISCOVERY_LOST",
                Classification = MetadataDriftClassification.Breaking,
                Summary = "OpenID Connect discovery no longer resolves, so token validation has no published basis.",
                Subject = before.Issuer,
                PriorValue = "discoverable",
                CurrentValue = "not discoverable",
            });
            return findings;
        }

        // A JWKS URL that goes from null to a value, or from a value to null, also counts as a
        // move. This check does not stop the algorithm and response-type checks.
        if (!string.Equals(before.JwksUri, after.JwksUri, StringComparison.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_JWKS_URI_CHANGED",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The advertised JWKS URL moved from {Show(before.JwksUri)} to {Show(after.JwksUri)}; " +
                          "a validator caching the former will stop verifying tokens.",
                Subject = "jwks_uri",
                PriorValue = before.JwksUri,
                CurrentValue = after.JwksUri,
            });
        }

        // Only withdrawals are reported. A newly added signing algorithm or response type produces
        // no finding at all.
        foreach (string removed in Removed(before.IdTokenSigningAlgValuesSupported, after.IdTokenSigningAlgValuesSupported))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SIGNING_ALGORITHM_WITHDRAWN",
                Classification = MetadataDriftClassification.Breaking,
                Summary = "The provider withdrew the " + removed + " ID-token signing algorithm.",
                Subject = removed,
                PriorValue = "supported",
                CurrentValue = "not supported",
            });
        }

        foreach (string removed in Removed(before.ResponseTypesSupported, after.ResponseTypesSupported))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_RESPONSE_TYPE_WITHDRAWN",
                Classification = MetadataDriftClassification.Breaking,
                Summary = "The provider withdrew the " + removed + " response type.",
                Subject = removed,
                PriorValue = "supported",
                CurrentValue = "not supported",
            });
        }

        return findings;
    }

    /// <summary>
    /// This is an ordinal, set-based difference, sorted so that the order of findings does not
    /// depend on the order of the input lists.
    /// </summary>
    private static IEnumerable<string> Removed(IReadOnlyList<string> before, IReadOnlyList<string> after)
    {
        return before.Except(after, StringComparer.Ordinal).Order(StringComparer.Ordinal);
    }

    private static string Show(string? value) => string.IsNullOrEmpty(value) ? "(none)" : value;
}

/// <summary>
/// Compares the locked package context against the installed packages.
///
/// <para>
/// A commissioning is graded under a package lock. When the package underneath
/// that lock moves, the recorded findings belong to a different body of
/// requirement than the one now in force: a requirement the new version
/// renames, tightens, or retires is graded against stale sources.
/// </para>
/// </summary>
public sealed class PackageContextDriftMonitor : IMetadataDriftMonitor
{
    /// <inheritdoc/>
    public string Family => "package-context";

    /// <inheritdoc/>
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = new[] { "profile", "mustsupport", "capability", "search" };

    /// <inheritdoc/>
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.PackageContext is not null;

    /// <inheritdoc/>
    public IReadOnlyList<MetadataDriftFinding> Compare(EndpointMetadataObservation baseline, EndpointMetadataObservation current, MetadataDriftContext context)
    {
        // The baseline is null-checked but its package context is never read. The comparison runs
        // between the artifact's locks and the current installation.
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        var findings = new List<MetadataDriftFinding>();
        PackageContextObservation? installed = current.PackageContext;
        // With no installation data there are no findings, even when the artifact has locks.
        if (installed is null)
        {
            return findings;
        }

        // GroupBy keeps the input order, so when a package id is installed more than once, the
        // earliest entry is the one compared.
        var installedById = installed.InstalledLocks
            .GroupBy(l => l.PackageId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // The sorted iteration gives a stable finding order. Packages that are installed but not
        // locked produce nothing, and a lock that appears twice is checked twice.
        foreach (ArtifactLock locked in context.Artifact.PackageLocks.OrderBy(l => l.PackageId, StringComparer.Ordinal))
        {
            if (!installedById.TryGetValue(locked.PackageId, out ArtifactLock? now))
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_PACKAGE_MISSING",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"Package {locked.PackageId} {locked.Version} is no longer installed, " +
                              "so this commissioning cannot be graded by the rules it was made under.",
                    Subject = locked.PackageId,
                    PriorValue = locked.Version,
                    CurrentValue = "not installed",
                });
                continue;
            }

            // The checks run as a cascade: missing, then version, then digest. Each stage ends
            // with continue, so a lock yields at most one finding. Versions compare ordinally, so
            // "1.0" and "1.0.0" differ.
            if (!string.Equals(locked.Version, now.Version, StringComparison.Ordinal))
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_PACKAGE_VERSION_CHANGED",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"Package {locked.PackageId} is installed at {now.Version}; " +
                              $"the commissioning locked {locked.Version}.",
                    Subject = locked.PackageId,
                    PriorValue = locked.Version,
                    CurrentValue = now.Version,
                });
                continue;
            }

            // The digest comparison ignores case, so the same hex digest written in upper or lower
            // case still matches.
            if (!string.Equals(locked.Sha256, now.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_PACKAGE_DIGEST_CHANGED",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"Package {locked.PackageId} {locked.Version} is installed with " +
                              "different content than the commissioning locked.",
                    Subject = locked.PackageId,
                    PriorValue = locked.Sha256,
                    CurrentValue = now.Sha256,
                });
            }
        }

        return findings;
    }
}
