/*
 * Detects drift between a baseline and a current OIDC discovery observation of one endpoint and
 * returns it as findings tagged with this monitor's family. Compare returns an empty list unless
 * both sides were discovered. It then checks the issuer, then withdrawn audiences, withdrawn
 * scopes and added scopes, in that order. Removed supplies each set difference, and Show formats
 * issuers for the summary text. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrorex.Loft.Commissioning.Drift.Monitors;

/// <summary>
/// Compares issuer identifiers, audiences, and scopes.
///
/// <para><b>The issuer is the first thing checked and the strongest finding it produces.</b>
/// An issuer change means every cached trust decision keyed to the prior issuer is stale.</para>
///
/// <para><b>Audience and scope loss are the same shape.</b> A provider that stops
/// advertising a scope will refuse every check that requests it.
/// Withdrawal is breaking; provisioning is benign.</para>
/// </summary>
public sealed class IssuerAudienceScopeDriftMonitor : IMetadataDriftMonitor
{
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = ["security"];

    public string Family => "issuer-audience-scope";

    /// <summary>
    /// Observations without OIDC metadata are outside this monitor's surface.
    /// </summary>
    public bool ObservesSurface(EndpointMetadataObservation observation)
        => observation.Oidc is not null;

    public IReadOnlyList<MetadataDriftFinding> Compare(
        EndpointMetadataObservation baseline,
        EndpointMetadataObservation current,
        MetadataDriftContext context)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        var findings = new List<MetadataDriftFinding>();
        var before = baseline.Oidc;
        var after = current.Oidc;
        // If either side was not discovered, there is nothing comparable, so no drift is reported
        // rather than treating absence as withdrawal.
        if (before is null || !before.Discovered || after is null || !after.Discovered)
        {
            return findings;
        }

        // Ordinal comparison makes a case-only change count as a change. Two null issuers compare
        // equal, while null against a value differs.
        if (!string.Equals(before.Issuer, after.Issuer, StringComparison.Ordinal))
        {
            // Only the summary goes through Show; PriorValue and CurrentValue keep the raw
            // issuers, including null.
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_ISSUER_CHANGED",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The issuer identifier changed from {Show(before.Issuer)} to {Show(after.Issuer)}; " +
                          "every cached trust decision keyed to the former is now stale.",
                Subject = "issuer",
                PriorValue = before.Issuer,
                CurrentValue = after.Issuer,
            });
        }

        // Audiences get a withdrawal finding only; newly published audiences produce no finding.
        foreach (var audience in Removed(before.AudiencesSupported, after.AudiencesSupported))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_AUDIENCE_WITHDRAWN",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The provider no longer publishes the {audience} audience.",
                Subject = audience,
                PriorValue = "published",
                CurrentValue = "not published",
            });
        }

        foreach (var scope in Removed(before.ScopesSupported, after.ScopesSupported))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SCOPE_WITHDRAWN",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The {scope} scope was withdrawn; a check that requests it will be refused.",
                Subject = scope,
                PriorValue = "supported",
                CurrentValue = "not supported",
            });
        }

        // Swapping the arguments to Removed turns the withdrawal difference into an addition
        // difference.
        foreach (var scope in Removed(after.ScopesSupported, before.ScopesSupported))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SCOPE_ADDED",
                Classification = MetadataDriftClassification.Benign,
                Summary = $"The {scope} scope appeared, which the provider did not advertise at baseline.",
                Subject = scope,
                PriorValue = "not supported",
                CurrentValue = "supported",
            });
        }

        return findings;
    }

    /// <summary>
    /// Except yields distinct items, so duplicates collapse to one finding. For example, before [c,
    /// a, a] against after [c] gives just "a". Ordinal sorting keeps finding order stable between
    /// runs.
    /// </summary>
    private static IEnumerable<string> Removed(IReadOnlyList<string> before, IReadOnlyList<string> after)
        => before.Except(after, StringComparer.Ordinal).Order(StringComparer.Ordinal);

    /// <summary>
    /// Null and empty both render as "(none)", so the issuer summary never shows a blank gap.
    /// </summary>
    private static string Show(string? value)
        => string.IsNullOrEmpty(value) ? "(none)" : value;
}
